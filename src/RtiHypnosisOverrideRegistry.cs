/*
 * Keeps timed override records for components whose own type or a base type is named
 * GumballValuable, and answers whether a given call on such a component should be suppressed.
 * Register finds the component under a spawned object and stores its player index, expiry, user
 * and trigger id under a lock, keyed by the component's instance ID. Unregister removes that
 * entry. The ShouldBlock* methods receive the intercepted instance and its arguments and look up a
 * live record; a record is dropped once Time.time passes its expiry. They return true only for
 * deactivating calls, each with a reason string. That reason is logged at most once per record,
 * and only while extended logging is on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiHypnosisOverrideRegistry
    {
        /// <summary>
        /// Only ExpireAtTime, AllowNativeVisibilityChanges, TargetPlayerIndex, User and TriggerId
        /// are read when deciding or reporting; LoggedBlockedDeactivate is flipped under LockObject
        /// so the block message appears once per stored record.
        /// </summary>
        private sealed class GumballOverrideRecord
        {
            public int ComponentInstanceId { get; set; }

            public int TargetPlayerIndex { get; set; }

            public float ExpireAtTime { get; set; }

            public bool LoggedBlockedDeactivate { get; set; }

            public bool AllowNativeVisibilityChanges { get; set; }

            public string User { get; set; } = "";

            public string TriggerId { get; set; } = "";
        }

        /// <summary>
        /// Guards ActiveOverrides and the LoggedBlockedDeactivate flag of every stored record.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Keyed by the GetInstanceID of the found component, not of the spawned GameObject, so a
        /// hook that receives the component itself can look it up directly.
        /// </summary>
        private static readonly Dictionary<int, GumballOverrideRecord> ActiveOverrides = new Dictionary<int, GumballOverrideRecord>();

        /// <summary>
        /// Goes through TryGetRecord, so asking about an expired entry also removes it.
        /// </summary>
        internal static bool IsRegistered(object instance)
        {
            return TryGetRecord(instance, out _);
        }

        /// <summary>
        /// Passes false for allowNativeVisibilityChanges, so the ShouldBlock* checks stay in force
        /// for this registration.
        /// </summary>
        public static bool Register(
            GameObject spawnedObject,
            int targetPlayerIndex,
            float duration,
            string user,
            string triggerId,
            out string report)
        {
            return Register(spawnedObject, targetPlayerIndex, duration, user, triggerId, false, out report);
        }

        public static bool Register(
            GameObject spawnedObject,
            int targetPlayerIndex,
            float duration,
            string user,
            string triggerId,
            bool allowNativeVisibilityChanges,
            out string report)
        {
            report = "";

            // Fails without touching the table when the object is null or holds no matching
            // component.
            Component component = FindGumballValuableComponent(spawnedObject);

            if (component == null)
            {
                report = "Could not find GumballValuable component.";
                return false;
            }

            int instanceId = component.GetInstanceID();

            lock (LockObject)
            {
                // The indexer replaces any earlier record for the same component, which restarts
                // the timer and clears the logged-once flag. Player index is clamped to at least 0
                // and duration to at least 0.1 s; for example, duration 0 at Time.time 12.0
                // expires at 12.1.
                ActiveOverrides[instanceId] = new GumballOverrideRecord
                {
                    ComponentInstanceId = instanceId,
                    TargetPlayerIndex = Math.Max(0, targetPlayerIndex),
                    ExpireAtTime = Time.time + Math.Max(0.1f, duration),
                    User = user ?? "",
                    TriggerId = triggerId ?? "",
                    AllowNativeVisibilityChanges = allowNativeVisibilityChanges
                };
            }

            // Applies the same clamps as the stored record, so the report shows the values
            // actually kept.
            report =
                "Registered RTI gumball override.\n" +
                "    Component: " + component.GetType().Name + "\n" +
                "    Instance ID: " + instanceId + "\n" +
                "    Target player index: " + Math.Max(0, targetPlayerIndex) + "\n" +
                "    Duration: " + Math.Max(0.1f, duration) + "\n" +
                "    Allow native visibility changes: " + allowNativeVisibilityChanges;

            return true;
        }

        public static void Unregister(GameObject spawnedObject)
        {
            // Returns quietly when no component is found; removing a key that is absent is
            // harmless.
            Component component = FindGumballValuableComponent(spawnedObject);

            if (component == null)
            {
                return;
            }

            int instanceId = component.GetInstanceID();

            lock (LockObject)
            {
                ActiveOverrides.Remove(instanceId);
            }

            // spawnedObject cannot be null here, because a null object yields no component and
            // returns above.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI gumball override unregistered:\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Instance ID: " + instanceId
                );
            }
        }

        public static bool IsControlled(object instance)
        {
            return TryGetRecord(instance, out _);
        }

        /// <summary>
        /// Blocks only when args[0] is a boxed bool false; a true, missing or non-bool first
        /// argument lets the call run. The optional second argument only feeds the reason text.
        /// </summary>
        public static bool ShouldBlockPlayerStateChanged(object instance, object[] args, out string reason)
        {
            reason = "";

            if (!TryGetRecord(instance, out GumballOverrideRecord record))
            {
                return false;
            }

            if (record.AllowNativeVisibilityChanges)
            {
                return false;
            }

            if (args == null || args.Length < 1)
            {
                return false;
            }

            if (!(args[0] is bool isActive))
            {
                return false;
            }

            if (isActive)
            {
                return false;
            }

            int requestedPlayerIndex = -1;

            // Convert.ToInt32 throws on text such as "x", which leaves -1 as the reported index;
            // for example, args {false, "x"} reports -1 and is still blocked.
            if (args.Length >= 2 && args[1] != null)
            {
                try
                {
                    requestedPlayerIndex = Convert.ToInt32(args[1]);
                }
                catch
                {
                    requestedPlayerIndex = -1;
                }
            }

            reason =
                "Blocked GumballValuable deactivation while RTI override is active.\n" +
                "    Target player index: " + record.TargetPlayerIndex + "\n" +
                "    Requested player index: " + requestedPlayerIndex + "\n" +
                "    User: " + record.User + "\n" +
                "    Trigger ID: " + record.TriggerId;

            LogBlockedDeactivateOnce(record, reason);

            return true;
        }

        /// <summary>
        /// Applies no argument test: any method routed here is blocked while a live record exists
        /// that does not allow native visibility changes.
        /// </summary>
        public static bool ShouldBlockOffMethod(object instance, string methodName, out string reason)
        {
            reason = "";

            if (!TryGetRecord(instance, out GumballOverrideRecord record))
            {
                return false;
            }

            if (record.AllowNativeVisibilityChanges)
            {
                return false;
            }

            reason =
                "Blocked GumballValuable off method while RTI override is active.\n" +
                "    Method: " + methodName + "\n" +
                "    User: " + record.User + "\n" +
                "    Trigger ID: " + record.TriggerId;

            LogBlockedDeactivateOnce(record, reason);

            return true;
        }

        /// <summary>
        /// Uses the same bool-false test as ShouldBlockPlayerStateChanged, but the reason carries
        /// the method name instead of player indices.
        /// </summary>
        public static bool ShouldBlockBoolFalseMethod(object instance, string methodName, object[] args, out string reason)
        {
            reason = "";

            if (!TryGetRecord(instance, out GumballOverrideRecord record))
            {
                return false;
            }

            if (record.AllowNativeVisibilityChanges)
            {
                return false;
            }

            if (args == null || args.Length < 1)
            {
                return false;
            }

            if (!(args[0] is bool isActive))
            {
                return false;
            }

            if (isActive)
            {
                return false;
            }

            reason =
                "Blocked GumballValuable bool(false) method while RTI override is active.\n" +
                "    Method: " + methodName + "\n" +
                "    User: " + record.User + "\n" +
                "    Trigger ID: " + record.TriggerId;

            LogBlockedDeactivateOnce(record, reason);

            return true;
        }

        /// <summary>
        /// Instances that are not UnityEngine.Object never match. The comparison is strict, so at
        /// exactly ExpireAtTime the record still counts as active. Expired records are removed only
        /// here, when they are next queried.
        /// </summary>
        private static bool TryGetRecord(object instance, out GumballOverrideRecord record)
        {
            record = null;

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
                if (!ActiveOverrides.TryGetValue(instanceId, out record))
                {
                    return false;
                }

                if (Time.time > record.ExpireAtTime)
                {
                    ActiveOverrides.Remove(instanceId);
                    record = null;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The flag is set only while extended logging is on, so turning logging on later still
        /// produces one message for an already blocked record.
        /// </summary>
        private static void LogBlockedDeactivateOnce(GumballOverrideRecord record, string reason)
        {
            if (record == null)
            {
                return;
            }

            if (!Plugin.ExtendedLogging.Value)
            {
                return;
            }

            lock (LockObject)
            {
                if (record.LoggedBlockedDeactivate)
                {
                    return;
                }

                record.LoggedBlockedDeactivate = true;
            }

            // Writes the log after releasing the lock, keeping the critical section to the flag
            // check.
            Plugin.Log.LogInfo(reason);
        }

        /// <summary>
        /// Searches inactive children too and walks each component's base-type chain. It compares
        /// Name and FullName case-insensitively, so subclasses match. The first match in
        /// GetComponentsInChildren order wins, and null entries are skipped.
        /// </summary>
        private static Component FindGumballValuableComponent(GameObject spawnedObject)
        {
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
    }
}
