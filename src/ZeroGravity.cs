/*
 * Drives a zero-gravity orb effect built on the game's ItemOrb: a fixed orb radius that holds
 * through the orb's own updates, protection for valuables the orb affects, and levitation of
 * players and physics objects in range. The radius registry keeps a time-limited radius per
 * ItemOrb instance id and per Photon view id. The Harmony patch calls TryApplyToItemOrb before
 * selected ItemOrb lifecycle and toggle methods, so the stored radius is written into orbRadius
 * first. ZeroGravityOrbRadiusSyncController reapplies the radius every frame, from the registry or
 * from its own value, and passes valuables in the orb's native target list to the valuable
 * protection lease registry. When it is destroyed it releases those leases and unregisters the
 * orb. ZeroGravityOrbLevitationController works while the orb is active and within its duration:
 * it tumbles players who enter the radius and pushes newly entered physics objects upward through
 * coroutines.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Two tables can share one RadiusRecord instance. One is keyed by Photon view id and needs
    /// only the id to register. The other is keyed by Unity instance id and is filled either
    /// directly or lazily on the first lookup. Every table access happens inside LockObject.
    /// </summary>
    internal static class RtiZeroGravityOrbAuthoritativeRadiusRegistry
    {
        private static readonly object LockObject = new object();
        private static readonly Dictionary<int, RadiusRecord> RecordsByNetworkViewId = new Dictionary<int, RadiusRecord>();
        private static readonly Dictionary<int, RadiusRecord> RecordsByItemOrbInstanceId = new Dictionary<int, RadiusRecord>();

        public static void RegisterNetworkRadius(int networkViewId, float authoritativeRadius, float duration, string user, string triggerId, string source)
        {
            // View ids at or below 0 and radii at or below 0.01 are ignored, so no record is
            // created for them.
            if (networkViewId <= 0 || authoritativeRadius <= 0.01f)
            {
                return;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            RadiusRecord record = CreateRecord(authoritativeRadius, duration, user, triggerId, source, nowTicks);

            lock (LockObject)
            {
                // Each registration also purges expired entries from both tables, so stale records
                // are cleared whenever a new effect registers.
                RemoveExpiredRecordsLocked(nowTicks);
                // A later registration for the same view id replaces the earlier record, including
                // its expiry.
                RecordsByNetworkViewId[networkViewId] = record;
            }
        }

        public static void RegisterObjectRadius(GameObject spawnedObject, ItemOrb itemOrb, float authoritativeRadius, float duration, string user, string triggerId, string source)
        {
            if (itemOrb == null || authoritativeRadius <= 0.01f)
            {
                return;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            RadiusRecord record = CreateRecord(authoritativeRadius, duration, user, triggerId, source, nowTicks);
            int itemOrbInstanceId = itemOrb.GetInstanceID();
            // Falls back to the orb's own GameObject when no spawned object is given. A result of
            // 0 means no PhotonView was found, and then only the instance-id entry is written.
            int networkViewId = TryGetPhotonViewId(spawnedObject != null ? spawnedObject : itemOrb.gameObject, itemOrb);

            lock (LockObject)
            {
                RemoveExpiredRecordsLocked(nowTicks);
                RecordsByItemOrbInstanceId[itemOrbInstanceId] = record;
                if (networkViewId > 0)
                {
                    RecordsByNetworkViewId[networkViewId] = record;
                }
            }

            // Written immediately, so the orb has the radius before the next patched method runs.
            itemOrb.orbRadius = record.Radius;
        }

        public static void UnregisterItemOrb(ItemOrb itemOrb)
        {
            if (itemOrb == null)
            {
                return;
            }

            int itemOrbInstanceId = itemOrb.GetInstanceID();
            // The view id is looked up again here. If no PhotonView is found now, the view-id
            // entry stays until it expires and is purged.
            int networkViewId = TryGetPhotonViewId(itemOrb.gameObject, itemOrb);

            lock (LockObject)
            {
                RecordsByItemOrbInstanceId.Remove(itemOrbInstanceId);
                if (networkViewId > 0)
                {
                    RecordsByNetworkViewId.Remove(networkViewId);
                }
            }
        }

        /// <summary>
        /// Lookup order is the instance-id record first, then the view-id record. An expired record
        /// met along the way is removed. A live view-id hit is copied into the instance table, so
        /// the next call skips the PhotonView search.
        /// </summary>
        public static bool TryApplyToItemOrb(ItemOrb itemOrb)
        {
            if (itemOrb == null)
            {
                return false;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            int itemOrbInstanceId = itemOrb.GetInstanceID();
            RadiusRecord record = null;

            lock (LockObject)
            {
                RadiusRecord instanceRecord;
                if (RecordsByItemOrbInstanceId.TryGetValue(itemOrbInstanceId, out instanceRecord))
                {
                    if (instanceRecord.ExpiresAtUtcTicks > nowTicks)
                    {
                        record = instanceRecord;
                    }
                    else
                    {
                        RecordsByItemOrbInstanceId.Remove(itemOrbInstanceId);
                    }
                }
            }

            // The PhotonView search runs between the two lock sections, so component lookups do
            // not hold the lock.
            if (record == null)
            {
                int networkViewId = TryGetPhotonViewId(itemOrb.gameObject, itemOrb);
                if (networkViewId > 0)
                {
                    lock (LockObject)
                    {
                        RadiusRecord networkRecord;
                        if (RecordsByNetworkViewId.TryGetValue(networkViewId, out networkRecord))
                        {
                            if (networkRecord.ExpiresAtUtcTicks > nowTicks)
                            {
                                record = networkRecord;
                                RecordsByItemOrbInstanceId[itemOrbInstanceId] = networkRecord;
                            }
                            else
                            {
                                RecordsByNetworkViewId.Remove(networkViewId);
                            }
                        }
                    }
                }
            }

            // Returns false when neither table has a live record and leaves orbRadius untouched.
            // ApplyRadius then falls back to its own radius.
            if (record == null)
            {
                return false;
            }

            itemOrb.orbRadius = record.Radius;
            return true;
        }

        private static RadiusRecord CreateRecord(float authoritativeRadius, float duration, string user, string triggerId, string source, long nowTicks)
        {
            // Durations under 3 seconds are raised to 3. For example, duration 1.5 gives a TTL of
            // 3 s (30,000,000 ticks), and duration 8 gives 80,000,000 ticks. The radius is floored
            // at 0.01 and null strings become empty.
            double safeDuration = Math.Max(3.0, duration);
            long ttlTicks = TimeSpan.FromSeconds(safeDuration).Ticks;
            return new RadiusRecord
            {
                Radius = Mathf.Max(0.01f, authoritativeRadius),
                ExpiresAtUtcTicks = nowTicks + ttlTicks,
                User = user ?? "",
                TriggerId = triggerId ?? "",
                Source = source ?? ""
            };
        }

        private static int TryGetPhotonViewId(GameObject root, ItemOrb itemOrb)
        {
            try
            {
                PhotonView photonView = null;

                // Search order is the orb's own object, then its parents, then the supplied root,
                // its parents, and finally root's children including inactive ones. The first
                // PhotonView found wins.
                if (itemOrb != null)
                {
                    photonView = itemOrb.GetComponent<PhotonView>();
                    if (photonView == null)
                    {
                        photonView = itemOrb.GetComponentInParent<PhotonView>();
                    }
                }

                if (photonView == null && root != null)
                {
                    photonView = root.GetComponent<PhotonView>();
                    if (photonView == null)
                    {
                        photonView = root.GetComponentInParent<PhotonView>();
                    }

                    if (photonView == null)
                    {
                        photonView = root.GetComponentInChildren<PhotonView>(true);
                    }
                }

                return photonView == null ? 0 : photonView.ViewID;
            }
            catch
            {
                // Any exception from the component searches is reported as view id 0, the same as
                // no PhotonView.
                return 0;
            }
        }

        /// <summary>
        /// The caller must hold LockObject. Keys are collected first and removed afterward because
        /// a Dictionary cannot be changed while it is enumerated. Null records count as expired.
        /// </summary>
        private static void RemoveExpiredRecordsLocked(long nowTicks)
        {
            List<int> expiredNetworkRecords = new List<int>();
            foreach (KeyValuePair<int, RadiusRecord> pair in RecordsByNetworkViewId)
            {
                if (pair.Value == null || pair.Value.ExpiresAtUtcTicks <= nowTicks)
                {
                    expiredNetworkRecords.Add(pair.Key);
                }
            }

            foreach (int key in expiredNetworkRecords)
            {
                RecordsByNetworkViewId.Remove(key);
            }

            List<int> expiredInstanceRecords = new List<int>();
            foreach (KeyValuePair<int, RadiusRecord> pair in RecordsByItemOrbInstanceId)
            {
                if (pair.Value == null || pair.Value.ExpiresAtUtcTicks <= nowTicks)
                {
                    expiredInstanceRecords.Add(pair.Key);
                }
            }

            foreach (int key in expiredInstanceRecords)
            {
                RecordsByItemOrbInstanceId.Remove(key);
            }
        }

        /// <summary>
        /// The registry reads only Radius and ExpiresAtUtcTicks; User, TriggerId and Source are
        /// stored alongside them.
        /// </summary>
        private sealed class RadiusRecord
        {
            public float Radius { get; set; }
            public long ExpiresAtUtcTicks { get; set; }
            public string User { get; set; } = "";
            public string TriggerId { get; set; } = "";
            public string Source { get; set; } = "";
        }
    }

    /// <summary>
    /// Harmony patches every ItemOrb instance method whose name matches a listed name, ignoring
    /// case, with a prefix that reapplies the registered radius.
    /// </summary>
    [HarmonyPatch]
    internal static class RtiZeroGravityItemOrbAuthoritativeRadiusPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<MethodBase> methods = new HashSet<MethodBase>();
            // Names that ItemOrb does not have match nothing, so listing several spellings of the
            // toggle methods is harmless.
            string[] methodNames =
            {
                "Awake",
                "OnEnable",
                "Start",
                "Update",
                "FixedUpdate",
                "LateUpdate",
                "ItemToggle",
                "ToggleItem",
                "ItemToggleRPC",
                "ToggleItemRPC"
            };

            // Without DeclaredOnly this also returns inherited methods, and every overload that
            // shares a listed name is patched.
            MethodInfo[] itemOrbMethods = typeof(ItemOrb).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in itemOrbMethods)
            {
                if (method == null || method.IsStatic)
                {
                    continue;
                }

                for (int nameIndex = 0; nameIndex < methodNames.Length; nameIndex++)
                {
                    string methodName = methodNames[nameIndex];
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The HashSet stops the same MethodBase from being yielded twice, and break
                    // ends the name scan once one name has matched.
                    if (methods.Add(method))
                    {
                        yield return method;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Runs before the original method, so orbRadius already holds the registered radius when
        /// the orb's own code runs. With no live record the orb is left as it is.
        /// </summary>
        private static void Prefix(ItemOrb __instance)
        {
            RtiZeroGravityOrbAuthoritativeRadiusRegistry.TryApplyToItemOrb(__instance);
        }
    }

    /// <summary>
    /// Per-orb component that keeps orbRadius at the effect's radius until expireAtTime and then
    /// removes itself.
    /// </summary>
    public class ZeroGravityOrbRadiusSyncController : MonoBehaviour
    {
        private const float ValuableProtectionReleaseActiveWindowSeconds = 0.25f;
        /// <summary>
        /// Reflected handle to ItemOrb's objectAffected field, read as the list of PhysGrabObjects
        /// the orb affects. It is null if the field is not found, and then ProtectNativeTargets
        /// returns early.
        /// </summary>
        private static readonly FieldInfo NativeTargetsField = AccessTools.Field(typeof(ItemOrb), "objectAffected");

        private ItemOrb itemOrb = null;
        private float radius = 10f;
        private float expireAtTime = 0f;
        private string user = "";
        private string triggerId = "";
        private string source = "";
        private bool protectValuables = true;
        /// <summary>
        /// Default grace period; Initialize replaces it with
        /// RtiZeroGravityEventOptions.ValuableProtectionTimer.
        /// </summary>
        private float valuableProtectionTimer = 3f;
        private bool loggedStart = false;
        private bool loggedValuableProtectionStart = false;
        /// <summary>
        /// Frame of the last radius pass, so unforced calls from Update, FixedUpdate and LateUpdate
        /// apply at most once per frame.
        /// </summary>
        private int lastRadiusApplyFrame = -1;

        public void Initialize(float authoritativeRadius, float duration, bool shouldProtectValuables, string viewerName, string triggerIdentifier, string activationSource)
        {
            radius = Mathf.Max(0.01f, authoritativeRadius);
            // Based on Time.time, with a duration of at least one second. For example, duration
            // 0.4 at Time.time 100 expires at 101.
            expireAtTime = Time.time + Math.Max(1f, duration);
            protectValuables = shouldProtectValuables;
            valuableProtectionTimer = RtiZeroGravityEventOptions.ValuableProtectionTimer;
            user = viewerName ?? "";
            triggerId = triggerIdentifier ?? "";
            source = activationSource ?? "";

            // Start repeats the same two steps. ResolveItemOrb returns early once an orb is
            // cached, and the forced apply writes the radius again.
            ResolveItemOrb();
            ApplyRadius(true);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value && !loggedStart)
            {
                loggedStart = true;
                Plugin.Log.LogInfo(
                    "Zero-G radius sync controller started." +
                    "\n  Object: " + gameObject.name +
                    "\n  Radius: " + radius +
                    "\n  Duration: " + Math.Max(1f, duration) +
                    "\n  Protect valuables: " + protectValuables +
                    "\n  Valuable protection timer: " + valuableProtectionTimer.ToString("0.###") +
                    "\n  Source: " + source +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId);
            }
        }

        private void Start()
        {
            ResolveItemOrb();
            ApplyRadius(true);
        }

        private void Update()
        {
            ApplyRadius(false);
        }

        private void FixedUpdate()
        {
            ApplyRadius(false);
        }

        private void LateUpdate()
        {
            ApplyRadius(false);

            // Removes only this component, which runs OnDestroy's cleanup; the GameObject and the
            // orb stay.
            if (Time.time > expireAtTime)
            {
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            // Releases leases held under this component's source key and passes the grace timer
            // and release window on to the lease registry.
            RtiValuableProtectionLeaseRegistry.ReleaseSource(
                GetValuableProtectionSourceKey(),
                valuableProtectionTimer,
                ValuableProtectionReleaseActiveWindowSeconds);

            if (itemOrb != null)
            {
                // Drops the orb's registry entries, so the prefix stops forcing this radius from
                // the instance-id table.
                RtiZeroGravityOrbAuthoritativeRadiusRegistry.UnregisterItemOrb(itemOrb);
            }
        }

        /// <summary>
        /// Acts only on the master client or in single player, with protection enabled, a resolved
        /// and active orb, a radius above 0.01, and the effect not yet expired.
        /// </summary>
        internal void ProtectNativeTargets()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!protectValuables)
            {
                return;
            }

            ResolveItemOrb();

            if (itemOrb == null || radius <= 0.01f || Time.time > expireAtTime)
            {
                return;
            }

            if (!itemOrb.itemActive)
            {
                return;
            }

            // Reads the orb's own target list by reflection. Any value other than a
            // List<PhysGrabObject> stops here.
            object rawTargets = NativeTargetsField?.GetValue(itemOrb);
            List<PhysGrabObject> targets = rawTargets as List<PhysGrabObject>;

            if (targets == null)
            {
                return;
            }

            bool protectedAny = false;

            foreach (PhysGrabObject physGrabObject in targets)
            {
                if (physGrabObject == null)
                {
                    continue;
                }

                if (!IsValuablePhysGrabObject(physGrabObject))
                {
                    continue;
                }

                // Each valuable gets a lease under this component's key for the grace timer plus
                // 0.1 s, for example 3.1 s with the default of 3. protectedAny records whether any
                // refresh succeeded and gates the one-time log.
                if (RtiValuableProtectionLeaseRegistry.TryRefreshProtection(
                    physGrabObject,
                    GetValuableProtectionSourceKey(),
                    valuableProtectionTimer + 0.1f,
                    "Zero-G",
                    user,
                    triggerId,
                    out string protectionFeedback))
                {
                    protectedAny = true;
                }
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value && !loggedValuableProtectionStart && protectedAny)
            {
                loggedValuableProtectionStart = true;
                Plugin.Log.LogInfo(
                    "Zero-G native valuable indestructibility protection active." +
                    "\n  Object: " + gameObject.name +
                    "\n  Radius: " + radius.ToString("0.###") +
                    "\n  Protected valuable states: " + RtiValuableProtectionLeaseRegistry.GetProtectedValuableCountForSource(GetValuableProtectionSourceKey()).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "\n  Protection grace period: " + valuableProtectionTimer.ToString("0.###") + " seconds" +
                    "\n  Source: " + source +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId);
            }
        }

        /// <summary>
        /// First looks for a ValuableObject on the object or its parents by type, then falls back
        /// to a name match on the object and its children. An exception in the second check counts
        /// as not valuable.
        /// </summary>
        private bool IsValuablePhysGrabObject(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return false;
            }

            try
            {
                ValuableObject valuableObject = physGrabObject.GetComponentInParent<ValuableObject>();
                if (valuableObject != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                Component component = FindComponentByTypeName(physGrabObject.gameObject, "ValuableObject");
                return component != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Includes the component's instance id, so two Zero-G controllers keep separate leases.
        /// </summary>
        private string GetValuableProtectionSourceKey()
        {
            return "Zero-G:" + GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Component FindComponentByTypeName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type componentType = component.GetType();

                // Walks each component's type and its base types, comparing short and full names
                // without case, so subclasses of a type with that name also match.
                while (componentType != null)
                {
                    if (string.Equals(componentType.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(componentType.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    componentType = componentType.BaseType;
                }
            }

            return null;
        }

        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            return RtiRuntimeMemberAccessorCache.GetValue(target, memberName);
        }

        private static bool TrySetRuntimeMemberValue(object target, string memberName, object value, out string report)
        {
            return RtiRuntimeMemberAccessorCache.TrySetValue(target, memberName, value, out report);
        }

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

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Search order is this object, its children including inactive ones, its parents, then
        /// everything under the hierarchy root. A destroyed orb compares equal to null in Unity, so
        /// the search runs again.
        /// </summary>
        private void ResolveItemOrb()
        {
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponent<ItemOrb>();
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponentInChildren<ItemOrb>(true);
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponentInParent<ItemOrb>();
            if (itemOrb != null)
            {
                return;
            }

            Transform root = transform.root;
            if (root != null)
            {
                itemOrb = root.GetComponentInChildren<ItemOrb>(true);
            }
        }

        /// <summary>
        /// Prefers the registry's radius. Only when no live record exists does it write its own
        /// radius, and then only if forced or off by more than 0.001. For example, orbRadius 9.9995
        /// with radius 10 is left alone.
        /// </summary>
        private void ApplyRadius(bool force)
        {
            int frame = Time.frameCount;
            if (!force && lastRadiusApplyFrame == frame)
            {
                return;
            }

            ResolveItemOrb();
            if (itemOrb == null)
            {
                return;
            }

            if (!RtiZeroGravityOrbAuthoritativeRadiusRegistry.TryApplyToItemOrb(itemOrb))
            {
                if (force || Math.Abs(itemOrb.orbRadius - radius) > 0.001f)
                {
                    itemOrb.orbRadius = radius;
                }
            }

            // Recorded even when nothing was written, so later unforced calls in the same frame
            // return early.
            lastRadiusApplyFrame = frame;
        }
    }

    /// <summary>
    /// Duration is read in Start, so later changes do not move endTime; each object coroutine reads
    /// Duration again when it begins.
    /// </summary>
    public class ZeroGravityOrbLevitationController : MonoBehaviour
    {
        public float Duration = 4f;
        public float Force = 10f;
        public bool TumblePlayer = true;
        public float TumbleTime = 2f;

        private readonly List<PlayerAvatar> activePlayerAvatars = new List<PlayerAvatar>();
        private readonly List<PhysGrabObject> activePhysGrabObjects = new List<PhysGrabObject>();
        private ItemOrb itemOrb = null;
        private float endTime = 0f;

        private void Start()
        {
            ResolveItemOrb();
            // At least 0.1 s. For example, Duration 4 at Time.time 50 gives endTime 54. After that
            // FixedUpdate does nothing, while coroutines already running finish on their own
            // timers.
            endTime = Time.time + Mathf.Max(0.1f, Duration);
        }

        private void ResolveItemOrb()
        {
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponent<ItemOrb>();
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponentInChildren<ItemOrb>(true);
            if (itemOrb != null)
            {
                return;
            }

            itemOrb = GetComponentInParent<ItemOrb>();
            if (itemOrb != null)
            {
                return;
            }

            Transform root = transform.root;
            if (root != null)
            {
                itemOrb = root.GetComponentInChildren<ItemOrb>(true);
            }
        }

        private void FixedUpdate()
        {
            ResolveItemOrb();

            if (itemOrb == null)
            {
                return;
            }

            if (!itemOrb.itemActive)
            {
                return;
            }

            if (Time.time > endTime)
            {
                return;
            }

            // orbRadius is read on every step, so range follows whatever radius the sync
            // controller or the prefix last wrote.
            UpdatePlayersInRange(transform.position, itemOrb.orbRadius);
            UpdatePhysObjectsInRange(transform.position, itemOrb.orbRadius);
        }

        private void UpdatePlayersInRange(Vector3 position, float radius)
        {
            List<PlayerAvatar> playersInRange = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(
                radius,
                position,
                false,
                default(LayerMask));

            if (playersInRange == null)
            {
                return;
            }

            // Players who left range or were destroyed are dropped first, so a player who leaves
            // and re-enters is tumbled again.
            for (int index = activePlayerAvatars.Count - 1; index >= 0; index--)
            {
                if (activePlayerAvatars[index] == null || !playersInRange.Contains(activePlayerAvatars[index]))
                {
                    activePlayerAvatars.RemoveAt(index);
                }
            }

            foreach (PlayerAvatar playerAvatar in playersInRange)
            {
                if (playerAvatar == null)
                {
                    continue;
                }

                if (activePlayerAvatars.Contains(playerAvatar))
                {
                    continue;
                }

                activePlayerAvatars.Add(playerAvatar);
                // Only players new to range are handled, so each entry gives one tumble attempt
                // instead of one per physics step.
                HandlePlayerInRange(playerAvatar);
            }
        }

        private void HandlePlayerInRange(PlayerAvatar playerAvatar)
        {
            if (!TumblePlayer)
            {
                return;
            }

            bool didImpulse = TryTumblePlayer(playerAvatar, TumbleTime);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Zero Gravity Orb player tumble attempted on: " + playerAvatar.name + ", success: " + didImpulse);
            }
        }

        private void UpdatePhysObjectsInRange(Vector3 position, float radius)
        {
            List<PhysGrabObject> physObjectsInRange = SemiFunc.PhysGrabObjectGetAllWithinRange(
                radius,
                position,
                false,
                default(LayerMask),
                null);

            if (physObjectsInRange == null)
            {
                return;
            }

            for (int index = activePhysGrabObjects.Count - 1; index >= 0; index--)
            {
                if (activePhysGrabObjects[index] == null || !physObjectsInRange.Contains(activePhysGrabObjects[index]))
                {
                    activePhysGrabObjects.RemoveAt(index);
                }
            }

            foreach (PhysGrabObject physGrabObject in physObjectsInRange)
            {
                if (physGrabObject == null)
                {
                    continue;
                }

                if (activePhysGrabObjects.Contains(physGrabObject))
                {
                    continue;
                }

                activePhysGrabObjects.Add(physGrabObject);
                // Each newly entered object gets its own coroutine, which runs for its full
                // duration even after the object leaves range.
                StartCoroutine(LevitatePhysObjectCoroutine(physGrabObject));
            }
        }

        private IEnumerator LevitatePhysObjectCoroutine(PhysGrabObject physGrabObject)
        {
            // Each object gets a full Duration counted from when it entered range, for example 4
            // s, independent of the controller's endTime.
            float objectEndTime = Time.time + Mathf.Max(0.1f, Duration);

            while (physGrabObject != null && Time.time < objectEndTime)
            {
                LevitatePhysObject(physGrabObject);
                // Waits for the next physics step, so force is added once per fixed step.
                yield return new WaitForFixedUpdate();
            }

            if (physGrabObject != null)
            {
                // Removing the object lets a later range check start a new levitation if it is
                // still in range before endTime.
                activePhysGrabObjects.Remove(physGrabObject);
            }
        }

        private void LevitatePhysObject(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return;
            }

            Rigidbody rigidbody = physGrabObject.rb;

            // Kinematic bodies are skipped because physics forces do not move them.
            if (rigidbody == null || rigidbody.isKinematic)
            {
                return;
            }

            // Acceleration mode ignores mass, so every object gets the same upward push.
            // Horizontal velocity is then eased toward zero by fixedDeltaTime * 2 per step, for
            // example 0.04 at a 0.02 s step, while the vertical part is kept.
            rigidbody.AddForce(Vector3.up * Force, ForceMode.Acceleration);
            rigidbody.AddTorque(Vector3.up * 0.2f, ForceMode.Acceleration);
            rigidbody.AddTorque(Vector3.left * 0.1f, ForceMode.Acceleration);
            rigidbody.linearVelocity = Vector3.Lerp(
                rigidbody.linearVelocity,
                new Vector3(0f, rigidbody.linearVelocity.y, 0f),
                Time.fixedDeltaTime * 2f);
        }

        private static bool TryTumblePlayer(PlayerAvatar playerAvatar, float tumbleTime)
        {
            if (playerAvatar == null)
            {
                return false;
            }

            // Disabled or dead players are skipped. A reflected member that is missing or not a
            // bool counts as false.
            if (IsReflectedBoolTrue(playerAvatar, "isDisabled") || IsReflectedBoolTrue(playerAvatar, "deadSet"))
            {
                return false;
            }

            // Tries the avatar's tumble member first. If nothing on it can be invoked, each child
            // component whose type name contains Tumble is tried until one succeeds.
            object tumbleObject = GetReflectedMemberValue(playerAvatar, "tumble");
            if (tumbleObject != null && InvokeTumbleObject(tumbleObject, tumbleTime))
            {
                return true;
            }

            Component[] components = playerAvatar.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                if (!type.Name.Contains("Tumble"))
                {
                    continue;
                }

                if (InvokeTumbleObject(component, tumbleTime))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool InvokeTumbleObject(object tumbleObject, float tumbleTime)
        {
            bool anyInvoked = false;
            bool isTumbling = IsReflectedBoolTrue(tumbleObject, "isTumbling");

            // TumbleRequest(true, false) is sent only when isTumbling is not already true, while
            // TumbleOverrideTime(tumbleTime) is always attempted. The result is true if either
            // call went through.
            if (!isTumbling)
            {
                anyInvoked = InvokeReflectedMethod(
                    tumbleObject,
                    "TumbleRequest",
                    new object[] { true, false },
                    new[] { typeof(bool), typeof(bool) }) || anyInvoked;
            }

            anyInvoked = InvokeReflectedMethod(
                tumbleObject,
                "TumbleOverrideTime",
                new object[] { tumbleTime },
                new[] { typeof(float) }) || anyInvoked;

            return anyInvoked;
        }

        private static object GetReflectedMemberValue(object target, string memberName)
        {
            if (target == null)
            {
                return null;
            }

            Type targetType = target.GetType();

            // Fields are checked before properties of the same name. A missing member or a failed
            // read gives null.
            FieldInfo field = targetType.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null)
            {
                try
                {
                    return field.GetValue(target);
                }
                catch
                {
                    return null;
                }
            }

            PropertyInfo property = targetType.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null)
            {
                try
                {
                    return property.GetValue(target, null);
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        private static bool IsReflectedBoolTrue(object target, string memberName)
        {
            object value = GetReflectedMemberValue(target, memberName);

            if (value is bool)
            {
                return (bool)value;
            }

            return false;
        }

        private static bool InvokeReflectedMethod(object target, string methodName, object[] arguments, Type[] argumentTypes)
        {
            if (target == null)
            {
                return false;
            }

            Type targetType = target.GetType();

            // Matches the exact parameter types, so an overload with other types is not called. A
            // missing method or an exception thrown inside it returns false.
            MethodInfo method = targetType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                argumentTypes,
                null);

            if (method == null)
            {
                return false;
            }

            try
            {
                method.Invoke(target, arguments);
                return true;
            }
            catch (Exception exception)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning("Failed to invoke reflected method " + targetType.Name + "." + methodName + ": " + exception.Message);
                }

                return false;
            }
        }
    }
}
