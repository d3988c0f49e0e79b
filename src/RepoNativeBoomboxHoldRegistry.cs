/*
 * Keeps a ValuableBoombox object looking grabbed for a set time by writing grab-state members on
 * its PhysGrabObject through reflection. Register records an expiry keyed by the component's
 * instance ID and forces the held state at once. A Harmony prefix on ValuableBoombox.Update then
 * calls TryRefreshForNativeUpdate each frame, which re-applies the state until the expiry passes.
 * Unregister drops the record and clears the state. The dictionary is shared between these paths
 * and guarded by one lock, and no reflection runs while the lock is held.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration;

internal static class RtiNativeBoomboxHoldRegistry
{
    /// <summary>
    /// One active hold per boombox component. Only ExpireAtTime is read back; the other members are
    /// stored with the record.
    /// </summary>
    private sealed class NativeBoomboxHoldRecord
    {
        public int ComponentInstanceId { get; set; }
        public float ExpireAtTime { get; set; }
        public string User { get; set; } = "";
        public string TriggerId { get; set; } = "";
    }

    private static readonly object LockObject = new();
    /// <summary>
    /// Keyed by Unity instance ID, so a component has at most one record and a later Register
    /// replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<int, NativeBoomboxHoldRecord> ActiveNativeHolds = new();

    /// <summary>
    /// Returns whether the held state could be applied right now, but the record is stored either
    /// way, so a false result can still be followed by per-frame refreshes.
    /// </summary>
    public static bool Register(
        GameObject spawnedObject,
        float duration,
        string user,
        string triggerId,
        out string report)
    {
        report = "";

        Component component = FindValuableBoomboxComponent(spawnedObject);

        if (component == null)
        {
            report = "Could not find ValuableBoombox component.";
            return false;
        }

        int instanceId = component.GetInstanceID();
        // Clamps the duration so zero or negative input still gives a short hold, e.g. 0 or -5
        // becomes 0.1 seconds from Time.time.
        float safeDuration = Math.Max(0.1f, duration);

        lock (LockObject)
        {
            // Indexer assignment overwrites an existing hold, so registering again restarts the
            // expiry rather than adding to it.
            ActiveNativeHolds[instanceId] = new NativeBoomboxHoldRecord
            {
                ComponentInstanceId = instanceId,
                ExpireAtTime = Time.time + safeDuration,
                User = user ?? "",
                TriggerId = triggerId ?? ""
            };
        }

        bool forced = ForceNativeHeldState(component, true, out string forceReport);

        report =
            "Registered RTI native boombox hold simulation.\n" +
            $"    Component: {component.GetType().Name}\n" +
            $"    Instance ID: {instanceId}\n" +
            $"    Duration: {safeDuration:0.###}\n" +
            $"    Forced held immediately: {forced}\n" +
            $"    Held report: {forceReport}";

        return forced;
    }

    /// <summary>
    /// Removes the record before releasing, so a refresh that follows cannot put the held state
    /// back.
    /// </summary>
    public static void Unregister(GameObject spawnedObject)
    {
        Component component = FindValuableBoomboxComponent(spawnedObject);

        if (component == null)
        {
            return;
        }

        int instanceId = component.GetInstanceID();

        lock (LockObject)
        {
            ActiveNativeHolds.Remove(instanceId);
        }

        // Writes grabbed=false and grabbedTimer=0 even if no record existed for this component.
        ForceNativeHeldState(component, false, out _);
    }

    /// <summary>
    /// Called from the Update prefix with the raw patched instance, so it first makes sure the
    /// instance is a Unity object that yields an instance ID.
    /// </summary>
    public static bool TryRefreshForNativeUpdate(object instance)
    {
        if (instance == null)
        {
            return false;
        }

        UnityEngine.Object unityObject = instance as UnityEngine.Object;

        if (unityObject is null)
        {
            return false;
        }

        int instanceId = unityObject.GetInstanceID();

        NativeBoomboxHoldRecord record;

        lock (LockObject)
        {
            if (!ActiveNativeHolds.TryGetValue(instanceId, out record))
            {
                return false;
            }

            // Expiry is checked lazily here: the first Update after the deadline removes the
            // record, and from then on the object is left alone.
            if (Time.time > record.ExpireAtTime)
            {
                ActiveNativeHolds.Remove(instanceId);
                return false;
            }
        }

        // Runs after the lock is released, so the reflection work does not block Register or
        // Unregister on other threads.
        return ForceNativeHeldState(instance, true, out _);
    }

    /// <summary>
    /// Applies the held state once without looking at the registry or the expiry.
    /// </summary>
    public static bool ForceNativeHoldTick(GameObject spawnedObject, out string report)
    {
        report = "";

        Component component = FindValuableBoomboxComponent(spawnedObject);

        if (component == null)
        {
            report = "Could not find ValuableBoombox component.";
            return false;
        }

        return ForceNativeHeldState(component, true, out report);
    }

    /// <summary>
    /// The result reflects only whether "grabbed" was written. The timer and heldByLocalPlayer
    /// writes are recorded in the report but do not change the return value.
    /// </summary>
    private static bool ForceNativeHeldState(
        object boomboxInstance,
        bool held,
        out string report)
    {
        report = "";

        if (boomboxInstance == null)
        {
            report = "Boombox instance was null.";
            return false;
        }

        PhysGrabObject physGrabObject = ResolvePhysGrabObject(boomboxInstance);

        if (physGrabObject == null)
        {
            report = "Could not resolve PhysGrabObject from ValuableBoombox.";
            return false;
        }

        bool grabbedSet = TrySetRuntimeMemberValue(
            physGrabObject,
            "grabbed",
            held,
            out string grabbedReport);

        bool grabbedTimerSet = false;
        // Starts true because those writes are only attempted when holding, so a release reports
        // it as set.
        bool heldByLocalSet = true;

        if (held)
        {
            // Each held refresh puts the timer back to 3, so it stays positive while Update keeps
            // calling in.
            grabbedTimerSet = TrySetRuntimeMemberValue(
                physGrabObject,
                "grabbedTimer",
                3f,
                out _);

            heldByLocalSet = TrySetRuntimeMemberValue(
                physGrabObject,
                "heldByLocalPlayer",
                false,
                out _);
        }
        else
        {
            grabbedTimerSet = TrySetRuntimeMemberValue(
                physGrabObject,
                "grabbedTimer",
                0f,
                out _);
        }

        report =
            $"PhysGrabObject: {physGrabObject.name}; " +
            $"held={held}; " +
            $"set grabbed={grabbedSet}; " +
            $"set grabbedTimer={grabbedTimerSet}; " +
            $"set heldByLocalPlayer={heldByLocalSet}; " +
            $"grabbed report={grabbedReport}";

        return grabbedSet;
    }

    /// <summary>
    /// Tries the instance's own "physGrabObject" member first, then the PhysGrabObject on the same
    /// GameObject, then on a parent, then on a child, including inactive children.
    /// </summary>
    private static PhysGrabObject ResolvePhysGrabObject(object boomboxInstance)
    {
        if (boomboxInstance == null)
        {
            return null;
        }

        object value = GetRuntimeMemberObject(boomboxInstance, "physGrabObject");

        if (value is PhysGrabObject typed)
        {
            return typed;
        }

        if (boomboxInstance is Component component)
        {
            PhysGrabObject found = component.GetComponent<PhysGrabObject>();

            if (found != null)
            {
                return found;
            }

            found = component.GetComponentInParent<PhysGrabObject>();

            if (found != null)
            {
                return found;
            }

            found = component.GetComponentInChildren<PhysGrabObject>(true);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first component, searching the object and its children (inactive ones included),
    /// whose type or any base type is named ValuableBoombox in any letter case, so subclasses match
    /// too.
    /// </summary>
    private static Component FindValuableBoomboxComponent(GameObject spawnedObject)
    {
        if (spawnedObject == null)
        {
            return null;
        }

        Component[] components =
            spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components)
        {
            if (component == null)
            {
                continue;
            }

            Type type = component.GetType();

            while (type != null)
            {
                if (string.Equals(
                        type.Name,
                        "ValuableBoombox",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }

                // For a type with no namespace the full name equals the short name, so this adds
                // nothing to the check above. A namespaced type's full name never matches here.
                if (string.Equals(
                        type.FullName,
                        "ValuableBoombox",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }

                type = type.BaseType;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the member is missing, unreadable, throws, or holds null, so callers
    /// cannot tell these cases apart.
    /// </summary>
    private static object GetRuntimeMemberObject(
        object target,
        string memberName)
    {
        if (target == null || string.IsNullOrWhiteSpace(memberName))
        {
            return null;
        }

        Type type = target.GetType();

        // Climbs the type hierarchy because GetField and GetProperty with these flags do not
        // return private members declared on base types.
        while (type != null)
        {
            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            // At each level a field wins over a property of the same name. If reading throws, the
            // search goes on to the base type.
            if (field != null)
            {
                try
                {
                    return field.GetValue(
                        field.IsStatic ? null : target);
                }
                catch
                {
                    // Ignore.
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            if (property != null && property.CanRead)
            {
                try
                {
                    MethodInfo getter = property.GetGetMethod(true);

                    return property.GetValue(
                        getter != null && getter.IsStatic ? null : target);
                }
                catch
                {
                    // Ignore.
                }
            }

            type = type.BaseType;
        }

        return null;
    }

    /// <summary>
    /// Stops at the first field found, so a conversion or set error there returns false without
    /// looking further up the hierarchy.
    /// </summary>
    private static bool TrySetRuntimeMemberValue(
        object target,
        string memberName,
        object value,
        out string report)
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
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            if (field != null)
            {
                try
                {
                    field.SetValue(
                        field.IsStatic ? null : target,
                        ConvertRuntimeValue(value, field.FieldType));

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
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            // A property without a setter is skipped and the search continues in base types, which
            // ends with the "not found or not writable" report.
            if (property != null && property.CanWrite)
            {
                try
                {
                    MethodInfo setter = property.GetSetMethod(true);

                    property.SetValue(
                        setter != null && setter.IsStatic ? null : target,
                        ConvertRuntimeValue(value, property.PropertyType));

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

    private static object ConvertRuntimeValue(
        object value,
        Type targetType)
    {
        if (targetType == null)
        {
            return value;
        }

        if (value == null)
        {
            // Null for a value-type member gives its default, e.g. 0 or false, instead of failing
            // in SetValue.
            return targetType.IsValueType
                ? Activator.CreateInstance(targetType)
                : null;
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

        // Any other target type goes through Convert.ChangeType, which can throw.
        // TrySetRuntimeMemberValue catches the error and reports its message.
        return Convert.ChangeType(value, targetType);
    }
}

[HarmonyPatch]
internal static class RtiValuableBoomboxNativeHoldUpdatePatch
{
    /// <summary>
    /// Finds the game type by name at patch time, so no compile-time reference to ValuableBoombox
    /// is needed. If the type or its Update method is not found, nothing is yielded.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        Type type = AccessTools.TypeByName("ValuableBoombox");

        if (type == null)
        {
            yield break;
        }

        MethodInfo method = AccessTools.Method(type, "Update");

        if (method != null)
        {
            yield return method;
        }
    }

    /// <summary>
    /// A void prefix, so the original Update always runs afterwards. The held state is refreshed
    /// just before it on every call.
    /// </summary>
    private static void Prefix(object __instance)
    {
        RtiNativeBoomboxHoldRegistry.TryRefreshForNativeUpdate(__instance);
    }
}

/// <summary>
/// Built like the boombox patch but for GumballValuable, and it hands the instance to the separate
/// gumball registry.
/// </summary>
[HarmonyPatch]
internal static class RtiGumballValuableNativeHoldUpdatePatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        Type type = AccessTools.TypeByName("GumballValuable");

        if (type == null)
        {
            yield break;
        }

        MethodInfo method = AccessTools.Method(type, "Update");

        if (method != null)
        {
            yield return method;
        }
    }

    private static void Prefix(object __instance)
    {
        RtiNativeGumballHoldRegistry.TryRefreshForNativeUpdate(__instance);
    }
}
