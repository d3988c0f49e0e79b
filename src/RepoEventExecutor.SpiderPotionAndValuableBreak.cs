/*
 * Spawns one spider potion valuable near a resolved event target and sets its activation radius.
 * It also schedules a coroutine that breaks the valuable after a delay and later destroys what is
 * left. The event path runs in this order: check the asset, resolve targets, register exposure,
 * search a ring of candidate spots per target, then spawn, tune and activate the object. Breaking
 * avoids compile-time game types where it can. It locates an impact detector through reflection
 * and calls its DestroyObject method. The generic reflection helpers report each failure as a
 * string and return false instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using REPOLib.Modules;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Returns false with an explanatory message at the first step that fails. A true result
        /// means one object was spawned, its activation radius was attempted, it was activated, and
        /// a break was scheduled. The message is assigned on every path.
        /// </summary>
        private static bool TryExecuteSpiderPotionEvent(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";

            // CanExecuteEvents writes its own message, so returning here keeps that text instead
            // of the empty default.
            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            if (eventDefinition == null)
            {
                message = "Spider Potion event definition was null.";
                return false;
            }

            // The asset is resolved before targets, so an unknown asset name fails before any
            // exposure is registered.
            if (!RepoEventAssetResolver.TryGetValuableByName(eventDefinition.AssetName, out var valuableRef))
            {
                message = "Could not resolve Spider Potion valuable asset: " + eventDefinition.AssetName;
                return false;
            }

            // targetReport is not used for the search; it is only echoed into the failure and
            // success messages.
            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out string targetReport);

            if (targets.Count == 0)
            {
                message = "Could not execute Spiderjar because no event targets were found.";
                return false;
            }

            // Exposure is registered for every resolved target before any spawn search. It
            // therefore stays in effect even when no safe position is found and the method returns
            // false below.
            RegisterSoftEventExposureForTargets(eventDefinition, result, targets, 10f, "spiderjar event");

            // The attempt count is at least 1 and never below the gumball machine minimum, so the
            // spider event reuses that ring search. Example: SpawnAttempts 0 gives Max(1, 0) = 1,
            // then Max(minimum, 1) = minimum.
            int safeSpawnAttempts = Math.Max(
                GumballMachineMinimumSafeSpawnAttempts,
                Math.Max(1, eventDefinition.SpawnAttempts)
            );

            // A zero or negative Radius selects the default ring radius. Any result is then raised
            // to the minimum ring radius, so a small positive radius below the minimum is also
            // replaced by the minimum.
            float spawnRadius = eventDefinition.Radius > 0f
                ? eventDefinition.Radius
                : GumballMachineDefaultRingRadius;

            spawnRadius = Math.Max(GumballMachineMinimumRingRadius, spawnRadius);

            // These counters only feed the log and the returned message; they never change control
            // flow.
            int skippedTargets = 0;
            int rejectedSpawnPositions = 0;
            int nullSpawns = 0;

            // selectedTarget staying null is the signal that no target produced a safe spot. It is
            // used to leave the outer loop and to choose the failure branch.
            RtiTargetPlayerInfo selectedTarget = null;
            Vector3 safeGroundPosition = Vector3.zero;
            Vector3 safeAirPosition = Vector3.zero;
            string spawnValidationReport = "";

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    skippedTargets++;
                    continue;
                }

                Transform targetTransform = GetEventTargetTransform(target);

                if (targetTransform == null)
                {
                    skippedTargets++;
                    continue;
                }

                // The search yaw is the target's heading plus a random offset, so repeated events
                // start from different directions. The same yaw is passed for every attempt on
                // this target, together with the attempt index and total.
                float targetForward = targetTransform.eulerAngles.y;
                float randomYawOffset = UnityEngine.Random.Range(0f, 360f);
                float safeSpawnYaw = targetForward + randomYawOffset;

                // Targets are tried in list order and the inner loop stops at the first accepted
                // candidate. The first target with any valid spot wins, and later targets are
                // never examined.
                for (int attempt = 0; attempt < safeSpawnAttempts; attempt++)
                {
                    bool foundSafeSpot = TryGetGumballSafeRingSpawnPosition(
                        targetTransform,
                        attempt,
                        safeSpawnAttempts,
                        spawnRadius,
                        safeSpawnYaw,
                        out Vector3 safeCandidate,
                        out string candidateReport
                    );

                    // Each failed candidate adds to rejectedSpawnPositions across all targets, not
                    // per target.
                    if (!foundSafeSpot)
                    {
                        rejectedSpawnPositions++;

                        if (Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "Rejected Spider Potion spawn candidate:" +
                                "\n  User: " + result.User +
                                "\n  Target: " + FormatEventTargetForLog(target) +
                                "\n  Attempt: " + (attempt + 1) + "/" + safeSpawnAttempts +
                                "\n  Report: " + candidateReport
                            );
                        }

                        continue;
                    }

                    // The ground candidate is kept for reporting; the spawn itself uses the raised
                    // air position produced by the offset helper.
                    selectedTarget = target;
                    safeGroundPosition = safeCandidate;
                    safeAirPosition = ApplyGumballMachineAirOffset(safeCandidate);
                    spawnValidationReport = candidateReport;
                    break;
                }

                // Leaving here skips the skippedTargets increment, so a successful target is never
                // counted as skipped.
                if (selectedTarget != null)
                {
                    break;
                }

                // Reached when every attempt for this target failed. Example: two targets and 8
                // attempts; the first fails all 8 and the second succeeds on its 3rd try. That
                // ends with rejectedSpawnPositions = 10 and skippedTargets = 1.
                skippedTargets++;
            }

            // Nothing was spawned on this path, but the exposure registered above is not undone.
            if (selectedTarget == null)
            {
                message =
                    "Spiders event completed but no safe Spider Potion spawn position was found.\n" +
                    "  Asset: " + eventDefinition.AssetName + "\n" +
                    "  Target count: " + targets.Count + "\n" +
                    "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                    "  Target reason: " + targetReport + "\n" +
                    "  Radius: " + spawnRadius + "\n" +
                    "  Safe spawn search attempts: " + safeSpawnAttempts + "\n" +
                    "  Rejected spawn positions: " + rejectedSpawnPositions + "\n" +
                    "  Skipped targets: " + skippedTargets + "\n" +
                    "  User: " + result.User;

                return false;
            }

            Quaternion rotation = GetValuableSpawnRotation(eventDefinition);

            // The valuable is placed at the air position, above the validated ground point.
            GameObject spawnedObject = Valuables.SpawnValuable(
                valuableRef,
                safeAirPosition,
                rotation
            );

            // Returning here schedules no cleanup, because no object exists to clean up.
            if (spawnedObject == null)
            {
                nullSpawns++;

                message =
                    "Spiders event found a safe spawn position, but Valuables.SpawnValuable returned null.\n" +
                    "  Asset: " + eventDefinition.AssetName + "\n" +
                    "  Target: " + FormatEventTargetForLog(selectedTarget) + "\n" +
                    "  Ground position: " + safeGroundPosition + "\n" +
                    "  Air position: " + safeAirPosition + "\n" +
                    "  Null spawns: " + nullSpawns + "\n" +
                    "  User: " + result.User;

                return false;
            }

            // The radius is written before activation and before the break is scheduled. A missing
            // component or member only logs a warning, and the event still counts as started.
            ApplySpiderPotionActivationRadius(spawnedObject, SpiderPotionActivationRadius, result);
            ActivateSpawnedEventObject(eventDefinition, spawnedObject, result);

            // The break delay is the spider potion constant rather than the definition's Duration.
            // The overload returns without scheduling anything when this delay is zero or less.
            ScheduleValuableBreakCleanup(spawnedObject, eventDefinition, result, SpiderPotionBreakDelaySeconds);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Spider Potion spawned:" +
                    "\n  User: " + result.User +
                    "\n  Object: " + spawnedObject.name +
                    "\n  Target: " + FormatEventTargetForLog(selectedTarget) +
                    "\n  Ground position: " + safeGroundPosition +
                    "\n  Air position: " + safeAirPosition +
                    "\n  Radius: " + spawnRadius +
                    "\n  Spawn validation: " + spawnValidationReport +
                    "\n  Rejected spawn positions: " + rejectedSpawnPositions
                );
            }

            message =
                "Started Spiders event:\n" +
                "  Asset: " + eventDefinition.AssetName + "\n" +
                "  Spawned objects: 1\n" +
                "  Target: " + FormatEventTargetForLog(selectedTarget) + "\n" +
                "  Target count: " + targets.Count + "\n" +
                "  Target reason: " + targetReport + "\n" +
                "  Radius: " + spawnRadius + "\n" +
                "  Safe spawn search attempts: " + safeSpawnAttempts + "\n" +
                "  Rejected spawn positions: " + rejectedSpawnPositions + "\n" +
                "  Skipped targets: " + skippedTargets + "\n" +
                "  Ground position: " + safeGroundPosition + "\n" +
                "  Air position: " + safeAirPosition + "\n" +
                "  Break delay: " + 1f + "\n" +
                "  Cleanup delay after break: " + 10f + "\n" +
                "  User: " + result.User;

            return true;
        }

        /// <summary>
        /// Finds the potion component by type name rather than by a compile-time type, then writes
        /// a float member named "activationRadius" through reflection. Every failure is logged as a
        /// warning and the method returns normally, so the caller never sees an error. A null
        /// result is tolerated in all log lines.
        /// </summary>
        private static void ApplySpiderPotionActivationRadius(
            GameObject spawnedObject,
            float activationRadius,
            TriggerResult result
        )
        {
            if (spawnedObject == null)
            {
                return;
            }

            // The radius is clamped to at least 0.1, so 0 or a negative request becomes 0.1 before
            // it is written.
            activationRadius = Math.Max(0.1f, activationRadius);

            Component spiderPotion = FindComponentByTypeName(
                spawnedObject,
                "ValuableSpiderPotion"
            );

            if (spiderPotion == null)
            {
                Plugin.Log.LogWarning(
                    "Could not set Spider Potion activation radius because ValuableSpiderPotion component was not found." +
                    "\n  Object: " + spawnedObject.name +
                    "\n  User: " + (result == null ? "" : result.User) +
                    "\n  Trigger ID: " + (result == null ? "" : result.TriggerId)
                );

                return;
            }

            // The strict float setter is used, so a member of any type other than float is
            // rejected instead of converted.
            bool applied = TrySetEventFloatMember(
                spiderPotion,
                "activationRadius",
                activationRadius,
                out string report
            );

            if (!applied)
            {
                Plugin.Log.LogWarning(
                    "Could not set Spider Potion activation radius." +
                    "\n  Object: " + spawnedObject.name +
                    "\n  Component: " + spiderPotion.GetType().Name +
                    "\n  Requested radius: " + activationRadius.ToString("0.###") +
                    "\n  Report: " + report +
                    "\n  User: " + (result == null ? "" : result.User) +
                    "\n  Trigger ID: " + (result == null ? "" : result.TriggerId)
                );

                return;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Spider Potion activation radius applied:" +
                    "\n  Object: " + spawnedObject.name +
                    "\n  Component: " + spiderPotion.GetType().Name +
                    "\n  Radius: " + activationRadius.ToString("0.###") +
                    "\n  User: " + (result == null ? "" : result.User) +
                    "\n  Trigger ID: " + (result == null ? "" : result.TriggerId)
                );
            }
        }

        /// <summary>
        /// Returns the first component, in GetComponentsInChildren order and including inactive
        /// children, whose own type or any base type matches by simple or full name, ignoring case.
        /// A subclass of the named type therefore also matches. Returns null for a null object, a
        /// blank name or no match.
        /// </summary>
        private static Component FindComponentByTypeName(
            GameObject gameObject,
            string typeName
        )
        {
            if (gameObject == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components = gameObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                // Null entries are skipped because calling GetType on them would throw.
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                // Walking BaseType up to object lets a name given for a base class match derived
                // components.
                while (type != null)
                {
                    if (
                        string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// General-purpose setter: looks for a field first, then a writable property, converts the
        /// value with ConvertEventValue, and writes it. Static members are written with a null
        /// instance. Conversion and set exceptions are caught and returned as a report with false.
        /// This lookup does not return private members declared on base classes.
        /// </summary>
        private static bool TrySetEventMemberValue(
            object target,
            string memberName,
            object value,
            out string report
        )
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            Type type = target.GetType();

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            // A field with the name wins, and the property lookup is never reached even if the
            // field write fails.
            if (field != null)
            {
                try
                {
                    object converted = ConvertEventValue(value, field.FieldType);

                    field.SetValue(
                        field.IsStatic ? null : target,
                        converted
                    );

                    report = "Set field " + field.Name + ".";
                    return true;
                }
                catch (Exception exception)
                {
                    report = "Field set failed: " + exception.Message;
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            // A read-only property is treated like a missing member and falls through to the
            // not-found report.
            if (property != null && property.CanWrite)
            {
                try
                {
                    object converted = ConvertEventValue(value, property.PropertyType);

                    // GetSetMethod(true) also returns non-public setters, which is needed to
                    // decide whether the setter is static.
                    MethodInfo setMethod = property.GetSetMethod(true);

                    property.SetValue(
                        setMethod != null && setMethod.IsStatic ? null : target,
                        converted
                    );

                    report = "Set property " + property.Name + ".";
                    return true;
                }
                catch (Exception exception)
                {
                    report = "Property set failed: " + exception.Message;
                    return false;
                }
            }

            report = "No writable field or property named " + memberName + " was found on " + type.Name + ".";
            return false;
        }

        /// <summary>
        /// Invokes the first method whose name matches ignoring case, whose parameter count equals
        /// args.Length, and whose arguments all convert. Example: name "Foo" with args { 1 } and
        /// overloads Foo() and Foo(float); Foo() is skipped by count, 1 converts to 1f, and
        /// Foo(float) runs. An exception during invocation stops the search and returns false.
        /// </summary>
        private static bool TryInvokeEventMethod(
            object target,
            string methodName,
            out string report,
            params object[] args
        )
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(methodName))
            {
                report = "Method name was blank.";
                return false;
            }

            Type type = target.GetType();

            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            foreach (MethodInfo method in methods)
            {
                if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();

                // Only the count is compared here; types are checked by attempting conversion
                // below.
                if (parameters.Length != args.Length)
                {
                    continue;
                }

                object[] convertedArgs = new object[args.Length];
                bool conversionFailed = false;
                string conversionReport = "";

                for (int i = 0; i < args.Length; i++)
                {
                    try
                    {
                        convertedArgs[i] = ConvertEventValue(args[i], parameters[i].ParameterType);
                    }
                    catch (Exception exception)
                    {
                        conversionFailed = true;
                        conversionReport = exception.Message;
                        break;
                    }
                }

                // A conversion failure does not end the search; the next overload with the same
                // name is tried.
                if (conversionFailed)
                {
                    report = "Argument conversion failed: " + conversionReport;
                    continue;
                }

                try
                {
                    method.Invoke(method.IsStatic ? null : target, convertedArgs);
                    report = "Invoked " + method.Name + ".";
                    return true;
                }
                catch (TargetInvocationException exception)
                {
                    report = method.Name + " threw: " +
                             (exception.InnerException == null ? exception.Message : exception.InnerException.Message);
                    return false;
                }
                catch (Exception exception)
                {
                    report = method.Name + " invoke failed: " + exception.Message;
                    return false;
                }
            }

            report =
                "No matching method named " + methodName + " with " + args.Length +
                " argument(s) was found on " + type.Name + ".";

            return false;
        }

        /// <summary>
        /// Reads only the declared type of a field or property, never its value. It parses enumName
        /// against that type, ignoring case. Example: a member whose type is an enum containing
        /// Idle, with enumName "idle", yields the boxed Idle value. The property does not need to
        /// be readable or writable.
        /// </summary>
        private static bool TryGetEventEnumValueFromMember(
            object target,
            string memberName,
            string enumName,
            out object enumValue,
            out string report
        )
        {
            enumValue = null;
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(enumName))
            {
                report = "Enum name was blank.";
                return false;
            }

            Type type = target.GetType();
            Type memberType = null;

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            if (field != null)
            {
                memberType = field.FieldType;
            }

            // The property is consulted only when no field with the name exists.
            if (memberType == null)
            {
                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.NonPublic |
                    BindingFlags.Public |
                    BindingFlags.Static
                );

                if (property != null)
                {
                    memberType = property.PropertyType;
                }
            }

            if (memberType == null)
            {
                report = "Could not find member " + memberName + " on " + type.Name + ".";
                return false;
            }

            if (!memberType.IsEnum)
            {
                report = "Member " + memberName + " was not an enum. Type: " + memberType.Name + ".";
                return false;
            }

            try
            {
                // Enum.Parse also accepts numeric strings, so "3" resolves even if no named member
                // has that value.
                enumValue = Enum.Parse(memberType, enumName, true);
                report = "Resolved enum " + memberType.Name + "." + enumName + ".";
                return true;
            }
            catch (Exception exception)
            {
                report = "Could not resolve enum value " + enumName + " on " + memberType.Name + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Rules are applied in order: a null target type returns the value unchanged, and null
        /// becomes the type's default (0, false or a zeroed struct). An assignable value is
        /// returned as is. Enums parse strings ignoring case or convert numbers with Enum.ToObject.
        /// Float, double, int and bool use the Convert class. Anything else goes through
        /// Convert.ChangeType, which throws for unsupported pairs; every caller catches that.
        /// </summary>
        private static object ConvertEventValue(object value, Type targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            Type sourceType = value.GetType();

            if (targetType.IsAssignableFrom(sourceType))
            {
                return value;
            }

            if (targetType.IsEnum)
            {
                if (value is string text)
                {
                    return Enum.Parse(targetType, text, true);
                }

                // A numeric value becomes the enum member with that underlying value. Example: 2
                // converts to whichever member has value 2, or to an unnamed value 2.
                return Enum.ToObject(targetType, value);
            }

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            if (targetType == typeof(int))
            {
                // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so 2.5
                // becomes 2 and 3.5 becomes 4.
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Strict float counterpart of TrySetEventMemberValue: no conversion is performed, and a
        /// member of any other type, such as int or double, is rejected with a report. As with the
        /// general setter, a matching field is tried before a matching writable property.
        /// </summary>
        private static bool TrySetEventFloatMember(
            object target,
            string memberName,
            float value,
            out string report
        )
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            Type type = target.GetType();

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            if (field != null)
            {
                try
                {
                    // The exact type is compared, so a double or int field with this name fails
                    // even though the value could be converted.
                    if (field.FieldType == typeof(float))
                    {
                        field.SetValue(field.IsStatic ? null : target, value);
                        report = "Set field " + field.Name + " to " + value.ToString("0.###") + ".";
                        return true;
                    }

                    // A field of the wrong type ends the lookup; a property with the same name is
                    // not tried.
                    report = "Field " + field.Name + " was found but was not a float. Type: " + field.FieldType.Name + ".";
                    return false;
                }
                catch (Exception exception)
                {
                    report = "Field set failed: " + exception.Message;
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            if (property != null && property.CanWrite)
            {
                try
                {
                    if (property.PropertyType == typeof(float))
                    {
                        MethodInfo setMethod = property.GetSetMethod(true);
                        // GetSetMethod(true) includes non-public setters so static properties are
                        // written with a null instance.
                        property.SetValue(setMethod != null && setMethod.IsStatic ? null : target, value);
                        report = "Set property " + property.Name + " to " + value.ToString("0.###") + ".";
                        return true;
                    }

                    report = "Property " + property.Name + " was found but was not a float. Type: " + property.PropertyType.Name + ".";
                    return false;
                }
                catch (Exception exception)
                {
                    report = "Property set failed: " + exception.Message;
                    return false;
                }
            }

            report = "No writable float field or property named " + memberName + " was found on " + type.Name + ".";
            return false;
        }

        /// <summary>
        /// Uses the definition's Duration as the break delay. A Duration of zero or less therefore
        /// leaves the object neither broken nor destroyed by this path.
        /// </summary>
        private static void ScheduleValuableBreakCleanup(
            GameObject spawnedObject,
            EventDefinition eventDefinition,
            TriggerResult result
        )
        {
            if (eventDefinition == null)
            {
                return;
            }

            ScheduleValuableBreakCleanup(spawnedObject, eventDefinition, result, eventDefinition.Duration);
        }

        /// <summary>
        /// Starts the break-then-destroy coroutine through MainThreadDispatcher. Only the name
        /// strings are passed on, not the definition object. The delay after the break always comes
        /// from the shared cleanup constant.
        /// </summary>
        private static void ScheduleValuableBreakCleanup(
            GameObject spawnedObject,
            EventDefinition eventDefinition,
            TriggerResult result,
            float breakDelaySeconds
        )
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            // A non-positive delay disables the timed break entirely rather than breaking
            // immediately.
            if (breakDelaySeconds <= 0f)
            {
                return;
            }

            MainThreadDispatcher.StartRoutine(
                BreakValuableThenCleanupAfterDelay(
                    spawnedObject,
                    breakDelaySeconds,
                    EventBrokenValuableCleanupDelaySeconds,
                    eventDefinition.Name,
                    eventDefinition.AssetName,
                    result
                )
            );
        }

        /// <summary>
        /// Chooses between the break path and ordinary cleanup. Objects recognised as event
        /// valuables are broken after the definition's Duration and then destroyed; everything else
        /// goes to ScheduleCleanup.
        /// </summary>
        private static void ScheduleEventObjectCleanup(
            GameObject spawnedObject,
            EventDefinition eventDefinition,
            TriggerResult result
        )
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            if (HasEventValuableObject(spawnedObject))
            {
                ScheduleValuableBreakCleanup(
                    spawnedObject,
                    eventDefinition,
                    result
                );

                return;
            }

            ScheduleCleanup(spawnedObject, eventDefinition);
        }

        /// <summary>
        /// Coroutine that runs these steps: wait for the break delay, resolve the cleanup root,
        /// optionally spawn a grenade explosion, and break the valuable through its impact
        /// detector. If breaking fails it destroys the object at once. Otherwise it waits the
        /// cleanup delay and destroys the remains. Each wait is followed by a null check, because
        /// the object can disappear in the meantime.
        /// </summary>
        private static IEnumerator BreakValuableThenCleanupAfterDelay(
            GameObject spawnedObject,
            float breakDelaySeconds,
            float cleanupDelaySeconds,
            string eventName,
            string assetName,
            TriggerResult result
        )
        {
            // User and trigger id are captured once so every log line works even when result is
            // null.
            string user = result == null ? "" : result.User;
            string triggerId = result == null ? "" : result.TriggerId;

            // The wait is at least 0.05 seconds; a requested 0.01 becomes 0.05.
            yield return new WaitForSeconds(Math.Max(0.05f, breakDelaySeconds));

            // Destroyed Unity objects compare equal to null, so this ends the routine if the
            // object was removed during the wait.
            if (spawnedObject == null)
            {
                yield break;
            }

            // All later steps act on this root, which may differ from the object that was spawned.
            GameObject cleanupRoot = GetBestEventObjectCleanupRoot(spawnedObject);

            if (cleanupRoot == null)
            {
                yield break;
            }

            string objectName = cleanupRoot.name;

            // The explosion needs a non-null result, which is passed to the helper, and a matching
            // event or asset name. It happens before the break, centred on the object's current
            // bounds.
            if (result != null && ShouldSpawnGrenadeExplosionForEventValuable(eventName, assetName))
            {
                Vector3 explosionPosition = GetEventValuableExplosionPosition(cleanupRoot);

                RtiMimicExplosionHelper.SpawnHumanGrenadeExplosion(
                    explosionPosition,
                    result,
                    cleanupRoot
                );

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI event valuable grenade explosion triggered before break:" +
                        "\n  Event: " + eventName +
                        "\n  Asset: " + assetName +
                        "\n  Object: " + objectName +
                        "\n  Position: " + explosionPosition +
                        "\n  User: " + user +
                        "\n  Trigger ID: " + triggerId
                    );
                }
            }

            bool brokeValuable = TryBreakEventValuable(cleanupRoot, out string breakReport);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI event valuable break attempted:" +
                    "\n  Event: " + eventName +
                    "\n  Asset: " + assetName +
                    "\n  Object: " + objectName +
                    "\n  Broke valuable: " + brokeValuable +
                    "\n  Break report: " + breakReport +
                    "\n  Cleanup delay after break: " + cleanupDelaySeconds +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId
                );
            }

            // On a failed break the object is destroyed right away; the cleanup delay is skipped.
            if (!brokeValuable)
            {
                Plugin.Log.LogWarning(
                    "RTI event valuable break failed. Falling back to normal cleanup." +
                    "\n  Event: " + eventName +
                    "\n  Asset: " + assetName +
                    "\n  Object: " + objectName +
                    "\n  Break report: " + breakReport +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId
                );

                DestroyEventObjectNow(cleanupRoot);
                yield break;
            }

            // The post-break wait is at least 0.1 seconds.
            yield return new WaitForSeconds(Math.Max(0.1f, cleanupDelaySeconds));

            // The root is checked again because it may have been destroyed while waiting.
            if (cleanupRoot == null)
            {
                yield break;
            }

            DestroyEventObjectNow(cleanupRoot);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI broken event valuable cleanup completed:" +
                    "\n  Event: " + eventName +
                    "\n  Asset: " + assetName +
                    "\n  Object: " + objectName +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId
                );
            }
        }

        /// <summary>
        /// Either name is enough on its own. Both comparisons ignore case, and null strings simply
        /// fail to match.
        /// </summary>
        private static bool ShouldSpawnGrenadeExplosionForEventValuable(
            string eventName,
            string assetName
        )
        {
            if (
                string.Equals(eventName, "Explosive Crate", StringComparison.OrdinalIgnoreCase)
            )
            {
                return true;
            }

            if (
                string.Equals(
                    assetName,
                    "Valuable Manor Animal Crate",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the centre of the combined collider bounds, including inactive children. Without
        /// colliders it uses renderer bounds, and without either the transform position. Example:
        /// colliders spanning x from -1 to 1 and from 3 to 5 combine to -1..5, giving centre x = 2.
        /// </summary>
        private static Vector3 GetEventValuableExplosionPosition(GameObject cleanupRoot)
        {
            if (cleanupRoot == null)
            {
                return Vector3.zero;
            }

            try
            {
                Collider[] colliders = cleanupRoot.GetComponentsInChildren<Collider>(true);

                bool hasBounds = false;
                Bounds combinedBounds = new Bounds();

                foreach (Collider collider in colliders)
                {
                    if (collider == null)
                    {
                        continue;
                    }

                    // The first bounds seed the total because a default Bounds sits at the world
                    // origin with zero size. Encapsulating into it would stretch the box toward
                    // the origin.
                    if (!hasBounds)
                    {
                        combinedBounds = collider.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(collider.bounds);
                    }
                }

                if (hasBounds)
                {
                    return combinedBounds.center;
                }
            }
            catch
            {
                // Ignore collider bounds failures.
            }

            try
            {
                Renderer[] renderers = cleanupRoot.GetComponentsInChildren<Renderer>(true);

                bool hasBounds = false;
                Bounds combinedBounds = new Bounds();

                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    if (!hasBounds)
                    {
                        combinedBounds = renderer.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(renderer.bounds);
                    }
                }

                if (hasBounds)
                {
                    return combinedBounds.center;
                }
            }
            catch
            {
                // Ignore renderer bounds failures.
            }

            // Reached when neither colliders nor renderers yielded bounds, or both searches threw.
            return cleanupRoot.transform.position;
        }

        /// <summary>
        /// Breaks the valuable by finding a ValuableObject, a PhysGrabObject and an impact
        /// detector, then calling the detector's DestroyObject through reflection. The
        /// ValuableObject is only required to exist and to supply its name for the report. Each
        /// missing piece returns false with a report naming what was found so far.
        /// </summary>
        private static bool TryBreakEventValuable(GameObject spawnedObject, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            // The search covers the object itself, then its parents, then its children including
            // inactive ones; the first hit is kept.
            ValuableObject valuableObject = spawnedObject.GetComponent<ValuableObject>();

            if (valuableObject == null)
            {
                valuableObject = spawnedObject.GetComponentInParent<ValuableObject>();
            }

            if (valuableObject == null)
            {
                valuableObject = spawnedObject.GetComponentInChildren<ValuableObject>(true);
            }

            if (valuableObject == null)
            {
                report = "No ValuableObject was found.";
                return false;
            }

            PhysGrabObject physGrabObject = GetEventPhysGrabObject(spawnedObject);

            if (physGrabObject == null)
            {
                report =
                    "ValuableObject was found, but no PhysGrabObject was found." +
                    "\n    Valuable object: " + valuableObject.name;

                return false;
            }

            // The detector is returned as a plain object because it is reached through reflection
            // and may be a member value or a component.
            object impactDetector = GetEventImpactDetector(spawnedObject, physGrabObject);

            if (impactDetector == null)
            {
                report =
                    "PhysGrabObject was found, but no impact detector was found by reflection or component search." +
                    "\n    Valuable object: " + valuableObject.name +
                    "\n    PhysGrabObject: " + physGrabObject.name;

                return false;
            }
            bool destroyed = TryInvokeImpactDetectorDestroyObject(
                impactDetector,
                out string destroyReport
            );

            if (!destroyed)
            {
                report =
                    "Impact detector was found, but DestroyObject could not be invoked." +
                    "\n    Valuable object: " + valuableObject.name +
                    "\n    PhysGrabObject: " + physGrabObject.name +
                    "\n    Impact detector: " + FormatEventReflectionTarget(impactDetector) +
                    "\n    Destroy report: " + destroyReport;

                return false;
            }

            report =
                "Valuable broken through reflected impact detector DestroyObject." +
                "\n    Valuable object: " + valuableObject.name +
                "\n    PhysGrabObject: " + physGrabObject.name +
                "\n    Impact detector: " + FormatEventReflectionTarget(impactDetector) +
                "\n    Destroy report: " + destroyReport;

            return true;
        }

        /// <summary>
        /// First reads the listed member names on the PhysGrabObject in order, skipping members
        /// that exist but hold null. Without a hit it returns the first component, inactive
        /// children included, whose full type name contains "ImpactDetector" ignoring case. That
        /// substring match also accepts any type whose name merely contains the word.
        /// </summary>
        private static object GetEventImpactDetector(GameObject spawnedObject, PhysGrabObject physGrabObject)
        {
            if (physGrabObject != null)
            {
                string[] memberNames =
                {
                    "impactDetector",
                    "ImpactDetector",
                    "physGrabObjectImpactDetector",
                    "PhysGrabObjectImpactDetector"
                };

                foreach (string memberName in memberNames)
                {
                    if (TryGetEventReflectedMemberObject(physGrabObject, memberName, out object value))
                    {
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }

            if (spawnedObject == null)
            {
                return null;
            }

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                // FullName can be null for some generic types, so the simple name is used then.
                string typeName = type.FullName ?? type.Name;

                if (typeName.IndexOf("ImpactDetector", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true whenever a field or readable property was read, even if the value read was
        /// null, so callers must check the value as well. A field read that throws falls through to
        /// the property lookup.
        /// </summary>
        private static bool TryGetEventReflectedMemberObject(
            object target,
            string memberName,
            out object value
        )
        {
            value = null;

            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            if (field != null)
            {
                try
                {
                    value = field.GetValue(field.IsStatic ? null : target);
                    return true;
                }
                catch
                {
                    // Try property.
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            if (property != null && property.CanRead)
            {
                try
                {
                    // The getter is fetched with non-public access to detect a static property,
                    // which must be read with a null instance.
                    MethodInfo getMethod = property.GetGetMethod(true);
                    value = property.GetValue(getMethod != null && getMethod.IsStatic ? null : target);
                    return true;
                }
                catch
                {
                    // Give up.
                }
            }

            return false;
        }

        /// <summary>
        /// Tries every method named DestroyObject, ignoring case, in the order reflection returns
        /// them. It invokes the first whose parameters are two bools (passing true, false), one
        /// bool (passing true), or none. Other signatures are skipped. An exception from an
        /// attempted call ends the search with false instead of trying further overloads.
        /// </summary>
        private static bool TryInvokeImpactDetectorDestroyObject(
            object impactDetector,
            out string report
        )
        {
            report = "";

            if (impactDetector == null)
            {
                report = "Impact detector was null.";
                return false;
            }

            Type type = impactDetector.GetType();

            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Static
            );

            foreach (MethodInfo method in methods)
            {
                if (!string.Equals(method.Name, "DestroyObject", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();

                try
                {
                    if (
                        parameters.Length == 2
                        && parameters[0].ParameterType == typeof(bool)
                        && parameters[1].ParameterType == typeof(bool)
                    )
                    {
                        method.Invoke(
                            method.IsStatic ? null : impactDetector,
                            new object[] { true, false }
                        );

                        report = "Invoked DestroyObject(effects: true, forced: false).";
                        return true;
                    }

                    if (
                        parameters.Length == 1
                        && parameters[0].ParameterType == typeof(bool)
                    )
                    {
                        method.Invoke(
                            method.IsStatic ? null : impactDetector,
                            new object[] { true }
                        );

                        report = "Invoked DestroyObject(bool true).";
                        return true;
                    }

                    if (parameters.Length == 0)
                    {
                        method.Invoke(
                            method.IsStatic ? null : impactDetector,
                            null
                        );

                        report = "Invoked DestroyObject().";
                        return true;
                    }
                }
                catch (TargetInvocationException exception)
                {
                    report =
                        "DestroyObject threw: " +
                        (exception.InnerException == null
                            ? exception.Message
                            : exception.InnerException.Message);

                    return false;
                }
                catch (Exception exception)
                {
                    report = "DestroyObject invoke failed: " + exception.Message;
                    return false;
                }
            }

            // Reached when no DestroyObject overload had one of the three accepted signatures.
            report = "No supported DestroyObject method was found on " + FormatEventReflectionTarget(impactDetector) + ".";
            return false;
        }

        /// <summary>
        /// Unity objects are shown as type name plus object name, other objects by full type name,
        /// and null as the text "null".
        /// </summary>
        private static string FormatEventReflectionTarget(object target)
        {
            if (target == null)
            {
                return "null";
            }

            if (target is UnityEngine.Object unityObject)
            {
                return target.GetType().Name + " " + unityObject.name;
            }

            Type type = target.GetType();
            return type.FullName ?? type.Name;
        }

        /// <summary>
        /// Returns the first PhysGrabObject found on the object, then its parents, then its
        /// children including inactive ones. Returns null for a null object or when none exists.
        /// </summary>
        private static PhysGrabObject GetEventPhysGrabObject(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            PhysGrabObject physGrabObject = spawnedObject.GetComponent<PhysGrabObject>();

            if (physGrabObject != null)
            {
                return physGrabObject;
            }

            physGrabObject = spawnedObject.GetComponentInParent<PhysGrabObject>();

            if (physGrabObject != null)
            {
                return physGrabObject;
            }

            physGrabObject = spawnedObject.GetComponentInChildren<PhysGrabObject>(true);

            if (physGrabObject != null)
            {
                return physGrabObject;
            }

            return null;
        }
    }
}
