/*
 * Runs two viewer-triggered events, a vortex and a zero-gravity orb, and holds the targeting,
 * placement and reflection helpers they share. Each executor first resolves target players from
 * the event's multiplayer handling, with the local avatar as a fallback. It then spawns one object
 * per target, records who triggered it, and attaches the controllers that drive the effect and its
 * cleanup. The reflection helpers find a component by type name anywhere in a spawned object's
 * hierarchy, including inherited members. They then set a field or call a method on it, and each
 * one reports failure as false instead of throwing. Item interaction options are applied twice:
 * once at spawn through these helpers, and again over time by a host-side enforcer component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Calls an instance method that takes exactly one PlayerAvatar argument on the first
        /// component matching componentName, whether that method is declared on the component's
        /// type or a base type. A missing object, avatar, component or method gives false with no
        /// log; only an exception thrown while invoking is logged.
        /// </summary>
        private static bool InvokeComponentMethodWithPlayerAvatarIncludingBaseTypes(
            GameObject spawnedObject,
            string componentName,
            string methodName,
            PlayerAvatar playerAvatar)
        {
            if (spawnedObject == null || playerAvatar == null)
            {
                return false;
            }

            Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
            if (component == null)
            {
                return false;
            }

            MethodInfo method = FindMethodIncludingBaseTypes(
                component.GetType(),
                methodName,
                new Type[] { typeof(PlayerAvatar) });

            if (method == null)
            {
                return false;
            }

            try
            {
                // Exceptions thrown inside the invoked method arrive wrapped by reflection, so the
                // catch below logs the wrapper's message rather than the inner one.
                method.Invoke(component, new object[] { playerAvatar });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Failed to invoke " +
                    component.GetType().Name +
                    "." +
                    methodName +
                    "(PlayerAvatar) on " +
                    spawnedObject.name +
                    ": " +
                    e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a field of any visibility, found on the component's type or a base type, after
        /// converting the value to the field's type. Any failure returns false, including a
        /// conversion that cannot be done. Callers can therefore fire several of these in a row
        /// without one failure stopping the rest.
        /// </summary>
        private static bool SetComponentFieldValueIncludingBaseTypes(
            GameObject spawnedObject,
            string componentName,
            string fieldName,
            object value)
        {
            if (spawnedObject == null)
            {
                return false;
            }

            Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
            if (component == null)
            {
                return false;
            }

            FieldInfo field = FindFieldIncludingBaseTypes(component.GetType(), fieldName);
            if (field == null)
            {
                return false;
            }

            try
            {
                // Conversion happens inside the try so that an InvalidCastException or
                // FormatException from ConvertValueForReflectedMember is logged and turned into
                // false. For example, a boxed float 2.5f written to an int field becomes 2,
                // because Convert rounds halves to even.
                object convertedValue = ConvertValueForReflectedMember(value, field.FieldType);
                field.SetValue(component, convertedValue);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Failed to set field " +
                    component.GetType().Name +
                    "." +
                    fieldName +
                    " on " +
                    spawnedObject.name +
                    ": " +
                    e.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches the object and all of its children, inactive ones included because of the true
        /// argument, and returns the first component in the returned array whose type or any
        /// ancestor type matches by simple or full name, ignoring case. For example,
        /// "physgrabobject" also matches a component whose class derives from PhysGrabObject.
        /// </summary>
        private static Component FindComponentByTypeNameIncludingBaseTypes(GameObject spawnedObject, string componentName)
        {
            if (spawnedObject == null || string.IsNullOrWhiteSpace(componentName))
            {
                return null;
            }

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                // Entries can be null, for instance when a component's script cannot be loaded, so
                // they are skipped before GetType is called.
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                // Walking BaseType up to null also tests System.Object and UnityEngine.Component,
                // so a name like "Component" would match the first component of any kind.
                while (type != null)
                {
                    if (string.Equals(type.Name, componentName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type.FullName, componentName, StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false for a null value even when the parameter is a reference type. Beyond real
        /// assignability, it also accepts a value whose type merely has the same simple or full
        /// name as the parameter type, ignoring case.
        /// </summary>
        private static bool CanPassReflectionArgument(Type parameterType, object value)
        {
            if (parameterType == null || value == null)
            {
                return false;
            }

            Type type = value.GetType();

            if (parameterType.IsAssignableFrom(type))
            {
                return true;
            }

            return
                string.Equals(parameterType.Name, type.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parameterType.FullName, type.FullName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns an integer into a boxed value of the requested parameter type, covering int,
        /// float, double, short, long, byte and enums. Any other type returns false. An int outside
        /// the short range makes Convert throw, which the catch turns into false.
        /// </summary>
        private static bool TryConvertReflectionIndex(int value, Type parameterType, out object convertedValue)
        {
            convertedValue = null;

            if (parameterType == null)
            {
                return false;
            }

            try
            {
                if (parameterType == typeof(int))
                {
                    convertedValue = value;
                    return true;
                }

                if (parameterType == typeof(float))
                {
                    convertedValue = (float)value;
                    return true;
                }

                if (parameterType == typeof(double))
                {
                    convertedValue = (double)value;
                    return true;
                }

                if (parameterType == typeof(short))
                {
                    convertedValue = Convert.ToInt16(value);
                    return true;
                }

                if (parameterType == typeof(long))
                {
                    convertedValue = Convert.ToInt64(value);
                    return true;
                }

                if (parameterType == typeof(byte))
                {
                    // Clamping first keeps Convert.ToByte from overflowing. For example, 300
                    // becomes 255 and -4 becomes 0.
                    convertedValue = Convert.ToByte(Mathf.Clamp(value, 0, 255));
                    return true;
                }

                if (parameterType.IsEnum)
                {
                    // Enum.ToObject accepts values that match no named member, so for example 99
                    // yields an enum value with no name rather than failing.
                    convertedValue = Enum.ToObject(parameterType, value);
                    return true;
                }
            }
            catch
            {
                convertedValue = null;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds a readable signature for log output from type short names. For example, a method
        /// on class Foo returning void with one int parameter named count formats as "Void
        /// Foo.Bar(Int32 count)". A null method gives an empty string.
        /// </summary>
        private static string FormatReflectionMethodSignature(MethodInfo method)
        {
            if (method == null)
            {
                return "";
            }

            ParameterInfo[] parameters = method.GetParameters();
            List<string> parts = new List<string>();

            foreach (ParameterInfo parameter in parameters)
            {
                parts.Add(parameter.ParameterType.Name + " " + parameter.Name);
            }

            return
                method.ReturnType.Name +
                " " +
                (method.DeclaringType == null ? "" : method.DeclaringType.Name) +
                "." +
                method.Name +
                "(" +
                string.Join(", ", parts.ToArray()) +
                ")";
        }

        /// <summary>
        /// Looks for the method one type level at a time, from the given type upward. DeclaredOnly
        /// is needed because a plain NonPublic lookup does not return private methods declared on
        /// base classes. Walking upward means a derived declaration is found before a base one with
        /// the same signature.
        /// </summary>
        private static MethodInfo FindMethodIncludingBaseTypes(Type type, string methodName, Type[] parameterTypes)
        {
            if (type == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            Type currentType = type;

            while (currentType != null)
            {
                MethodInfo method = currentType.GetMethod(
                    methodName,
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance |
                    BindingFlags.DeclaredOnly,
                    null,
                    parameterTypes,
                    null);

                if (method != null)
                {
                    return method;
                }

                currentType = currentType.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Same level-by-level walk as FindMethodIncludingBaseTypes, so private fields declared on
        /// base classes are reachable. When a derived class hides a base field of the same name,
        /// the derived field wins.
        /// </summary>
        private static FieldInfo FindFieldIncludingBaseTypes(Type type, string fieldName)
        {
            if (type == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            Type currentType = type;

            while (currentType != null)
            {
                FieldInfo field = currentType.GetField(
                    fieldName,
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance |
                    BindingFlags.DeclaredOnly);

                if (field != null)
                {
                    return field;
                }

                currentType = currentType.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Converts a value for assignment to a reflected field. A null target type passes the
        /// value through unchanged. A null value becomes the type's default, so 0 for int or false
        /// for bool. Assignable values are returned unchanged. The four common primitives use the
        /// matching Convert method, and everything else falls back to Convert.ChangeType, which
        /// throws for values that are not IConvertible.
        /// </summary>
        private static object ConvertValueForReflectedMember(object value, Type targetType)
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

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(int))
            {
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Marks each target as exposed to a soft event for a short window, but only for commands
        /// the death tracker classifies as soft-attribution. All targets share one attribution
        /// record. A missing user is recorded as "TwitchViewer", and a missing effect falls back to
        /// the command. Null targets or targets without an avatar are skipped.
        /// </summary>
        private static void RegisterSoftEventExposureForTargets(
            EventDefinition eventDefinition,
            TriggerResult result,
            List<RtiTargetPlayerInfo> targets,
            float windowSeconds,
            string context)
        {
            if (eventDefinition == null || result == null || targets == null || targets.Count == 0)
            {
                return;
            }

            if (!RtiDeathTracker.IsSoftAttributionEventCommand(eventDefinition.Command))
            {
                return;
            }

            TriggerAttributionRecord attribution = new TriggerAttributionRecord
            {
                ObjectName = "Soft Event: " + eventDefinition.Name,
                TriggerId = result.TriggerId ?? "",
                User = string.IsNullOrWhiteSpace(result.User) ? "TwitchViewer" : result.User,
                Source = result.Source ?? "",
                TriggerKind = result.TriggerKind ?? "",
                Effect = result.Effect ?? eventDefinition.Command,
                Command = eventDefinition.Command,
                DisplayName = eventDefinition.Name,
                Category = "event-soft",
                SpawnedAtUtc = DateTime.UtcNow
            };

            // Floors the window so a zero or negative duration still gives exposure. For example,
            // 0.2 becomes 0.5, and the zero-G event's duration + 5 passes through unchanged
            // whenever it is at least 0.5.
            float safeWindowSeconds = Math.Max(0.5f, windowSeconds);

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    continue;
                }

                RtiDeathTracker.RegisterSoftEventExposure(target.Avatar, attribution, safeWindowSeconds);
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Registered RTI soft event exposure for targets." +
                    "\n  Event: " + eventDefinition.Name +
                    "\n  Command: " + eventDefinition.Command +
                    "\n  User: " + result.User +
                    "\n  Trigger ID: " + result.TriggerId +
                    "\n  Context: " + context +
                    "\n  Window: " + safeWindowSeconds.ToString() +
                    "\n  Targets: " + FormatEventTargetsForLog(targets));
            }
        }

        /// <summary>
        /// Overload with no event definition, which resolves as TargetPlayer with protected
        /// all-players handling on.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolveEventTargets(TriggerResult result, out string reason)
        {
            return ResolveEventTargets(null, result, out reason);
        }

        /// <summary>
        /// Asks the resolver for targets using the event's handling and the triggering actor; a
        /// null result means actor 0. When the resolver finds nobody, it falls back to the local
        /// PlayerAvatar.instance. The method returns an empty list rather than null when even that
        /// is missing, so callers only check Count. The reason out value always explains which path
        /// was taken.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolveEventTargets(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string reason)
        {
            int originActorNumber = result == null ? 0 : result.OriginActorNumber;

            MultiplayerHandlingOption handling =
                eventDefinition == null
                    ? MultiplayerHandlingOption.TargetPlayer
                    : eventDefinition.MultiplayerHandling;

            // With no definition, protected handling defaults to true here.
            // ResolvePlayerEffectTargets defaults it to false instead.
            bool protectedAllPlayersHandling =
                eventDefinition == null
                    ? true
                    : eventDefinition.ProtectedAllPlayersHandling;

            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Event,
                handling,
                originActorNumber,
                protectedAllPlayersHandling,
                out reason);

            if (targets.Count > 0)
            {
                // The resolver's own reason is prefixed with the handling used only when a
                // definition was supplied. The null-definition overload returns the resolver's
                // reason unchanged.
                if (eventDefinition != null)
                {
                    reason =
                        "Event Multiplayer Handling resolved as " + handling.ToString() + ". " +
                        "Protected AllPlayers Handling: " + protectedAllPlayersHandling.ToString() + ". " +
                        reason;
                }

                return targets;
            }

            if (PlayerAvatar.instance != null)
            {
                reason = "No resolver targets were found. Falling back to PlayerAvatar.instance.";

                // The fallback target uses ViewId 0 and is always treated as local and alive,
                // whatever the avatar's real state.
                return new List<RtiTargetPlayerInfo>
                {
                    new RtiTargetPlayerInfo
                    {
                        Avatar = PlayerAvatar.instance,
                        ActorNumber = RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics(),
                        ViewId = 0,
                        PlayerName =
                            string.IsNullOrWhiteSpace(PlayerAvatar.instance.name)
                                ? "Local Player"
                                : PlayerAvatar.instance.name,
                        Position = PlayerAvatar.instance.transform.position,
                        IsLocal = true,
                        IsHost = SemiFunc.IsMasterClientOrSingleplayer(),
                        IsDead = false
                    }
                };
            }

            reason = "No valid event targets were found.";
            return new List<RtiTargetPlayerInfo>();
        }

        /// <summary>
        /// Same resolution and fallback as ResolveEventTargets, with three differences. Protected
        /// all-players handling defaults to false when no definition is given. The reason is always
        /// prefixed. An exception from the host check in the fallback leaves IsHost false instead
        /// of escaping.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolvePlayerEffectTargets(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string reason)
        {
            int originActorNumber = result == null ? 0 : result.OriginActorNumber;

            MultiplayerHandlingOption handling =
                eventDefinition == null
                    ? MultiplayerHandlingOption.TargetPlayer
                    : eventDefinition.MultiplayerHandling;

            bool protectedAllPlayersHandling =
                eventDefinition == null
                    ? false
                    : eventDefinition.ProtectedAllPlayersHandling;

            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Event,
                handling,
                originActorNumber,
                protectedAllPlayersHandling,
                out reason);

            if (targets.Count > 0)
            {
                reason =
                    "Player-effect event targeting used event Multiplayer Handling resolved as " +
                    handling.ToString() + ". Protected AllPlayers Handling: " +
                    protectedAllPlayersHandling.ToString() + ". " +
                    reason;

                return targets;
            }

            if (PlayerAvatar.instance != null)
            {
                reason = "No player-effect resolver targets were found. Falling back to PlayerAvatar.instance.";

                bool isHost = false;

                try
                {
                    isHost = SemiFunc.IsMasterClientOrSingleplayer();
                }
                catch
                {
                }

                return new List<RtiTargetPlayerInfo>
                {
                    new RtiTargetPlayerInfo
                    {
                        Avatar = PlayerAvatar.instance,
                        ActorNumber = RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics(),
                        ViewId = 0,
                        PlayerName =
                            string.IsNullOrWhiteSpace(PlayerAvatar.instance.name)
                                ? "Local Player"
                                : PlayerAvatar.instance.name,
                        Position = PlayerAvatar.instance.transform.position,
                        IsLocal = true,
                        IsHost = isHost,
                        IsDead = false
                    }
                };
            }

            reason = "No valid player-effect targets were found.";
            return new List<RtiTargetPlayerInfo>();
        }

        /// <summary>
        /// Maps the configured default spawn handling onto the event handling enum. Any value not
        /// listed, as well as AllPlayers itself, becomes AllPlayers.
        /// </summary>
        private static MultiplayerHandlingOption ResolveDefaultEventHandlingForPlayerEffect()
        {
            switch (Plugin.DefaultEventSpawnHandling.Value)
            {
                case MultiplayerDefaultHandlingOption.TargetPlayer:
                    return MultiplayerHandlingOption.TargetPlayer;

                case MultiplayerDefaultHandlingOption.RandomPlayer:
                    return MultiplayerHandlingOption.RandomPlayer;

                case MultiplayerDefaultHandlingOption.AllPlayers:
                default:
                    return MultiplayerHandlingOption.AllPlayers;
            }
        }

        /// <summary>
        /// Uses the target's avatar when there is one, otherwise the local player's avatar.
        /// </summary>
        private static Transform GetEventTargetTransform(RtiTargetPlayerInfo target)
        {
            if (target != null && target.Avatar != null)
            {
                return target.Avatar.transform;
            }

            return PlayerAvatar.instance.transform;
        }

        /// <summary>
        /// Formats a target as "name (actor N, view M)", and as "unknown" for null.
        /// </summary>
        private static string FormatEventTargetForLog(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return "unknown";
            }

            return
                target.PlayerName +
                " (actor " +
                target.ActorNumber +
                ", view " +
                target.ViewId +
                ")";
        }

        /// <summary>
        /// Joins each target's formatted text with ", " and gives "none" for a null or empty list.
        /// </summary>
        private static string FormatEventTargetsForLog(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < targets.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(FormatEventTargetForLog(targets[i]));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Adds a fixed world-space offset for a few commands, matched by exact, case-sensitive
        /// comparison. For example, an "eventcrate" at (0, 0, 0) spawns at (0, 2.239, 1.214), and
        /// "eventpyromania" is raised by 2.15. Every other command keeps its position.
        /// </summary>
        private static Vector3 ApplyValuablePositionAdjustments(EventDefinition eventDefinition, Vector3 position)
        {
            if (eventDefinition.Command == "eventcrate")
            {
                return position + new Vector3(0f, 2.239f, 1.214f);
            }

            if (eventDefinition.Command == "eventpyromania")
            {
                return position + Vector3.up * 2.15f;
            }

            if (eventDefinition.Command == "eventfan")
            {
                // Keep the fan slightly above its exact event position.
                return position + Vector3.up * 0.45f;
            }

            return position;
        }

        /// <summary>
        /// Picks the spawn rotation by command. The crate is flipped 180 degrees about X. The fan
        /// and frog get a random yaw only, so they stay upright. The staff is tilted -80 degrees
        /// about X with a random Z spin. Any other command gets a fully random rotation.
        /// </summary>
        private static Quaternion GetValuableSpawnRotation(EventDefinition eventDefinition)
        {
            if (eventDefinition.Command == "eventcrate")
            {
                return Quaternion.Euler(180f, 0f, 0f);
            }

            if (eventDefinition.Command == "eventfan")
            {
                return Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }

            if (eventDefinition.Command == "eventstaff")
            {
                return Quaternion.Euler(-80f, 0f, UnityEngine.Random.Range(0f, 360f));
            }

            if (eventDefinition.Command == "eventfrog")
            {
                return Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }

            return UnityEngine.Random.rotation;
        }

        /// <summary>
        /// Decides whether a target is the machine running this code. In singleplayer, or when the
        /// multiplayer check throws, every non-null target counts as local. Otherwise it relies on
        /// the target's IsLocal flag, then on matching the Photon local actor number. Actor numbers
        /// of zero or below never match, and an exception during the Photon check counts as not
        /// local.
        /// </summary>
        private static bool IsEventTargetLocal(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return false;
            }

            try
            {
                if (!SemiFunc.IsMultiplayer())
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }

            if (target.IsLocal)
            {
                return true;
            }

            try
            {
                if (PhotonNetwork.LocalPlayer != null &&
                    target.ActorNumber > 0 &&
                    PhotonNetwork.LocalPlayer.ActorNumber == target.ActorNumber)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Spawns one vortex in front of each resolved target and attaches an RtiVortexController
        /// configured from the event and the vortex options. Null targets or failed spawns only
        /// raise the skipped count. The event fails if no targets resolve, or if targets existed
        /// but no vortex object was created. Otherwise it succeeds and the message reports both
        /// counts.
        /// </summary>
        private static bool TryExecuteVortexEvent(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out string targetReason);
            if (targets.Count == 0)
            {
                message = "Could not execute Vortex because no event targets were found.";
                return false;
            }

            // Duration and radius are floored at 0.1 so the controller never receives zero or
            // negative values. The remaining tuning comes from RtiVortexEventOptions, not from the
            // event definition.
            float duration = Math.Max(0.1f, eventDefinition.Duration);
            float radius = Math.Max(0.1f, eventDefinition.Radius);
            float spawnDistance = RtiVortexEventOptions.SpawnDistance;
            float spawnHeight = RtiVortexEventOptions.SpawnHeight;
            float pullStrength = RtiVortexEventOptions.PullStrength;
            float surgeForce = RtiVortexEventOptions.SurgeForce;

            int spawnedCount = 0;
            int skippedCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    skippedCount++;
                    continue;
                }

                Vector3 position = GetVortexSpawnPosition(target, spawnDistance, spawnHeight);

                GameObject spawnedObject = SpawnNativeVortexObject(position);
                if (spawnedObject == null)
                {
                    skippedCount++;
                    continue;
                }

                spawnedCount++;
                lastSpawnPosition = position;

                TriggerAttributionRecord attributionRecord = null;

                // Attribution is recorded only when there is a trigger result. Otherwise the
                // controller receives a null record and empty user and trigger id, and only a
                // warning is logged.
                if (result != null)
                {
                    TriggerAttributionManager.RegisterSpawnedObject(
                        spawnedObject,
                        result,
                        "Vortex",
                        eventDefinition.Command,
                        "event");

                    if (TriggerAttributionManager.TryGetAttribution(spawnedObject, out TriggerAttributionRecord record))
                    {
                        attributionRecord = record;
                    }
                }
                else
                {
                    Plugin.Log.LogWarning(
                        "Vortex attribution was not registered because TriggerResult was null." +
                        "\n  Command: " + eventDefinition.Command +
                        "\n  Object: " + spawnedObject.name);
                }

                // A controller is added to every spawned vortex, and SetAttributionRecord is
                // called before Initialize.
                RtiVortexController controller = spawnedObject.AddComponent<RtiVortexController>();
                controller.SetAttributionRecord(attributionRecord);
                controller.Initialize(
                    duration,
                    radius,
                    pullStrength,
                    surgeForce,
                    RtiVortexEventOptions.ProtectValuables,
                    RtiVortexEventOptions.ValuableProtectionTimer,
                    result == null ? "" : result.User,
                    result == null ? "" : result.TriggerId);
            }

            if (spawnedCount <= 0)
            {
                message =
                    "Vortex attempted to spawn but no native vortex objects were created.\n" +
                    "  Resource Path: " + VortexNativeResourcePath + "\n" +
                    "  Target reason: " + targetReason + "\n" +
                    "  Targets: " + FormatEventTargetsForLog(targets);

                return false;
            }

            message =
                "Started Vortex event:\n" +
                "  Resource Path: " + VortexNativeResourcePath + "\n" +
                "  Spawned objects: " + spawnedCount + "\n" +
                "  Skipped targets: " + skippedCount + "\n" +
                "  Duration: " + duration + "\n" +
                "  Radius: " + radius + "\n" +
                "  Spawn distance: " + spawnDistance + "\n" +
                "  Spawn height: " + spawnHeight + "\n" +
                "  Pull strength: " + pullStrength + "\n" +
                "  Surge force: " + surgeForce + "\n" +
                "  Physics objects: enabled\n" +
                "  Players: enabled\n" +
                "  Native target enemies: enabled\n" +
                "  Target count: " + targets.Count + "\n" +
                "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Last spawn position: " + lastSpawnPosition + "\n" +
                "  User: " + (result == null ? "" : result.User);

            return true;
        }

        /// <summary>
        /// Places the vortex ahead of the target along its facing, flattened onto the horizontal
        /// plane, then raised. For example, a target at the origin facing +Z with distance 3 and
        /// height 1.5 gives (0, 1.5, 3). Negative distance or height is clamped to 0.
        /// </summary>
        private static Vector3 GetVortexSpawnPosition(RtiTargetPlayerInfo target, float spawnDistance, float spawnHeight)
        {
            Transform targetTransform = GetEventTargetTransform(target);

            Vector3 viewerForward = targetTransform.forward;

            if (viewerForward.sqrMagnitude < 0.01f)
            {
                viewerForward = Vector3.forward;
            }

            // Vertical facing is dropped so the vortex appears ahead of the target rather than
            // above or below it. A target looking straight down flattens to nearly zero, which the
            // next check replaces with world forward.
            viewerForward.y = 0f;

            if (viewerForward.sqrMagnitude < 0.01f)
            {
                viewerForward = Vector3.forward;
            }

            viewerForward.Normalize();

            return
                targetTransform.position +
                (viewerForward * Math.Max(0f, spawnDistance)) +
                (Vector3.up * Math.Max(0f, spawnHeight));
        }

        /// <summary>
        /// In multiplayer the vortex is created through PhotonNetwork.Instantiate with the resource
        /// path, so it exists for every client. In singleplayer the prefab is loaded from Resources
        /// and instantiated locally. Any exception, or a prefab missing in singleplayer, is logged
        /// and gives null, which the caller counts as a skipped target.
        /// </summary>
        private static GameObject SpawnNativeVortexObject(Vector3 position)
        {
            try
            {
                if (SemiFunc.IsMultiplayer())
                {
                    return PhotonNetwork.Instantiate(
                        VortexNativeResourcePath,
                        position,
                        Quaternion.identity,
                        0);
                }

                GameObject prefab = Resources.Load<GameObject>(VortexNativeResourcePath);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning(
                        "Could not load native Vortex prefab from Resources:\n" +
                        "  Resource Path: " + VortexNativeResourcePath);
                    return null;
                }

                return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Failed to spawn native Vortex object:\n" +
                    "  Resource Path: " + VortexNativeResourcePath + "\n" +
                    "  Position: " + position + "\n" +
                    "  Error: " + e);
                return null;
            }
        }

        /// <summary>
        /// Spawns a zero-gravity orb item near each target, in this order. It validates inputs and
        /// resolves the item asset before resolving targets, then registers soft-event exposure for
        /// all targets. It then spawns each orb, applies interaction options, broadcasts activation
        /// sync, and records attribution. Next it sizes the orb and attaches radius sync and
        /// optional levitation, activates the orb a frame later, and schedules cleanup. It succeeds
        /// only if at least one orb with an ItemOrb component was set up.
        /// </summary>
        private static bool TryExecuteZeroGravityOrbEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message)
        {
            message = "";

            if (eventDefinition == null)
            {
                message = "Could not execute Zero-G event because the event definition was null.";
                return false;
            }

            if (result == null)
            {
                message = "Could not execute Zero-G event because the trigger result was null.";
                return false;
            }

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            if (!RepoEventAssetResolver.TryGetItemByName(eventDefinition.AssetName, out Item item))
            {
                message = "Could not resolve special item asset: " + eventDefinition.AssetName;
                return false;
            }

            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out string targetReason);

            if (targets.Count == 0)
            {
                message = "Could not execute Zero-G event because no event targets were found.";
                return false;
            }

            // Exposure lasts five seconds longer than the event, covering effects that linger
            // after the orb ends.
            RegisterSoftEventExposureForTargets(
                eventDefinition,
                result,
                targets,
                eventDefinition.Duration + 5f,
                "zero-g event");

            // A radius of zero or below in the definition means the default orb radius is used.
            float orbRadius = eventDefinition.Radius > 0f
                ? eventDefinition.Radius
                : ZeroGravityOrbDefaultRadius;

            int spawnedCount = 0;
            int skippedCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;

            foreach (RtiTargetPlayerInfo target in targets)
            {
                Transform targetTransform = GetEventTargetTransform(target);

                // The spawn point starts 0.25 above the target's feet, and the placement resolver
                // may then move it to a clear spot for a medium-sized item.
                Vector3 spawnPosition = targetTransform.position + Vector3.up * 0.25f;
                Vector3 resolvedSpawnPosition = RtiSpawnPlacementResolver.ResolveNearTransform(
                    targetTransform,
                    spawnPosition,
                    RtiSafeSpawnPlacementSize.MediumItem,
                    eventDefinition.Name + " event",
                    out string safePlacementDiagnostic);

                GameObject spawnedObject = REPOLib.Modules.Items.SpawnItem(
                    item,
                    resolvedSpawnPosition,
                    UnityEngine.Random.rotation);

                RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawnedObject);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI safe spawn placement used for item event." +
                        "\n  Event: " + eventDefinition.Name +
                        "\n  " + safePlacementDiagnostic);
                }

                if (spawnedObject == null)
                {
                    skippedCount++;
                    continue;
                }

                // Interaction options are applied right after spawning, before the activation sync
                // is broadcast.
                ApplyEventItemInteractionOptions(spawnedObject, eventDefinition);

                // Sends the orb's Photon view id together with the target's actor number and name,
                // so other clients can identify the object and whom it is for. The orb radius is
                // the only tuning value carried, and the other arguments are fixed at false, empty
                // and zero.
                RtiNetworkManager.BroadcastEventObjectActivationSync(
                    result,
                    eventDefinition,
                    TryGetEventObjectPhotonViewId(spawnedObject),
                    target.ActorNumber,
                    target.PlayerName,
                    false,
                    "",
                    0f,
                    0f,
                    orbRadius);

                TriggerAttributionManager.RegisterSpawnedObject(
                    spawnedObject,
                    result,
                    eventDefinition.Name,
                    eventDefinition.Command,
                    "event");

                if (Plugin.ExtendedLogging.Value)
                {
                    DumpEventObjectComponents(eventDefinition, spawnedObject);
                }

                ItemOrb itemOrb = ResolveZeroGravityOrbItemOrb(spawnedObject);

                // An object spawned without an ItemOrb still gets cleanup scheduled so it does not
                // linger, but it counts as skipped rather than spawned.
                if (itemOrb == null)
                {
                    skippedCount++;

                    Plugin.Log.LogWarning(
                        "Spawned Zero Gravity Orb item, but ItemOrb component was not found on: " +
                        spawnedObject.name);

                    ScheduleEventObjectCleanup(spawnedObject, eventDefinition, result);
                    continue;
                }

                // The radius is set on the orb directly, and the sync controller keeps it for one
                // second past the event's duration.
                itemOrb.orbRadius = orbRadius;
                AttachZeroGravityOrbRadiusSyncController(
                    spawnedObject,
                    orbRadius,
                    eventDefinition.Duration + 1f,
                    result.User,
                    result.TriggerId,
                    "host execution");

                if (eventDefinition.Levitation)
                {
                    // An existing levitation controller is reused rather than duplicated, and its
                    // settings are overwritten from the event each time.
                    ZeroGravityOrbLevitationController levitationController =
                        itemOrb.gameObject.GetComponent<ZeroGravityOrbLevitationController>();

                    if (levitationController == null)
                    {
                        levitationController = itemOrb.gameObject.AddComponent<ZeroGravityOrbLevitationController>();
                    }

                    levitationController.Duration = eventDefinition.LevitationDuration;
                    levitationController.Force = eventDefinition.LevitationForce;
                    levitationController.TumblePlayer = eventDefinition.LevitationTumblePlayer;
                    levitationController.TumbleTime = ZeroGravityOrbTumbleTime;
                }

                // Activation runs as a coroutine so it happens after a frame, once the item's
                // components have settled.
                MainThreadDispatcher.StartRoutine(
                    ActivateZeroGravityOrbAfterFrame(
                        eventDefinition,
                        spawnedObject));

                ScheduleEventObjectCleanup(spawnedObject, eventDefinition, result);

                spawnedCount++;
                lastSpawnPosition = resolvedSpawnPosition;
            }

            // Targets were found but every orb was skipped, either because the spawn returned null
            // or because it had no ItemOrb.
            if (spawnedCount <= 0)
            {
                message = "Zero-G event completed but no usable orbs were spawned.";
                return false;
            }

            message =
                "Spawned targeted Zero-G event: " +
                eventDefinition.Name +
                ", asset: " +
                eventDefinition.AssetName +
                ", spawned objects: " +
                spawnedCount +
                ", skipped spawns: " +
                skippedCount +
                ", target count: " +
                targets.Count +
                ", targets: " +
                FormatEventTargetsForLog(targets) +
                ", target reason: " +
                targetReason +
                ", radius: " +
                orbRadius +
                ", levitation: " +
                eventDefinition.Levitation +
                ", levitation duration: " +
                eventDefinition.LevitationDuration +
                ", levitation force: " +
                eventDefinition.LevitationForce +
                ", tumble player: " +
                eventDefinition.LevitationTumblePlayer +
                ", user: " +
                result.User +
                ", last position: " +
                lastSpawnPosition;

            return true;
        }

        /// <summary>
        /// Applies the event's grab and equip settings in two stages. The first is an immediate
        /// pass with the native toggle held back, since the item was just created. The second is a
        /// host-side enforcer that keeps reapplying them. Both use a lifetime of duration + 0.5
        /// floored at 1, so duration 0 gives 1 and duration 10 gives 10.5.
        /// </summary>
        private static void ApplyEventItemInteractionOptions(GameObject spawnedObject, EventDefinition eventDefinition)
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            EnforceEventItemInteractionOptions(
                spawnedObject,
                eventDefinition.Grabbable,
                eventDefinition.Equippable,
                Math.Max(1f, eventDefinition.Duration + 0.5f),
                false);

            AttachHostEnforcedItemInteractionController(spawnedObject, eventDefinition);
        }

        /// <summary>
        /// Adds the host-side enforcer, or reuses one already on the object, and initializes it
        /// with the event's grab and equip flags and the shared refresh interval.
        /// </summary>
        private static void AttachHostEnforcedItemInteractionController(
            GameObject spawnedObject,
            EventDefinition eventDefinition)
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            // Rubber Ducky events do not get the host interaction enforcer.
            if (IsRubberDuckEvent(eventDefinition.Command))
            {
                return;
            }

            RtiEventObjectHostInteractionEnforcer enforcer =
                spawnedObject.GetComponent<RtiEventObjectHostInteractionEnforcer>();

            if (enforcer == null)
            {
                enforcer = spawnedObject.AddComponent<RtiEventObjectHostInteractionEnforcer>();
            }

            // Start times are staggered across eight slots using a shared static counter, which
            // grows by one per call. For example, the tenth enforcer after a reset uses index 10,
            // so slot 2, and starts after twice the stagger interval.
            float staggerSeconds =
                EventObjectInteractionEnforcerStaggerSeconds *
                (eventObjectInteractionEnforcerStaggerIndex % 8);

            eventObjectInteractionEnforcerStaggerIndex++;

            enforcer.Initialize(
                eventDefinition.Grabbable,
                eventDefinition.Equippable,
                Math.Max(1f, eventDefinition.Duration + 0.5f),
                EventObjectInteractionEnforcerRefreshSeconds,
                staggerSeconds);
        }

        /// <summary>
        /// Disables grabbing and/or equipping through several independent reflection writes, since
        /// item types can store these flags under different names. Each write fails silently on its
        /// own, so the later ones still run when an earlier component or member is missing. A true
        /// flag skips that whole block, and nothing here turns an ability back on.
        /// </summary>
        private static void EnforceEventItemInteractionOptions(
            GameObject spawnedObject,
            bool grabbable,
            bool equippable,
            float duration,
            bool nativeToggleReady = true)
        {
            if (spawnedObject == null)
            {
                return;
            }

            // Durations below one second are raised to 1, so the grab-disable timer is never
            // shorter than that.
            float safeDuration = Math.Max(1f, duration);

            if (!grabbable)
            {
                SetComponentFieldValueIncludingBaseTypes(
                    spawnedObject,
                    "PhysGrabObject",
                    "grabDisableTimer",
                    safeDuration);

                SetComponentFieldValueIncludingBaseTypes(
                    spawnedObject,
                    "PhysGrabObject",
                    "grabDisable",
                    true);

                TrySetAnyBoolMemberOnComponents(
                    spawnedObject,
                    false,
                    new string[]
                    {
                        "grabbable",
                        "grabable",
                        "isGrabbable",
                        "isGrabable",
                        "canGrab",
                        "canBeGrabbed",
                        "allowGrab",
                        "allowGrabbing",
                        "grabEnabled"
                    });
            }

            if (!equippable)
            {
                // The native toggle is only called once the item state is ready.
                if (nativeToggleReady)
                {
                    InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "ItemToggle", "ToggleDisable", true);
                }

                SetComponentFieldValueIncludingBaseTypes(
                    spawnedObject,
                    "ItemToggle",
                    "disabled",
                    true);

                // The ItemEquippable component is switched off by type name, in addition to the
                // ItemToggle disable.
                SetComponentEnabledByTypeName(spawnedObject, "ItemEquippable", false);

                TrySetAnyBoolMemberOnComponents(
                    spawnedObject,
                    false,
                    new string[]
                    {
                        "equippable",
                        "equipable",
                        "isEquippable",
                        "isEquipable",
                        "itemEquippable",
                        "itemEquipable",
                        "canEquip",
                        "canBeEquipped",
                        "canBeEquiped",
                        "allowEquip",
                        "allowEquipping",
                        "allowEquiping",
                        "enableEquip",
                        "equipEnabled",
                        "equippableEnabled",
                        "usable",
                        "isUsable",
                        "canUse",
                        "allowUse",
                        "canBeUsed",
                        "isEquipped"
                    });
            }
        }

        /// <summary>
        /// Compares ignoring case, and a null command gives false.
        /// </summary>
        private static bool IsRubberDuckEvent(string command)
        {
            return string.Equals(command, "eventrubberduck", StringComparison.OrdinalIgnoreCase);
        }
    }
}
