/*
 * Simulates a held state on the PhysGrabObject behind a GumballValuable component for a limited
 * time, by writing its grabbed, grabbedTimer and heldByLocalPlayer members through reflection.
 * Register stores an expiry under a lock, keyed by the component's instance ID, and writes the
 * held values at once. TryRefreshForNativeUpdate, given the component, writes them again while
 * that record is live. Unregister removes the record and writes the released values.
 * ForceNativeHoldTick writes the held values without consulting the table. Members are found by
 * name up the type hierarchy, and values are converted to each member's declared type before being
 * set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiNativeGumballHoldRegistry
    {
        /// <summary>
        /// Of these fields, only ExpireAtTime is read when deciding whether to refresh.
        /// </summary>
        private sealed class NativeHoldRecord
        {
            public int ComponentInstanceId { get; set; }

            public float ExpireAtTime { get; set; }

            public string User { get; set; } = "";

            public string TriggerId { get; set; } = "";
        }

        /// <summary>
        /// Guards the dictionary only; the reflective writes to PhysGrabObject run outside the
        /// lock.
        /// </summary>
        private static readonly object LockObject = new object();
        private static readonly Dictionary<int, NativeHoldRecord> ActiveNativeHolds = new Dictionary<int, NativeHoldRecord>();

        /// <summary>
        /// Returns the outcome of the immediate write, so it can return false even though the
        /// record was stored; later refreshes keep retrying until the record expires.
        /// </summary>
        public static bool Register(GameObject spawnedObject, float duration, string user, string triggerId, out string report)
        {
            report = "";

            Component gumball = FindGumballValuableComponent(spawnedObject);

            if (gumball == null)
            {
                report = "Could not find GumballValuable component.";
                return false;
            }

            int instanceId = gumball.GetInstanceID();
            // Example: a requested duration of 0.02 becomes 0.1, and the report prints it as
            // "0.1".
            float safeDuration = Math.Max(0.1f, duration);

            lock (LockObject)
            {
                // Overwrites any earlier hold on the same component, which restarts its timer.
                ActiveNativeHolds[instanceId] = new NativeHoldRecord
                {
                    ComponentInstanceId = instanceId,
                    ExpireAtTime = Time.time + safeDuration,
                    User = user ?? "",
                    TriggerId = triggerId ?? ""
                };
            }

            // Writes the held state now so it does not depend on the next refresh call.
            bool forcedImmediately = ForceNativeHeldState(gumball, true, out string forceReport);

            report =
                "Registered RTI native gumball hold simulation." + "\n" +
                "    Component: " + gumball.GetType().Name + "\n" +
                "    Instance ID: " + instanceId + "\n" +
                "    Duration: " + safeDuration.ToString("0.###") + "\n" +
                "    Forced held immediately: " + forcedImmediately + "\n" +
                "    Held report: " + forceReport;

            return forcedImmediately;
        }

        /// <summary>
        /// Releasing writes grabbed false and grabbedTimer 0 but leaves heldByLocalPlayer as it is;
        /// the write result is discarded.
        /// </summary>
        public static void Unregister(GameObject spawnedObject)
        {
            Component gumball = FindGumballValuableComponent(spawnedObject);

            if (gumball == null)
            {
                return;
            }

            int instanceId = gumball.GetInstanceID();

            lock (LockObject)
            {
                ActiveNativeHolds.Remove(instanceId);
            }

            ForceNativeHeldState(gumball, false, out _);
        }

        /// <summary>
        /// Returns false for null input, for objects that are not UnityEngine.Object, and for
        /// unregistered or expired entries. Otherwise it writes on the instance it is given,
        /// without any component search.
        /// </summary>
        public static bool TryRefreshForNativeUpdate(object instance)
        {
            if (instance == null)
            {
                return false;
            }

            if (!(instance is UnityEngine.Object unityObject))
            {
                return false;
            }

            int instanceId = unityObject.GetInstanceID();

            lock (LockObject)
            {
                if (!ActiveNativeHolds.TryGetValue(instanceId, out NativeHoldRecord record))
                {
                    return false;
                }

                // An expired record is dropped and no release values are written here; only
                // Unregister writes the released state.
                if (Time.time > record.ExpireAtTime)
                {
                    ActiveNativeHolds.Remove(instanceId);
                    return false;
                }
            }

            return ForceNativeHeldState(instance, true, out _);
        }

        /// <summary>
        /// Writes the held values even when no record exists or the record has expired.
        /// </summary>
        public static bool ForceNativeHoldTick(GameObject spawnedObject, out string report)
        {
            report = "";

            Component gumball = FindGumballValuableComponent(spawnedObject);

            if (gumball == null)
            {
                report = "Could not find GumballValuable component.";
                return false;
            }

            return ForceNativeHeldState(gumball, true, out report);
        }

        /// <summary>
        /// The result reflects only the grabbed write; failures to set grabbedTimer or
        /// heldByLocalPlayer appear in the report but do not change the return value. Holding
        /// writes grabbed true, grabbedTimer 3.0 and heldByLocalPlayer false.
        /// </summary>
        private static bool ForceNativeHeldState(object gumballInstance, bool held, out string report)
        {
            report = "";

            if (gumballInstance == null)
            {
                report = "Gumball instance was null.";
                return false;
            }

            PhysGrabObject physGrabObject = ResolvePhysGrabObject(gumballInstance);

            if (physGrabObject == null)
            {
                report = "Could not resolve PhysGrabObject from GumballValuable.";
                return false;
            }

            bool grabbedSet = TrySetRuntimeMemberValue(physGrabObject, "grabbed", held, out string grabbedReport);

            // Start as true so that a member this path does not write (heldByLocalPlayer on
            // release) reports as successful.
            bool timerSet = true;
            bool heldByLocalPlayerSet = true;

            if (held)
            {
                timerSet = TrySetRuntimeMemberValue(physGrabObject, "grabbedTimer", 3.0f, out _);
                heldByLocalPlayerSet = TrySetRuntimeMemberValue(physGrabObject, "heldByLocalPlayer", false, out _);
            }
            else
            {
                timerSet = TrySetRuntimeMemberValue(physGrabObject, "grabbedTimer", 0.0f, out _);
            }

            report =
                "PhysGrabObject: " + physGrabObject.name + "; " +
                "held=" + held + "; " +
                "set grabbed=" + grabbedSet + "; " +
                "set grabbedTimer=" + timerSet + "; " +
                "set heldByLocalPlayer=" + heldByLocalPlayerSet + "; " +
                "grabbed report=" + grabbedReport;

            return grabbedSet;
        }

        /// <summary>
        /// Looks in this order: a physGrabObject field or property on the gumball, then the same
        /// GameObject, its parents, and finally its children including inactive ones.
        /// </summary>
        private static PhysGrabObject ResolvePhysGrabObject(object gumballInstance)
        {
            if (gumballInstance == null)
            {
                return null;
            }

            object physGrabObjectValue = GetRuntimeMemberObject(gumballInstance, "physGrabObject");

            // A null value or a value of another type falls through to the component searches.
            if (physGrabObjectValue is PhysGrabObject cachedObject)
            {
                return cachedObject;
            }

            if (gumballInstance is Component gumballComponent)
            {
                PhysGrabObject direct = gumballComponent.GetComponent<PhysGrabObject>();

                if (direct != null)
                {
                    return direct;
                }

                direct = gumballComponent.GetComponentInParent<PhysGrabObject>();

                if (direct != null)
                {
                    return direct;
                }

                direct = gumballComponent.GetComponentInChildren<PhysGrabObject>(true);

                if (direct != null)
                {
                    return direct;
                }
            }

            return null;
        }

        private static Component FindGumballValuableComponent(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            // Uses the same search as the override registry: inactive children included, base
            // types walked, names compared case-insensitively.
            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                while (type != null)
                {
                    if (string.Equals(type.Name, "GumballValuable", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type.FullName, "GumballValuable", StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// At each level of the type hierarchy it tries a field first, then a readable property.
        /// Exceptions are swallowed and the search moves on to the base type. Returns null when
        /// nothing yields a value.
        /// </summary>
        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                );

                if (field != null)
                {
                    try
                    {
                        // Static members are read with a null target; instance members are read
                        // from target.
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                );

                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        return property.GetValue(getter != null && getter.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// The first field, or the first property with a setter, that matches at the lowest level
        /// is the only one tried. An exception ends the search with its message rather than trying
        /// base types, while a property without a setter is skipped and the search continues.
        /// </summary>
        private static bool TrySetRuntimeMemberValue(object target, string memberName, object value, out string report)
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

            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                );

                if (field != null)
                {
                    try
                    {
                        field.SetValue(field.IsStatic ? null : target, ConvertRuntimeValue(value, field.FieldType));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                );

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        MethodInfo setter = property.GetSetMethod(true);
                        property.SetValue(setter != null && setter.IsStatic ? null : target, ConvertRuntimeValue(value, property.PropertyType));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                type = type.BaseType;
            }

            report = "Member was not found or was not writable.";
            return false;
        }

        /// <summary>
        /// A null value becomes the default of a value type, for example 0 for an int member.
        /// Assignable values pass through unchanged. Otherwise it converts explicitly: for example,
        /// int 3 into a float member becomes 3f. Unsupported pairs make Convert.ChangeType throw,
        /// and the caller turns that into its report.
        /// </summary>
        private static object ConvertRuntimeValue(object value, Type targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            Type valueType = value.GetType();

            if (targetType.IsAssignableFrom(valueType))
            {
                return value;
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
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            return Convert.ChangeType(value, targetType);
        }
    }
}
