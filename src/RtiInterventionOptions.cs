/*
 * Holds the config-backed settings for the Vortex and Zero-G events, and a per-instance registry
 * that decides when a Harmony prefix skips the native SlowWalkerAttack.SuckInListPlayerUpdate.
 * Register is called with a vortex's SlowWalkerAttack. It stores a record keyed by Unity instance
 * ID, with a time after which suppression starts and a time at which the record expires. On each
 * native call the prefix asks ShouldSuppressNativePlayerAffect. Once the intro window has passed,
 * that method empties the native player lists by reflection and returns true, so the original
 * method is skipped. Records are pruned lazily on register and query, and Unregister drops one at
 * once; all dictionary access happens under one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Each getter uses a built-in constant while BindConfigs has not run (the entry is null), and
    /// clamps negative configured values to zero.
    /// </summary>
    public static class RtiVortexEventOptions
    {
        private static ConfigEntry<float> spawnDistanceConfig;
        private static ConfigEntry<float> spawnHeightConfig;
        private static ConfigEntry<float> pullStrengthConfig;
        private static ConfigEntry<float> surgeForceConfig;
        private static ConfigEntry<bool> protectValuablesConfig;
        private static ConfigEntry<float> valuableProtectionTimerConfig;

        /// <summary>
        /// Example: a configured -2 reads as 0, and an unbound entry reads as 3.
        /// </summary>
        public static float SpawnDistance => Math.Max(0f, spawnDistanceConfig?.Value ?? 3f);
        public static float SpawnHeight => Math.Max(0f, spawnHeightConfig?.Value ?? 1f);
        public static float PullStrength => Math.Max(0f, pullStrengthConfig?.Value ?? 8.5f);
        public static float SurgeForce => Math.Max(0f, surgeForceConfig?.Value ?? 10f);
        public static bool ProtectValuables => protectValuablesConfig?.Value ?? true;
        /// <summary>
        /// The 0.05-second floor keeps the grace period positive; an unbound entry reads as 0.35.
        /// </summary>
        public static float ValuableProtectionTimer => Math.Max(0.05f, valuableProtectionTimerConfig?.Value ?? 0.35f);

        /// <summary>
        /// Must run before the properties reflect user settings, and each call replaces the stored
        /// entries.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            string section = "Event - Vortex";
            spawnDistanceConfig = ConfigFileOrderManager.Bind(config, section, "Spawn Distance", 5f,
                "Distance in front of the target player where the Vortex appears.");
            spawnHeightConfig = ConfigFileOrderManager.Bind(config, section, "Spawn Height", 1.5f,
                "Height above the target player's position where the Vortex appears.");
            pullStrengthConfig = ConfigFileOrderManager.Bind(config, section, "Pull Strength", 8.5f,
                "RTI pull force applied to physics objects inside the Vortex radius.");
            surgeForceConfig = ConfigFileOrderManager.Bind(config, section, "Surge Force", 10f,
                "Native surge impulse strength used by the SlowWalkerAttack vortex component.");
            protectValuablesConfig = ConfigFileOrderManager.Bind(config, section, "Protect Valuables", true,
                "If enabled, valuables inside the Vortex receive native indestructibility while affected and during the protection grace period.");
            valuableProtectionTimerConfig = ConfigFileOrderManager.Bind(config, section, "Valuable Protection Timer", 3f,
                "Seconds of native protection after the last Vortex influence. The effective minimum is 0.25 seconds to cover native update timing.");
        }
    }

    /// <summary>
    /// Uses the same pattern as the Vortex options: null entries fall back to constants and the
    /// timer is floored at 0.05 seconds.
    /// </summary>
    public static class RtiZeroGravityEventOptions
    {
        private static ConfigEntry<bool> protectValuablesConfig;
        private static ConfigEntry<float> valuableProtectionTimerConfig;

        public static bool ProtectValuables => protectValuablesConfig?.Value ?? true;
        /// <summary>
        /// An unbound entry reads as 3 seconds.
        /// </summary>
        public static float ValuableProtectionTimer => Math.Max(0.05f, valuableProtectionTimerConfig?.Value ?? 3f);

        public static void BindConfigs(ConfigFile config)
        {
            protectValuablesConfig = ConfigFileOrderManager.Bind(config, "Event - Zero-G", "Protect Valuables", true,
                "If enabled, valuables inside active Zero-G orbs receive native indestructibility while affected and during the protection grace period.");
            valuableProtectionTimerConfig = ConfigFileOrderManager.Bind(config, "Event - Zero-G", "Valuable Protection Timer", 3f,
                "Seconds of native protection after the last Zero-G influence, plus the native 0.1-second gravity tail. The effective minimum is 0.25 seconds.");
        }
    }

    /// <summary>
    /// Registry for suppressing the native SlowWalkerAttack player-affect path of RTI Vortex instances.
    /// </summary>
    internal static class RtiVortexNativePlayerAffectRegistry
    {
        /// <summary>
        /// Holds one record per registered SlowWalkerAttack instance; all access goes through
        /// ActiveRecords while LockObject is held.
        /// </summary>
        private sealed class VortexNativePlayerAffectRecord
        {
            public int InstanceId { get; set; }
            /// <summary>
            /// Time.time at which suppression begins; before it the native player update still
            /// runs.
            /// </summary>
            public float SuppressAfterTime { get; set; }
            /// <summary>
            /// The record is pruned once Time.time reaches or passes this value.
            /// </summary>
            public float ExpireAtTime { get; set; }
            public string User { get; set; } = "";
            public string TriggerId { get; set; } = "";
            /// <summary>
            /// Makes sure only the first suppression for a record is logged; re-registering creates
            /// a new record and resets it.
            /// </summary>
            public bool LoggedSuppression { get; set; }
        }

        /// <summary>
        /// Guards ActiveRecords only; the reflective list clearing happens after the lock is
        /// released.
        /// </summary>
        private static readonly object LockObject = new object();
        private static readonly Dictionary<int, VortexNativePlayerAffectRecord> ActiveRecords =
            new Dictionary<int, VortexNativePlayerAffectRecord>();

        /// <summary>
        /// Returns false with a report when the argument is not a Unity Object. Registering the
        /// same instance again overwrites its record and restarts both windows.
        /// </summary>
        public static bool Register(
            object slowWalkerAttack,
            float introSeconds,
            float duration,
            string user,
            string triggerId,
            out string report)
        {
            report = "";

            Object unityObject = slowWalkerAttack as Object;
            // This is a plain reference test, not Unity's overloaded null comparison, so only a
            // true null or a non-Object argument is rejected here.
            if (ReferenceEquals(unityObject, null))
            {
                report = "SlowWalkerAttack instance was null or was not a Unity object.";
                return false;
            }

            int instanceId = unityObject.GetInstanceID();
            float now = Time.time;
            // Example: introSeconds 8 becomes 5 and -1 becomes 0; a duration of 0 becomes 0.1.
            float intro = Mathf.Clamp(introSeconds, 0f, 5f);
            float active = Mathf.Max(0.1f, duration);

            lock (LockObject)
            {
                // Pruning before the insert keeps records of old instances from piling up.
                PruneExpiredLocked(now);

                // Example: with now 100, intro 2 and duration 20, suppression starts at 102 and
                // the record expires at 121, one second past the active duration.
                ActiveRecords[instanceId] = new VortexNativePlayerAffectRecord
                {
                    InstanceId = instanceId,
                    SuppressAfterTime = now + intro,
                    ExpireAtTime = now + active + 1.0f,
                    User = user ?? "",
                    TriggerId = triggerId ?? ""
                };
            }

            report =
                "Registered RTI Vortex native player-affect suppression. " +
                "Instance ID: " + instanceId +
                "; intro seconds: " + intro.ToString("0.###") +
                "; duration: " + active.ToString("0.###") + ".";

            return true;
        }

        /// <summary>
        /// Removes the record at once instead of waiting for expiry; a null or non-Object argument
        /// is ignored.
        /// </summary>
        public static void Unregister(object slowWalkerAttack)
        {
            Object unityObject = slowWalkerAttack as Object;
            if (ReferenceEquals(unityObject, null))
            {
                return;
            }

            int instanceId = unityObject.GetInstanceID();

            lock (LockObject)
            {
                ActiveRecords.Remove(instanceId);
            }
        }

        /// <summary>
        /// Runs on every native call through the prefix. Returns true only for a registered,
        /// unexpired record past its intro time, and clears the native lists every time it does so.
        /// </summary>
        public static bool ShouldSuppressNativePlayerAffect(object slowWalkerAttack, out string report)
        {
            report = "";

            Object unityObject = slowWalkerAttack as Object;
            if (ReferenceEquals(unityObject, null))
            {
                return false;
            }

            int instanceId = unityObject.GetInstanceID();
            float now = Time.time;

            VortexNativePlayerAffectRecord record;
            bool firstSuppressionLog = false;

            lock (LockObject)
            {
                PruneExpiredLocked(now);

                if (!ActiveRecords.TryGetValue(instanceId, out record))
                {
                    return false;
                }

                // During the intro window the native method runs unchanged.
                if (now < record.SuppressAfterTime)
                {
                    return false;
                }

                // The flag is flipped under the lock so only one caller gets the first-log duty.
                if (!record.LoggedSuppression)
                {
                    record.LoggedSuppression = true;
                    firstSuppressionLog = true;
                }
            }

            // Emptying the lists as well as skipping the update means entries added before
            // suppression began do not stay in them.
            ClearNativePlayerLists(slowWalkerAttack);

            report =
                "Suppressed SlowWalkerAttack.SuckInListPlayerUpdate for RTI Vortex. " +
                "Instance ID: " + instanceId +
                "; User: " + (record == null ? "" : record.User) +
                "; Trigger ID: " + (record == null ? "" : record.TriggerId) + ".";

            // Logs only on the first suppression per record, and only when extended logging is
            // configured and on.
            if (firstSuppressionLog && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(report);
            }

            return true;
        }

        /// <summary>
        /// A member that is missing or not an IList is skipped silently.
        /// </summary>
        public static void ClearNativePlayerLists(object slowWalkerAttack)
        {
            if (slowWalkerAttack == null)
            {
                return;
            }

            // Native SlowWalkerAttack player lists, cleared in place.
            ClearRuntimeListMember(slowWalkerAttack, "playersBeingVacuumed");
            ClearRuntimeListMember(slowWalkerAttack, "playerTumbles");
        }

        /// <summary>
        /// Callers hold LockObject. Expired keys are collected first and removed afterwards,
        /// because removing from a Dictionary while enumerating it throws. The list is only
        /// allocated when something has expired.
        /// </summary>
        private static void PruneExpiredLocked(float now)
        {
            List<int> expired = null;

            foreach (KeyValuePair<int, VortexNativePlayerAffectRecord> pair in ActiveRecords)
            {
                VortexNativePlayerAffectRecord record = pair.Value;
                if (record == null || record.ExpireAtTime <= now)
                {
                    if (expired == null)
                    {
                        expired = new List<int>();
                    }

                    expired.Add(pair.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            foreach (int key in expired)
            {
                ActiveRecords.Remove(key);
            }
        }

        /// <summary>
        /// Returns true only when the member resolves to an IList and Clear succeeds; a fixed-size
        /// or read-only list throws, which turns into false.
        /// </summary>
        private static bool ClearRuntimeListMember(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            object memberValue = GetRuntimeMemberObject(target, memberName);
            System.Collections.IList list = memberValue as System.Collections.IList;
            if (list != null)
            {
                try
                {
                    list.Clear();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, trying a field and then a
        /// property at each level. GetField does not return private members declared on base types,
        /// so each level is searched. A failing read is swallowed and the search goes on upward;
        /// null means nothing readable was found.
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
                    System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                if (field != null)
                {
                    try
                    {
                        // A static field is read with a null target.
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                if (property != null && property.CanRead)
                {
                    try
                    {
                        System.Reflection.MethodInfo getter = property.GetGetMethod(true);
                        // GetGetMethod(true) also finds a non-public getter, which decides whether
                        // the property is static.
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
    }

    /// <summary>
    /// Narrow native hook for RTI Vortex only: skips SlowWalkerAttack.SuckInListPlayerUpdate
    /// for registered Vortex instances.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class RtiSlowWalkerAttackSuckInListPlayerUpdatePatch
    {
        /// <summary>
        /// Harmony resolves the target by name when patching; nothing is yielded if the type or
        /// method cannot be found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            Type type = HarmonyLib.AccessTools.TypeByName("SlowWalkerAttack");
            if (type == null)
            {
                yield break;
            }

            System.Reflection.MethodInfo method = HarmonyLib.AccessTools.Method(
                type,
                "SuckInListPlayerUpdate");

            if (method != null)
            {
                yield return method;
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original method for this call. The report is not
        /// used here because the registry already logs it.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            string report;
            if (RtiVortexNativePlayerAffectRegistry.ShouldSuppressNativePlayerAffect(__instance, out report))
            {
                return false;
            }

            return true;
        }
    }
}
