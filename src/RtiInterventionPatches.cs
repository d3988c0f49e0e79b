/*
 * Keeps valuables indestructible on the master client or in singleplayer while RTI effects touch
 * them, through per-source leases on each PhysGrabObject. TryRefreshProtection creates or renews a
 * lease and writes the native timer and the detector's isIndestructible flag by reflection. A
 * prefix on PhysGrabObject.Update reapplies the latest lease expiry before each native update. A
 * hidden persistent MonoBehaviour prunes expired leases every half second of unscaled time, and
 * ReleaseSource stretches recently refreshed leases into a grace period when an effect ends. The
 * remaining prefixes pass Zero-G orb updates, vortex FixedUpdate and HurtCollider hits to the
 * effect controllers' protection methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    internal static class RtiValuableProtectionLeaseRegistry
    {
        /// <summary>
        /// The reflection handles are resolved once. If any is null, TryRefreshProtection throws
        /// and reports the failure instead of protecting anything.
        /// </summary>
        private static readonly FieldInfo TimerField = AccessTools.Field(typeof(PhysGrabObject), "timerAlterIndestructible");
        private static readonly FieldInfo DetectorField = AccessTools.Field(typeof(PhysGrabObject), "impactDetector");
        private static readonly FieldInfo IndestructibleField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isIndestructible");
        private static readonly Dictionary<int, Record> Records = new Dictionary<int, Record>();
        /// <summary>
        /// Scratch lists reused by Cleanup so it does not allocate on each pass.
        /// </summary>
        private static readonly List<int> DeadKeys = new List<int>();
        private static readonly List<string> ExpiredSources = new List<string>();
        private static GameObject runtime;
        /// <summary>
        /// Latch that limits error logging to the first failure until ReleaseAll resets it.
        /// </summary>
        private static bool loggedFailure;

        /// <summary>
        /// Refreshed is the Time.time of the last touch by the source; Expires is when that
        /// source's protection ends.
        /// </summary>
        private sealed class Lease { public float Refreshed; public float Expires; }
        private sealed class Record
        {
            public PhysGrabObject Object = null;
            public Component Detector = null;
            /// <summary>
            /// Ordinal keys give each source its own lease on the same object, so overlapping
            /// effects do not cut each other short.
            /// </summary>
            public readonly Dictionary<string, Lease> Sources = new Dictionary<string, Lease>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns false with an empty report for a null object, an empty key or a non-host client;
        /// the report is only filled when an exception is caught.
        /// </summary>
        public static bool TryRefreshProtection(
            PhysGrabObject physGrabObject,
            string sourceKey,
            float gracePeriodSeconds,
            string sourceLabel,
            string user,
            string triggerId,
            out string report)
        {
            report = "";
            if (physGrabObject == null || string.IsNullOrEmpty(sourceKey) || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            try
            {
                if (TimerField == null || DetectorField == null || IndestructibleField == null)
                    throw new MissingFieldException("Native valuable indestructibility members were not found.");
                int key = physGrabObject.GetInstanceID();
                Record record;
                // The record is rebuilt when it is absent, when the stored object is not this
                // instance, or when its detector reference has become null.
                if (!Records.TryGetValue(key, out record) || record.Object != physGrabObject || record.Detector == null)
                {
                    object detector = DetectorField.GetValue(physGrabObject);
                    Component component = detector as Component;
                    if (component == null) throw new InvalidOperationException("The valuable impact detector is not ready.");
                    record = new Record { Object = physGrabObject, Detector = component };
                    Records[key] = record;
                }
                Lease lease;
                if (!record.Sources.TryGetValue(sourceKey, out lease))
                {
                    lease = new Lease();
                    record.Sources[sourceKey] = lease;
                }
                lease.Refreshed = Time.time;
                // Example: at Time.time 50, a grace of 0.1 is raised to 0.25 and expires at 50.25,
                // while a grace of 3 expires at 53.
                lease.Expires = Time.time + Mathf.Max(0.25f, gracePeriodSeconds);
                Apply(record, lease.Expires);
                // Created the first time any refresh succeeds. HideAndDontSave and
                // DontDestroyOnLoad keep it out of the hierarchy and alive across scene loads so
                // cleanup keeps running.
                if (runtime == null)
                {
                    runtime = new GameObject("RTI Valuable Protection Lease Runtime");
                    runtime.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(runtime);
                    runtime.AddComponent<LeaseRuntime>();
                }
                return true;
            }
            catch (Exception ex)
            {
                report = ex.Message;
                ReportFailure(report);
                return false;
            }
        }

        private static void ReportFailure(string report)
        {
            if (loggedFailure) return;
            loggedFailure = true;
            Plugin.Log.LogError("RTI native valuable protection failed: " + report);
        }

        /// <summary>
        /// Only extends protection: the remaining lease time is compared with the native timer and
        /// the larger value wins.
        /// </summary>
        private static void Apply(Record record, float expires)
        {
            if (TimerField == null || IndestructibleField == null) return;
            float duration = Mathf.Max(0f, expires - Time.time);
            if (duration <= 0f || record.Object == null || record.Detector == null) return;
            object currentRaw = TimerField.GetValue(record.Object);
            // A non-float timer throws; every caller catches this and reports it.
            float current = currentRaw is float ? (float)currentRaw : throw new InvalidOperationException("Native indestructibility timer was not a float.");
            // Example: with native timer 1.0, remaining 0.5 and deltaTime 0.02 the timer stays
            // 1.0; with native timer 0.2 it becomes 0.52. The extra frame covers the time until
            // the next refresh.
            record.Object.OverrideIndestructible(Mathf.Max(current, duration + Time.deltaTime));
            IndestructibleField.SetValue(record.Detector, true);
        }

        /// <summary>
        /// Uses the latest expiry across all of the object's sources. Once every lease has expired
        /// the duration is zero or less and Apply does nothing.
        /// </summary>
        public static void BeforeNativeUpdate(PhysGrabObject physGrabObject)
        {
            if (Records.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            Record record;
            if (!Records.TryGetValue(physGrabObject.GetInstanceID(), out record) || record.Object != physGrabObject) return;
            float expires = 0f;
            foreach (Lease lease in record.Sources.Values) expires = Mathf.Max(expires, lease.Expires);
            try { Apply(record, expires); }
            catch (Exception ex) { ReportFailure(ex.Message); }
        }

        /// <summary>
        /// Extends only leases refreshed within the active window, so sources that stopped touching
        /// an object long ago are not revived. Example: at now 10, a lease refreshed at 9.8 with
        /// window 0.5 qualifies, and grace 3 pushes its expiry to at least 13.
        /// </summary>
        public static void ReleaseSource(string sourceKey, float gracePeriodSeconds, float activeRefreshWindowSeconds)
        {
            float now = Time.time;
            foreach (Record record in Records.Values)
            {
                Lease lease;
                if (record.Sources.TryGetValue(sourceKey, out lease) && now - lease.Refreshed <= Mathf.Max(0.25f, activeRefreshWindowSeconds))
                {
                    lease.Expires = Mathf.Max(lease.Expires, now + Mathf.Max(0.25f, gracePeriodSeconds));
                    try { Apply(record, lease.Expires); }
                    catch (Exception ex) { ReportFailure(ex.Message); }
                }
            }
        }

        /// <summary>
        /// Counts objects that are still alive and hold an unexpired lease for this source.
        /// </summary>
        public static int GetProtectedValuableCountForSource(string sourceKey)
        {
            int count = 0;
            foreach (Record record in Records.Values)
            {
                Lease lease;
                if (record.Object != null && record.Sources.TryGetValue(sourceKey, out lease) && lease.Expires > Time.time) count++;
            }
            return count;
        }

        /// <summary>
        /// Forgets every lease and destroys the runtime, but leaves native timer and flag values
        /// already written untouched; it also re-enables failure logging.
        /// </summary>
        public static void ReleaseAll(string reason)
        {
            Records.Clear(); loggedFailure = false;
            if (runtime != null) Object.Destroy(runtime); runtime = null;
        }

        /// <summary>
        /// Drops expired leases first, then removes records whose object or detector is destroyed
        /// or that have no leases left.
        /// </summary>
        private static void Cleanup()
        {
            DeadKeys.Clear();
            foreach (KeyValuePair<int, Record> pair in Records)
            {
                Record record = pair.Value; ExpiredSources.Clear();
                foreach (KeyValuePair<string, Lease> source in record.Sources)
                    if (source.Value.Expires <= Time.time) ExpiredSources.Add(source.Key);
                foreach (string key in ExpiredSources) record.Sources.Remove(key);
                if (record.Object == null || record.Detector == null || record.Sources.Count == 0) DeadKeys.Add(pair.Key);
            }
            foreach (int key in DeadKeys) Records.Remove(key);
        }

        private sealed class LeaseRuntime : MonoBehaviour
        {
            private float nextCleanup;
            private void Update()
            {
                // Uses unscaled time so cleanup keeps running while timeScale is zero.
                if (Time.unscaledTime < nextCleanup) return;
                nextCleanup = Time.unscaledTime + 0.5f;
                Cleanup();
            }
        }
    }

    /// <summary>
    /// Runs before every native Update so the timer is topped up before the native code reads it.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    internal static class RtiNativeValuableProtectionUpdatePatch
    {
        private static void Prefix(PhysGrabObject __instance) { RtiValuableProtectionLeaseRegistry.BeforeNativeUpdate(__instance); }
    }

    [HarmonyPatch(typeof(ItemOrbZeroGravity), "Update")]
    internal static class RtiZeroGravityNativeProtectionPatch
    {
        /// <summary>
        /// Host-only; only orbs carrying the RTI sync component are handled.
        /// </summary>
        private static void Prefix(ItemOrbZeroGravity __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            ZeroGravityOrbRadiusSyncController sync = __instance.GetComponent<ZeroGravityOrbRadiusSyncController>();
            if (sync != null) sync.ProtectNativeTargets();
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
    internal static class RtiVortexFirstHitProtectionPatch
    {
        /// <summary>
        /// Protects the object before the hurt collider damages it, so the first vortex hit is
        /// covered; only colliders under an RtiVortexController count.
        /// </summary>
        private static void Prefix(HurtCollider __instance, PhysGrabObject physGrabObject)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            RtiVortexController controller = __instance.GetComponentInParent<RtiVortexController>();
            if (controller != null) controller.ProtectValuableTarget(physGrabObject);
        }
    }

    [HarmonyPatch(typeof(SlowWalkerAttack), "FixedUpdate")]
    internal static class RtiVortexNativeProtectionPatch
    {
        /// <summary>
        /// Host-only; runs before the native FixedUpdate, and only for SlowWalkerAttack objects
        /// that carry an RtiVortexController.
        /// </summary>
        private static void Prefix(SlowWalkerAttack __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            RtiVortexController controller = __instance.GetComponent<RtiVortexController>();
            if (controller != null) controller.ProtectNativeTargets();
        }
    }
}
