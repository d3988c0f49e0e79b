/*
 * Applies the game's zero-gravity affect to players by finding a prefab that carries both a
 * SemiAffectZeroGravity and a SemiAffect component, caching it, and instantiating one copy per
 * target. The prefab is found by direct Resources paths first, then by reflectively walking the
 * object graphs of the projectile and explosion resources. Each entry point waits one frame, tries
 * to refresh an existing session for the target, and only then resolves, instantiates and
 * registers a new effect, attaching a lifetime controller that carries the session key. Three
 * pieces of static state are shared, each behind its own lock: the prefab cache, the per-target
 * session table, and the set of zero-gravity component instance IDs whose update is to be skipped
 * on non-host clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// RTI Fairy.
    ///
    /// Runtime policy:
    /// - Resolve REPO's native Zero Gravity Staff affect prefab from the same resource graph used by:
    ///     Effects/Slow Projectile - Zero Gravity Staff
    ///     Effects/Slow Projectile Explosion - Zero Gravity Staff
    /// - On the host/master client / singleplayer, Instantiate the native prefab and invoke REPO's
    ///   SemiAffect.Setup/SetupSingleplayer path, so the target gets the native ball effect, duration bar,
    ///   particles and zero-gravity behavior of the Zero Gravity Staff.
    /// - On a non-host Photon client, Instantiate a local-only native Zero Gravity presentation,
    ///   run SemiAffect.SetupSingleplayer and skip the SemiAffectZeroGravity update for that instance.
    ///   The native timer/duration bar and particles remain active; the host-authoritative affect supplies
    ///   the gameplay physics.
    ///
    /// Concurrent Fairy pass handling:
    /// Native affects are tracked per target. If an active native Fairy affect already exists for that
    /// target, its SemiAffect timer is refreshed instead of creating a duplicate native affect.
    /// </summary>
    internal static class RtiFairyManager
    {
        /// <summary>
        /// Both resource paths are roots for the graph search in
        /// TryGetNativeZeroGravityAffectPrefab, tried in this order after the direct candidates
        /// fail.
        /// </summary>
        private const string ZeroGravityProjectileResourcePath = "Effects/Slow Projectile - Zero Gravity Staff";
        private const string ZeroGravityProjectileExplosionResourcePath = "Effects/Slow Projectile Explosion - Zero Gravity Staff";
        /// <summary>
        /// Components are matched by type name rather than by type, comparing case-insensitively
        /// against either the short name or the full name.
        /// </summary>
        private const string SemiAffectTypeName = "SemiAffect";
        private const string SemiAffectZeroGravityTypeName = "SemiAffectZeroGravity";
        /// <summary>
        /// Key and value are appended as "fairyPresentationOnly=1" to effect data strings by
        /// BuildPresentationOnlyEffectData and recognised again by IsPresentationOnlyEffectData.
        /// </summary>
        private const string FairyPresentationOnlyKey = "fairyPresentationOnly";
        private const string FairyPresentationOnlyValue = "1";

        /// <summary>
        /// Guards both cache fields below so that the check in TryGetNativeZeroGravityAffectPrefab
        /// and the write in CacheNativeAffectPrefab see a matching prefab and report.
        /// </summary>
        private static readonly object ResolverLock = new object();
        /// <summary>
        /// Holds the resolved prefab once it is found. A failed lookup stores nothing, so every
        /// later call repeats the full search until one succeeds. If Unity destroys the cached
        /// object, the null check treats it as unset.
        /// </summary>
        private static GameObject cachedNativeAffectPrefab;
        /// <summary>
        /// Returned as the resolver report alongside a cache hit. It is replaced only when a prefab
        /// is cached.
        /// </summary>
        private static string cachedNativeAffectReport = "Native Fairy prefab has not been resolved yet.";

        private static readonly object ActiveFairyLock = new object();
        /// <summary>
        /// Holds at most one session per target key, built by BuildFairyTargetKey, for example
        /// "actor:3" or "avatar:-1234". Keys compare case-insensitively. All reads and writes
        /// happen under ActiveFairyLock.
        /// </summary>
        private static readonly Dictionary<string, ActiveFairySession> ActiveFairySessions =
            new Dictionary<string, ActiveFairySession>(StringComparer.OrdinalIgnoreCase);

        private static readonly object PresentationOnlyLock = new object();
        /// <summary>
        /// Holds the Unity instance IDs of SemiAffectZeroGravity components on client presentation
        /// copies. ShouldSkipPresentationOnlyZeroGravityUpdate answers from this set. Entries are
        /// added before the effect object is activated and removed on failed setup, through
        /// UnregisterPresentationOnlyZeroGravityComponents, or by CancelAllSessions.
        /// </summary>
        private static readonly HashSet<int> PresentationOnlyZeroGravityInstanceIds = new HashSet<int>();

        /// <summary>
        /// Bookkeeping for one live effect on one target. It is mutable so that a refresh can
        /// extend it in place instead of creating a second effect.
        /// </summary>
        private sealed class ActiveFairySession
        {
            public string TargetKey { get; set; } = "";
            public int TargetActorNumber { get; set; }
            public int TargetAvatarInstanceId { get; set; }
            public string TargetPlayerName { get; set; } = "";
            public GameObject EffectObject { get; set; }
            public Component SemiAffect { get; set; }
            /// <summary>
            /// Expiry in Time.time seconds, set to now plus max(1, duration + 2). Once Time.time
            /// reaches it, the session counts as invalid and is pruned on the next register or
            /// refresh.
            /// </summary>
            public float ExpiresAtTime { get; set; }
            public string User { get; set; } = "";
            public string TriggerId { get; set; } = "";
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Removes every session whose recorded avatar instance ID matches this avatar and destroys
        /// the effect objects of those sessions. Sessions are matched by avatar, so one keyed by
        /// actor number is still found. A null avatar, or one whose GetInstanceID throws, cancels
        /// nothing.
        /// </summary>
        public static void CancelSessionsForAvatar(PlayerAvatar avatar, string reason)
        {
            if (avatar == null)
            {
                return;
            }

            int avatarInstanceId;
            try
            {
                avatarInstanceId = avatar.GetInstanceID();
            }
            catch
            {
                return;
            }

            // Effects are collected and their keys removed inside the lock. The Destroy calls run
            // only after the lock is released.
            List<GameObject> effectsToDestroy = new List<GameObject>();
            lock (ActiveFairyLock)
            {
                List<string> keysToRemove = new List<string>();
                foreach (KeyValuePair<string, ActiveFairySession> pair in ActiveFairySessions)
                {
                    ActiveFairySession session = pair.Value;
                    if (session == null || session.TargetAvatarInstanceId != avatarInstanceId)
                    {
                        continue;
                    }

                    if (session.EffectObject != null)
                    {
                        effectsToDestroy.Add(session.EffectObject);
                    }
                    keysToRemove.Add(pair.Key);
                }

                foreach (string key in keysToRemove)
                {
                    ActiveFairySessions.Remove(key);
                }
            }

            // The null check is repeated because Unity's overloaded equality reports an object
            // that was already destroyed elsewhere as null.
            foreach (GameObject effectObject in effectsToDestroy)
            {
                if (effectObject != null)
                {
                    UnityEngine.Object.Destroy(effectObject);
                }
            }

            // Logging happens only when at least one effect was destroyed, so calls for avatars
            // without a Fairy stay silent.
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value && effectsToDestroy.Count > 0)
            {
                Plugin.Log.LogInfo("RTI Fairy sessions cancelled for an avatar.\n" +
                    "  Count: " + effectsToDestroy.Count + "\n" +
                    "  Reason: " + reason);
            }
        }

        /// <summary>
        /// Empties the session table and the presentation-only ID set, then destroys every effect
        /// object still alive. Unlike the per-avatar cancel, it logs even when the count is zero.
        /// </summary>
        public static void CancelAllSessions(string reason)
        {
            List<GameObject> effectsToDestroy = new List<GameObject>();
            lock (ActiveFairyLock)
            {
                foreach (ActiveFairySession session in ActiveFairySessions.Values)
                {
                    if (session != null && session.EffectObject != null)
                    {
                        effectsToDestroy.Add(session.EffectObject);
                    }
                }
                ActiveFairySessions.Clear();
            }

            // Clearing here means that no SemiAffectZeroGravity instance is skipped afterwards,
            // even on an effect object whose Destroy has not yet taken effect.
            lock (PresentationOnlyLock)
            {
                PresentationOnlyZeroGravityInstanceIds.Clear();
            }

            foreach (GameObject effectObject in effectsToDestroy)
            {
                if (effectObject != null)
                {
                    UnityEngine.Object.Destroy(effectObject);
                }
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Fairy sessions cancelled.\n" +
                    "  Count: " + effectsToDestroy.Count + "\n" +
                    "  Reason: " + reason);
            }
        }

        /// <summary>
        /// Appends the presentation-only marker to an existing semicolon-separated effect data
        /// string. For example, " a=1; " is trimmed to "a=1;" and then stripped of trailing
        /// semicolons to "a=1", giving "a=1;fairyPresentationOnly=1". A null or blank input gives
        /// just "fairyPresentationOnly=1".
        /// </summary>
        public static string BuildPresentationOnlyEffectData(string existingEffectData)
        {
            StringBuilder value = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(existingEffectData))
            {
                value.Append(existingEffectData.Trim().TrimEnd(';'));
            }

            // A separator is added only when earlier content survived the trimming, so the result
            // never starts with ";".
            if (value.Length > 0)
            {
                value.Append(";");
            }

            value.Append(FairyPresentationOnlyKey);
            value.Append("=");
            value.Append(FairyPresentationOnlyValue);
            return value.ToString();
        }

        /// <summary>
        /// Scans the "key=value" pairs separated by semicolons and decides on the first pair whose
        /// key is fairyPresentationOnly, ignoring case and surrounding spaces. That value counts as
        /// true for "1", "true" or "yes". For example, "x=2; FairyPresentationOnly = Yes" returns
        /// true, while "fairyPresentationOnly=0;fairyPresentationOnly=1" returns false because only
        /// the first match is read.
        /// </summary>
        public static bool IsPresentationOnlyEffectData(string effectData)
        {
            if (string.IsNullOrWhiteSpace(effectData))
            {
                return false;
            }

            string[] parts = effectData.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawPart in parts)
            {
                string part = rawPart.Trim();
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                // The limit of 2 keeps any further '=' inside the value. A part without any '='
                // yields one element and is skipped.
                string[] pair = part.Split(new char[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }

                if (!string.Equals(pair[0].Trim(), FairyPresentationOnlyKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = pair[1].Trim();
                return string.Equals(value, FairyPresentationOnlyValue, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Client-side entry point. After one frame it either extends the local player's existing
        /// session or builds a local presentation copy of the native affect whose zero-gravity
        /// update is suppressed. Durations below 1 second are raised to 1. On the host or in
        /// singleplayer it only logs and ends, because the authoritative path already created the
        /// real affect.
        /// </summary>
        public static IEnumerator ApplyLocalPresentationOnly(float duration, float strength, string user, string triggerId, string source)
        {
            duration = Math.Max(1f, duration);
            // Waits one frame before touching PlayerAvatar.instance or the session table, matching
            // the other two entry points.
            yield return null;

            // Only non-authoritative gameplay participants skip their own
            // SemiAffectZeroGravity update. The host and singleplayer use REPO's
            // native zero-gravity behavior through the authoritative path.
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Fairy local presentation-only sync did not create a duplicate native affect because this client is the host or is running singleplayer.\n" +
                        "  User: " + user + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Source: " + source + "\n" +
                        "  Duration: " + duration.ToString("0.###") + "\n" +
                        "  Note: the host-authoritative native Zero Gravity Staff affect supplies the local duration bar.");
                }
                yield break;
            }

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            if (playerAvatar == null)
            {
                Plugin.Log.LogWarning("Fairy client presentation could not start because PlayerAvatar.instance was null.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source);
                yield break;
            }

            // Returns 0 outside multiplayer, which makes the session key fall back to
            // "avatar:<instanceId>" instead of "actor:<n>".
            int localActorNumber = GetLocalActorNumberForFairySession();
            string refreshReport;
            // A valid session for this key is extended in place, so a repeated trigger on the same
            // player never stacks a second presentation object.
            if (TryRefreshActiveFairySession(playerAvatar, playerAvatar.name, localActorNumber, duration, user, triggerId, source + " client presentation refresh", out refreshReport))
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Fairy client-local native Zero Gravity Staff presentation refreshed.\n" +
                        "  User: " + user + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Source: " + source + "\n" +
                        "  Duration: " + duration.ToString("0.###") + "\n" +
                        "  Refresh report: " + refreshReport);
                }
                yield break;
            }

            GameObject nativeAffectPrefab;
            string resolverReport;
            if (!TryGetNativeZeroGravityAffectPrefab(out nativeAffectPrefab, out resolverReport))
            {
                Plugin.Log.LogWarning("Fairy client presentation could not start because the native Zero Gravity Staff affect prefab could not be resolved.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Resolver report: " + resolverReport);
                yield break;
            }

            string setupReport;
            // Yields null when the tumble PhysGrabObject is missing, when no SemiAffect or
            // SemiAffectZeroGravity is found, or when setup throws. In each case the partly built
            // object has already been destroyed.
            GameObject effectObject = InstantiateLocalPresentationAffect(nativeAffectPrefab, playerAvatar, duration, out setupReport);
            if (effectObject == null)
            {
                Plugin.Log.LogWarning("Fairy client presentation could not start because the native Zero Gravity Staff presentation object could not be created.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Resolver report: " + resolverReport + "\n" +
                    "  Setup report: " + setupReport);
                yield break;
            }

            // The component is stored with the session so that a later refresh can reset its timer
            // without searching again.
            Component semiAffect = FindComponentByTypeName(effectObject, SemiAffectTypeName);
            // Registering replaces any stale entry under the same key. The returned key is handed
            // to the lifetime controller, which can then remove this exact session.
            string activeSessionKey = RegisterActiveFairySession(playerAvatar, playerAvatar.name, localActorNumber, effectObject, semiAffect, duration, user, triggerId, source + " client presentation");

            RtiNativeFairyLifetimeController lifetimeController = effectObject.AddComponent<RtiNativeFairyLifetimeController>();
            // The controller lifetime is the full requested duration plus a 2 second margin. For
            // example, duration 10 gives 12, while the native timer was set to 5 before
            // SemiAffectZeroGravity.Start doubles it.
            lifetimeController.Initialize(duration + 2.0f, user, triggerId, source + " client presentation", activeSessionKey);

            Plugin.Log.LogInfo("Fairy client-local native Zero Gravity Staff presentation started.\n" +
                "  User: " + user + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Duration: " + duration.ToString("0.###") + "\n" +
                "  Native prefab: " + nativeAffectPrefab.name + "\n" +
                "  Resolver report: " + resolverReport + "\n" +
                "  Setup report: " + setupReport + "\n" +
                "  Note: SemiAffect.Update supplies the native timer and particles; SemiAffectZeroGravity.Update is skipped only for this presentation instance so gameplay physics remain host-authoritative.");
        }

        /// <summary>
        /// Reports whether this SemiAffectZeroGravity instance belongs to a client presentation
        /// copy. It returns true only for instances registered through
        /// RegisterPresentationOnlyZeroGravityComponents and not yet removed, and false for null.
        /// </summary>
        public static bool ShouldSkipPresentationOnlyZeroGravityUpdate(SemiAffectZeroGravity instance)
        {
            if (instance == null)
            {
                return false;
            }

            int instanceId = instance.GetInstanceID();
            lock (PresentationOnlyLock)
            {
                return PresentationOnlyZeroGravityInstanceIds.Contains(instanceId);
            }
        }

        /// <summary>
        /// Adds the instance IDs of all SemiAffectZeroGravity components under the effect object,
        /// including inactive children. It fails when there are none, and the caller then discards
        /// the object, because a presentation copy whose zero-gravity update cannot be suppressed
        /// is not allowed to go live.
        /// </summary>
        private static bool RegisterPresentationOnlyZeroGravityComponents(GameObject effectObject, out string report)
        {
            report = "";
            if (effectObject == null)
            {
                report = "Effect object was null.";
                return false;
            }

            SemiAffectZeroGravity[] matches;
            try
            {
                matches = effectObject.GetComponentsInChildren<SemiAffectZeroGravity>(true);
            }
            catch (Exception ex)
            {
                report = "Could not enumerate SemiAffectZeroGravity components: " + ex.Message;
                return false;
            }

            // The report counts every match returned, including any skipped as null, while only
            // non-null matches are added to the set.
            if (matches.Length == 0)
            {
                report = "The native affect instance contained no SemiAffectZeroGravity component.";
                return false;
            }

            lock (PresentationOnlyLock)
            {
                foreach (SemiAffectZeroGravity match in matches)
                {
                    if (match == null)
                    {
                        continue;
                    }

                    PresentationOnlyZeroGravityInstanceIds.Add(match.GetInstanceID());
                }
            }

            report = "Registered " + matches.Length + " client presentation-only SemiAffectZeroGravity component(s).";
            return true;
        }

        /// <summary>
        /// Removes the instance IDs of every SemiAffectZeroGravity component under this object from
        /// the skip set. Called on failure paths before the object is destroyed. A null object or a
        /// failed enumeration removes nothing.
        /// </summary>
        public static void UnregisterPresentationOnlyZeroGravityComponents(GameObject effectObject)
        {
            if (effectObject == null)
            {
                return;
            }

            SemiAffectZeroGravity[] components;
            try
            {
                components = effectObject.GetComponentsInChildren<SemiAffectZeroGravity>(true);
            }
            catch
            {
                return;
            }

            lock (PresentationOnlyLock)
            {
                foreach (SemiAffectZeroGravity candidate in components)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    PresentationOnlyZeroGravityInstanceIds.Remove(candidate.GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Collects every component under root, including inactive children, whose runtime type
        /// name or full name equals typeName ignoring case. It returns an empty list for null or
        /// blank input or when enumeration throws.
        /// </summary>
        private static List<Component> FindComponentsByTypeName(GameObject root, string typeName)
        {
            List<Component> result = new List<Component>();
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return result;
            }

            Component[] components;
            try
            {
                components = root.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return result;
            }

            foreach (Component candidate in components)
            {
                if (candidate == null)
                {
                    continue;
                }

                Type type = candidate.GetType();
                if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(candidate);
                }
            }

            return result;
        }

        /// <summary>
        /// Extends the current session for this target if one is still valid. It returns false,
        /// with the reason in report, when there is none or when the stored one has expired or lost
        /// its effect object. In that case the stale entry is removed so the caller can register a
        /// fresh one.
        /// </summary>
        private static bool TryRefreshActiveFairySession(PlayerAvatar playerAvatar, string targetPlayerName, int targetActorNumber, float duration, string user, string triggerId, string source, out string report)
        {
            report = "";
            if (playerAvatar == null)
            {
                report = "Target PlayerAvatar was null.";
                return false;
            }

            string targetKey = BuildFairyTargetKey(playerAvatar, targetActorNumber);
            ActiveFairySession session = null;

            lock (ActiveFairyLock)
            {
                // Pruning first means the lookup below never sees a session whose effect object
                // was destroyed or whose expiry has passed.
                PruneExpiredFairySessions();
                if (!ActiveFairySessions.TryGetValue(targetKey, out session) || !IsActiveFairySessionValid(session))
                {
                    ActiveFairySessions.Remove(targetKey);
                    report = "No active Fairy session existed for target key " + targetKey + ".";
                    return false;
                }

                // Uses the same expiry rule as registration. For example, duration 8 at Time.time
                // 100 sets expiry to 110.
                session.ExpiresAtTime = Time.time + Math.Max(1f, duration + 2.0f);
                // A blank new name keeps the previous name instead of wiping it.
                session.TargetPlayerName = string.IsNullOrWhiteSpace(targetPlayerName) ? session.TargetPlayerName : targetPlayerName;
                session.User = user ?? "";
                session.TriggerId = triggerId ?? "";
                session.Source = source ?? "";
            }

            // Runs outside the lock because it touches Unity components. It resets the native
            // timer, extends the lifetime controller and reactivates the effect object.
            RefreshFairySessionRuntime(session, duration, user ?? "", triggerId ?? "", source ?? "");

            report = "Refreshed active Fairy session instead of stacking a second native affect." +
                "\n  Target key: " + targetKey +
                "\n  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName) +
                "\n  Actor: " + targetActorNumber +
                "\n  Refreshed duration: " + duration.ToString("0.###") +
                "\n  Effect object: " + (session.EffectObject == null ? "null" : session.EffectObject.name);
            return true;
        }

        /// <summary>
        /// Creates a session for the effect just instantiated and stores it under the target key,
        /// replacing whatever was there. It returns the key, or an empty string when the avatar is
        /// null; UnregisterActiveFairySession ignores an empty key.
        /// </summary>
        private static string RegisterActiveFairySession(PlayerAvatar playerAvatar, string targetPlayerName, int targetActorNumber, GameObject effectObject, Component semiAffect, float duration, string user, string triggerId, string source)
        {
            if (playerAvatar == null)
            {
                return "";
            }

            string targetKey = BuildFairyTargetKey(playerAvatar, targetActorNumber);
            ActiveFairySession session = new ActiveFairySession();
            session.TargetKey = targetKey;
            session.TargetActorNumber = targetActorNumber;
            session.TargetAvatarInstanceId = playerAvatar.GetInstanceID();
            session.TargetPlayerName = string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName;
            session.EffectObject = effectObject;
            session.SemiAffect = semiAffect;
            // For example, duration 5 gives an expiry 7 seconds from now. Inputs that would give
            // less than 1 second are raised to 1.
            session.ExpiresAtTime = Time.time + Math.Max(1f, duration + 2.0f);
            session.User = user ?? "";
            session.TriggerId = triggerId ?? "";
            session.Source = source ?? "";

            lock (ActiveFairyLock)
            {
                PruneExpiredFairySessions();
                ActiveFairySessions[targetKey] = session;
            }

            return targetKey;
        }

        /// <summary>
        /// Removes the session under targetKey, but only if it still refers to effectObject. This
        /// lets cleanup for an effect that has since been replaced leave the newer session in
        /// place. If either object is null, the key is removed without the identity check.
        /// </summary>
        public static void UnregisterActiveFairySession(string targetKey, GameObject effectObject)
        {
            if (string.IsNullOrWhiteSpace(targetKey))
            {
                return;
            }

            lock (ActiveFairyLock)
            {
                ActiveFairySession existing;
                if (!ActiveFairySessions.TryGetValue(targetKey, out existing))
                {
                    return;
                }

                if (effectObject != null && existing.EffectObject != null && existing.EffectObject.GetInstanceID() != effectObject.GetInstanceID())
                {
                    return;
                }

                ActiveFairySessions.Remove(targetKey);
            }
        }

        /// <summary>
        /// Applies a refresh to the live objects. It sets both the SemiAffect timer and timerTotal
        /// to max(1, duration), then extends the lifetime controller to that value plus 2 seconds.
        /// For example, duration 8 gives timer 8, timerTotal 8 and controller 10.
        /// </summary>
        private static void RefreshFairySessionRuntime(ActiveFairySession session, float duration, string user, string triggerId, string source)
        {
            if (session == null)
            {
                return;
            }

            float nativeTimer = Math.Max(1f, duration);
            GameObject effectObject = session.EffectObject;

            if (effectObject != null)
            {
                Component semiAffect = session.SemiAffect;
                if (semiAffect == null)
                {
                    // A session registered with a null SemiAffect is searched again here, and the
                    // result is stored for the next refresh.
                    semiAffect = FindComponentByTypeName(effectObject, SemiAffectTypeName);
                    session.SemiAffect = semiAffect;
                }

                if (semiAffect != null)
                {
                    ForceSemiAffectTimerValues(semiAffect, nativeTimer, nativeTimer);
                }

                RtiNativeFairyLifetimeController lifetimeController = effectObject.GetComponent<RtiNativeFairyLifetimeController>();
                if (lifetimeController != null)
                {
                    lifetimeController.Refresh(nativeTimer + 2.0f, user, triggerId, source);
                }

                // Reactivates an effect object that was switched off so that the refreshed timer
                // is visible and running.
                if (!effectObject.activeSelf)
                {
                    effectObject.SetActive(true);
                }
            }
        }
        /// <summary>
        /// A session is usable only while Time.time is still below its expiry and its effect object
        /// has not been destroyed. Unity's null check also catches objects that were destroyed.
        /// </summary>
        private static bool IsActiveFairySessionValid(ActiveFairySession session)
        {
            if (session == null)
            {
                return false;
            }

            if (session.ExpiresAtTime <= Time.time)
            {
                return false;
            }

            if (session.EffectObject == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must be called with ActiveFairyLock held. Keys are collected first and removed
        /// afterwards because a Dictionary cannot be modified while it is being enumerated. The
        /// list is allocated only when there is something to remove.
        /// </summary>
        private static void PruneExpiredFairySessions()
        {
            List<string> keysToRemove = null;
            foreach (KeyValuePair<string, ActiveFairySession> pair in ActiveFairySessions)
            {
                if (IsActiveFairySessionValid(pair.Value))
                {
                    continue;
                }

                if (keysToRemove == null)
                {
                    keysToRemove = new List<string>();
                }
                keysToRemove.Add(pair.Key);
            }

            if (keysToRemove == null)
            {
                return;
            }

            foreach (string key in keysToRemove)
            {
                ActiveFairySessions.Remove(key);
            }
        }

        /// <summary>
        /// A positive actor number wins, for example "actor:4". Otherwise the key is "avatar:" plus
        /// the avatar's instance ID, and "unknown" only when both are missing. The same player
        /// therefore maps to one key as long as the caller passes the same actor number.
        /// </summary>
        private static string BuildFairyTargetKey(PlayerAvatar playerAvatar, int targetActorNumber)
        {
            if (targetActorNumber > 0)
            {
                return "actor:" + targetActorNumber;
            }

            if (playerAvatar != null)
            {
                return "avatar:" + playerAvatar.GetInstanceID();
            }

            return "unknown";
        }

        /// <summary>
        /// Returns the Photon actor number of the local player in multiplayer, and 0 in
        /// singleplayer or when the check throws.
        /// </summary>
        private static int GetLocalActorNumberForFairySession()
        {
            try
            {
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null)
                {
                    return PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch { }

            return 0;
        }
        /// <summary>
        /// Host-side entry point for a list of targets. Each target with a live avatar gets its own
        /// coroutine, and null entries are counted as skipped. It returns true when at least one
        /// coroutine was scheduled, and the report lists the counts and all targets. The actual
        /// effect is created later, one frame after scheduling.
        /// </summary>
        public static bool ApplyAuthoritativeToTargets(List<RtiTargetPlayerInfo> targets, float duration, float strength, string user, string triggerId, string source, out string report)
        {
            report = "";
            duration = Math.Max(1f, duration);

            // Non-host callers are refused before any target is examined.
            if (!IsHostOrSingleplayer())
            {
                report = "Fairy authoritative physics can only be applied by the host/master client.";
                return false;
            }

            if (targets == null || targets.Count == 0)
            {
                report = "No Fairy targets were supplied.";
                return false;
            }

            StringBuilder sb = new StringBuilder();
            int scheduled = 0;
            int skipped = 0;
            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    skipped++;
                    continue;
                }

                scheduled++;
                // Every target is routed independently so each player gets its own
                // host-side native effect.
                MainThreadDispatcher.StartRoutine(ApplyAuthoritativeToPlayer(target.Avatar, target.PlayerName, target.ActorNumber, duration, strength, user, triggerId, source));
            }

            sb.Append("Scheduled host-authoritative Fairy physics for ");
            sb.Append(scheduled);
            sb.Append(" target(s). Skipped ");
            sb.Append(skipped);
            sb.Append(" target(s). Targets: ");
            sb.Append(FormatTargetsForLog(targets));
            report = sb.ToString();
            return scheduled > 0;
        }

        /// <summary>
        /// Per-target coroutine. After one frame it either refreshes the target's session or
        /// resolves the prefab, instantiates it at the avatar, runs SemiAffect setup, registers the
        /// session and attaches a lifetime controller. It re-checks host status after the wait and
        /// ends silently if this client is no longer host.
        /// </summary>
        private static IEnumerator ApplyAuthoritativeToPlayer(PlayerAvatar playerAvatar, string targetPlayerName, int targetActorNumber, float duration, float strength, string user, string triggerId, string source)
        {
            duration = Math.Max(1f, duration);
            yield return null;

            if (!IsHostOrSingleplayer())
            {
                yield break;
            }

            if (playerAvatar == null)
            {
                Plugin.Log.LogWarning("Fairy host-authoritative native effect could not start because target PlayerAvatar was null.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? "unknown" : targetPlayerName) + "\n" +
                    "  Actor: " + targetActorNumber);
                yield break;
            }

            string refreshReport;
            // Keyed by the target's actor number, so two triggers on the same player extend one
            // affect instead of creating two.
            if (TryRefreshActiveFairySession(playerAvatar, targetPlayerName, targetActorNumber, duration, user, triggerId, source + " host authoritative refresh", out refreshReport))
            {
                Plugin.Log.LogInfo("Fairy host-authoritative native Zero Gravity Staff affect refreshed.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName) + "\n" +
                    "  Actor: " + targetActorNumber + "\n" +
                    "  Duration: " + duration.ToString("0.###") + "\n" +
                    "  Refresh report: " + refreshReport);
                yield break;
            }

            GameObject nativeAffectPrefab;
            string resolverReport;
            if (!TryGetNativeZeroGravityAffectPrefab(out nativeAffectPrefab, out resolverReport))
            {
                Plugin.Log.LogWarning("Fairy host-authoritative native effect could not start because the native Zero Gravity Staff affect prefab could not be resolved.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName) + "\n" +
                    "  Actor: " + targetActorNumber + "\n" +
                    "  Resolver report: " + resolverReport);
                yield break;
            }

            string setupReport;
            // Unlike the client presentation path, this runs the game's own setup, which prefers
            // the Photon view ID overload, so the affect acts on the target's physics.
            GameObject effectObject = InstantiateNativeAffect(nativeAffectPrefab, playerAvatar, duration, out setupReport);
            if (effectObject == null)
            {
                Plugin.Log.LogWarning("Fairy host-authoritative native effect could not start because the native Zero Gravity Staff affect object could not be created.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName) + "\n" +
                    "  Actor: " + targetActorNumber + "\n" +
                    "  Native prefab: " + nativeAffectPrefab.name + "\n" +
                    "  Resolver report: " + resolverReport + "\n" +
                    "  Setup report: " + setupReport);
                yield break;
            }

            Component semiAffect = FindComponentByTypeName(effectObject, SemiAffectTypeName);
            string activeSessionKey = RegisterActiveFairySession(playerAvatar, targetPlayerName, targetActorNumber, effectObject, semiAffect, duration, user, triggerId, source + " host authoritative");

            RtiNativeFairyLifetimeController lifetimeController = effectObject.AddComponent<RtiNativeFairyLifetimeController>();
            // The margin of 2 seconds lets the controller outlive the native timer. For example,
            // duration 6 gives a native timer of 3 (doubled to 6 by Start) and a controller
            // lifetime of 8.
            lifetimeController.Initialize(duration + 2.0f, user, triggerId, source + " host authoritative", activeSessionKey);

            Plugin.Log.LogInfo("Fairy host-authoritative native Zero Gravity Staff affect started.\n" +
                "  User: " + user + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Target: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? playerAvatar.name : targetPlayerName) + "\n" +
                "  Actor: " + targetActorNumber + "\n" +
                "  Duration: " + duration.ToString("0.###") + "\n" +
                "  Native prefab: " + nativeAffectPrefab.name + "\n" +
                "  Resolver report: " + resolverReport + "\n" +
                "  Setup report: " + setupReport);
        }
        /// <summary>
        /// Wraps the game's host check. If the check throws, the client is treated as host or
        /// singleplayer, so the authoritative path is taken.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Formats targets as "name/actor=n/avatar=objectName", separated by commas, skipping null
        /// entries. It returns "none" when nothing is left.
        /// </summary>
        private static string FormatTargetsForLog(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();
            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(string.IsNullOrWhiteSpace(target.PlayerName) ? "unknown" : target.PlayerName);
                sb.Append("/actor=");
                sb.Append(target.ActorNumber);
                sb.Append("/avatar=");
                sb.Append(target.Avatar == null ? "null" : target.Avatar.name);
            }

            return sb.Length == 0 ? "none" : sb.ToString();
        }

        /// <summary>
        /// Local-player entry point. Non-host clients yield the presentation-only routine and stop.
        /// The host or singleplayer waits one frame, then refreshes or creates a full native affect
        /// on PlayerAvatar.instance.
        /// </summary>
        public static IEnumerator ApplyLocal(float duration, float strength, string user, string triggerId, string source)
        {
            duration = Math.Max(1.0f, duration);

            // Non-host gameplay clients use a native-template local presentation
            // object. SemiAffect.Update supplies the native timer and particles,
            // while SemiAffectZeroGravity.Update is suppressed for only this local
            // presentation instance so the host-authoritative affect remains
            // responsible for the physics.
            if (!IsHostOrSingleplayer())
            {
                // The duration was already clamped to at least 1 second, and the routine clamps it
                // again.
                yield return ApplyLocalPresentationOnly(duration, strength, user, triggerId, source);
                yield break;
            }

            // Host/singleplayer applies the native Zero Gravity Staff affect to the local player.
            yield return null;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            if (playerAvatar == null)
            {
                Plugin.Log.LogWarning("Fairy could not start because PlayerAvatar.instance was null.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source);
                yield break;
            }

            // In multiplayer the host's own actor number is used, so this session shares its key
            // with one created for the host through ApplyAuthoritativeToTargets, and a trigger
            // through either path refreshes the other.
            int localActorNumber = GetLocalActorNumberForFairySession();
            string refreshReport;
            if (TryRefreshActiveFairySession(playerAvatar, playerAvatar.name, localActorNumber, duration, user, triggerId, source + " local refresh", out refreshReport))
            {
                Plugin.Log.LogInfo("Fairy native Zero Gravity Staff affect refreshed.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Duration: " + duration.ToString("0.###") + "\n" +
                    "  Refresh report: " + refreshReport);
                yield break;
            }

            GameObject nativeAffectPrefab;
            string resolverReport;
            if (!TryGetNativeZeroGravityAffectPrefab(out nativeAffectPrefab, out resolverReport))
            {
                Plugin.Log.LogWarning("Fairy could not start because the native Zero Gravity Staff affect prefab could not be resolved.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Resolver report: " + resolverReport);
                yield break;
            }

            string setupReport;
            GameObject effectObject = InstantiateNativeAffect(nativeAffectPrefab, playerAvatar, duration, out setupReport);
            if (effectObject == null)
            {
                Plugin.Log.LogWarning("Fairy could not start because the native Zero Gravity Staff affect object could not be created.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Resolver report: " + resolverReport + "\n" +
                    "  Setup report: " + setupReport);
                yield break;
            }

            Component semiAffect = FindComponentByTypeName(effectObject, SemiAffectTypeName);
            // The session records the plain source, while the refresh and client paths add a
            // suffix to theirs.
            string activeSessionKey = RegisterActiveFairySession(playerAvatar, playerAvatar.name, localActorNumber, effectObject, semiAffect, duration, user, triggerId, source);

            RtiNativeFairyLifetimeController lifetimeController = effectObject.AddComponent<RtiNativeFairyLifetimeController>();
            lifetimeController.Initialize(duration + 2.0f, user, triggerId, source, activeSessionKey);

            Plugin.Log.LogInfo("Fairy native Zero Gravity Staff affect started.\n" +
                "  User: " + user + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Duration: " + duration.ToString() + "\n" +
                "  Native prefab: " + nativeAffectPrefab.name + "\n" +
                "  Resolver report: " + resolverReport + "\n" +
                "  Setup report: " + setupReport);
        }

        /// <summary>
        /// Returns the cached prefab when there is one. Otherwise it tries the direct candidate
        /// paths in order, then the projectile resource graph, then the explosion resource graph,
        /// and caches the first hit. On failure it joins every step's report, one per line, and
        /// caches nothing.
        /// </summary>
        private static bool TryGetNativeZeroGravityAffectPrefab(out GameObject nativeAffectPrefab, out string report)
        {
            nativeAffectPrefab = null;
            report = "";

            lock (ResolverLock)
            {
                if (cachedNativeAffectPrefab != null)
                {
                    nativeAffectPrefab = cachedNativeAffectPrefab;
                    report = cachedNativeAffectReport;
                    return true;
                }
            }

            StringBuilder reports = new StringBuilder();
            // Each candidate is accepted only if FindZeroGravityAffectGameObject finds a
            // SemiAffectZeroGravity with a SemiAffect beside it, so a resource that loads but
            // lacks these components falls through to the next candidate.
            string[] directCandidates = new string[]
            {
                // Known native resource paths first.
                "Effects/SemiAffectZeroGravity",
                "Effects/Semi Affect Zero Gravity",
                "Effects/Semi Affect - Zero Gravity",
                // Type/name fallbacks without the resource folder.
                SemiAffectZeroGravityTypeName,
                "Semi Affect Zero Gravity",
                "Semi Affect - Zero Gravity"
            };

            foreach (string candidate in directCandidates)
            {
                GameObject loadedPrefab;
                string loadReport;
                if (TryLoadResourcePrefab(candidate, out loadedPrefab, out loadReport))
                {
                    GameObject affectObject = FindZeroGravityAffectGameObject(loadedPrefab);
                    if (affectObject != null)
                    {
                        // What is cached is the matching object found inside the loaded resource,
                        // which can be a child of it rather than the resource itself.
                        CacheNativeAffectPrefab(affectObject, "Resolved direct native Zero Gravity affect resource: " + candidate + " -> " + affectObject.name);
                        nativeAffectPrefab = affectObject;
                        report = cachedNativeAffectReport;
                        return true;
                    }

                    reports.AppendLine("Direct resource did not look like a Zero Gravity affect prefab: " + candidate + ". " + loadReport);
                    continue;
                }

                reports.AppendLine(loadReport);
            }

            string projectileReport;
            if (TryResolveNativeAffectFromResourceGraph(ZeroGravityProjectileResourcePath, out nativeAffectPrefab, out projectileReport))
            {
                CacheNativeAffectPrefab(nativeAffectPrefab, "Resolved native Zero Gravity affect prefab from projectile resource graph. " + projectileReport);
                report = cachedNativeAffectReport;
                return true;
            }
            reports.AppendLine(projectileReport);

            string explosionReport;
            if (TryResolveNativeAffectFromResourceGraph(ZeroGravityProjectileExplosionResourcePath, out nativeAffectPrefab, out explosionReport))
            {
                CacheNativeAffectPrefab(nativeAffectPrefab, "Resolved native Zero Gravity affect prefab from explosion resource graph. " + explosionReport);
                report = cachedNativeAffectReport;
                return true;
            }
            reports.AppendLine(explosionReport);

            // Reports from all failed steps are kept so that a warning shows why every route
            // failed. The fallback text covers the case where every report was empty.
            report = reports.ToString().TrimEnd();
            if (string.IsNullOrWhiteSpace(report))
            {
                report = "No matching native Zero Gravity affect prefab was found.";
            }

            return false;
        }

        /// <summary>
        /// Stores the prefab and its report together under the resolver lock. A blank report is
        /// replaced with a generic message so that later cache hits still return text.
        /// </summary>
        private static void CacheNativeAffectPrefab(GameObject nativeAffectPrefab, string report)
        {
            lock (ResolverLock)
            {
                cachedNativeAffectPrefab = nativeAffectPrefab;
                cachedNativeAffectReport = string.IsNullOrWhiteSpace(report) ? "Resolved native Zero Gravity affect prefab." : report;
            }
        }

        /// <summary>
        /// Loads resourcePath and searches its object graph to a depth of 4 for the affect prefab.
        /// If the prefab graph yields nothing, it scans an instantiated copy as well. A result that
        /// lives inside the temporary copy is rejected because the copy is destroyed before
        /// returning.
        /// </summary>
        private static bool TryResolveNativeAffectFromResourceGraph(string resourcePath, out GameObject nativeAffectPrefab, out string report)
        {
            nativeAffectPrefab = null;
            report = "";

            GameObject root;
            string loadReport;
            if (!TryLoadResourcePrefab(resourcePath, out root, out loadReport))
            {
                report = loadReport;
                return false;
            }

            // One visited set is shared by the prefab scan and the probe scan, so objects already
            // checked in the first pass are skipped in the second.
            HashSet<int> visitedObjects = new HashSet<int>();
            string prefabScanReport;
            if (TryFindZeroGravityAffectPrefabInObjectGraph(root, resourcePath, 4, visitedObjects, out nativeAffectPrefab, out prefabScanReport))
            {
                report = "Resource: " + resourcePath + "; " + prefabScanReport;
                return true;
            }

            // Some resources may expose useful references only after instantiation.
            // Probe a hidden, deactivated copy far below the map and inspect its object graph.
            GameObject probe = null;
            try
            {
                // The copy is placed 5000 units below the origin, hidden from the hierarchy, kept
                // out of saves and deactivated right after creation. The finally block destroys it
                // on every exit path.
                probe = UnityEngine.Object.Instantiate(root, new Vector3(0f, -5000.0f, 0f), Quaternion.identity);
                probe.name = "RTI Fairy native resolver probe - " + root.name;
                probe.hideFlags = HideFlags.HideAndDontSave;
                probe.SetActive(false);

                string instantiatedScanReport;
                // IsObjectInHierarchy below separates references into the copy's own children,
                // which die with the copy, from references to outside assets, which can be
                // returned.
                if (TryFindZeroGravityAffectPrefabInObjectGraph(probe, resourcePath + " runtime probe", 4, visitedObjects, out nativeAffectPrefab, out instantiatedScanReport))
                {
                    // Do not cache a child of the temporary probe; it is destroyed below.
                    if (IsObjectInHierarchy(nativeAffectPrefab, probe))
                    {
                        report = "Runtime probe found a generated Zero Gravity affect object, but it was part of the temporary probe hierarchy and cannot be cached safely. Resource: " + resourcePath + "; Probe report: " + instantiatedScanReport;
                        return false;
                    }

                    report = "Resource probe: " + resourcePath + "; " + instantiatedScanReport;
                    return true;
                }

                report = "Loaded resource but did not find a native Zero Gravity affect prefab in its object graph. Resource: " + resourcePath + "; Load report: " + loadReport + "; Prefab scan: " + prefabScanReport + "; Probe scan: " + instantiatedScanReport;
                return false;
            }
            catch (Exception ex)
            {
                report = "Failed while probing resource graph for native Zero Gravity affect prefab. Resource: " + resourcePath + "; Error: " + ex.Message;
                return false;
            }
            finally
            {
                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }
        }

        /// <summary>
        /// Wraps Resources.Load for a GameObject at the given path. It returns false with a reason
        /// for a blank path, a null result or an exception, and never throws.
        /// </summary>
        private static bool TryLoadResourcePrefab(string resourcePath, out GameObject prefab, out string report)
        {
            prefab = null;
            report = "";

            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                report = "Resource path was blank.";
                return false;
            }

            try
            {
                prefab = Resources.Load<GameObject>(resourcePath);
                if (prefab == null)
                {
                    report = "Resources.Load<GameObject> returned null for: " + resourcePath;
                    return false;
                }

                report = "Loaded resource prefab: " + resourcePath + " -> " + prefab.name;
                return true;
            }
            catch (Exception ex)
            {
                report = "Resources.Load<GameObject> failed for: " + resourcePath + "; Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Depth-limited search that first looks for a matching affect object directly under root.
        /// It then reads every instance field, public or not, of every component under root and
        /// follows each value that is a GameObject, a Component, a type whose name contains
        /// "PrefabRef" or a collection. Each step through a field costs one level of depth, so a
        /// root at depth 4 reaches objects four references away.
        /// </summary>
        private static bool TryFindZeroGravityAffectPrefabInObjectGraph(GameObject root, string context, int depthRemaining, HashSet<int> visitedObjects, out GameObject nativeAffectPrefab, out string report)
        {
            nativeAffectPrefab = null;
            report = "";

            if (root == null)
            {
                report = "Root was null while scanning " + context + ".";
                return false;
            }

            // The visited check by instance ID stops cycles between objects that refer to each
            // other and skips objects reached along several paths.
            int rootInstanceId = root.GetInstanceID();
            if (visitedObjects.Contains(rootInstanceId))
            {
                report = "Already scanned object: " + root.name + ".";
                return false;
            }
            visitedObjects.Add(rootInstanceId);

            GameObject directMatch = FindZeroGravityAffectGameObject(root);
            if (directMatch != null)
            {
                nativeAffectPrefab = directMatch;
                report = "Found Zero Gravity affect prefab directly in " + context + ": " + directMatch.name;
                return true;
            }

            // An object reached at depth 0 still gets the direct check above but is not expanded
            // further.
            if (depthRemaining <= 0)
            {
                report = "Depth limit reached while scanning " + context + ".";
                return false;
            }

            Component[] components;
            try
            {
                components = root.GetComponentsInChildren<Component>(true);
            }
            catch (Exception ex)
            {
                report = "Could not enumerate components for " + context + ": " + ex.Message;
                return false;
            }

            StringBuilder details = new StringBuilder();
            int fieldsChecked = 0;

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                // Walks the inheritance chain so that private fields declared in base classes are
                // read too. The walk stops before the Unity base types Component and
                // MonoBehaviour.
                while (type != null && type != typeof(Component) && type != typeof(MonoBehaviour))
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (FieldInfo field in fields)
                    {
                        if (field == null)
                        {
                            continue;
                        }

                        object value = null;
                        try
                        {
                            value = field.GetValue(component);
                        }
                        catch
                        {
                            continue;
                        }

                        fieldsChecked++;
                        string localReport;
                        // Depth drops by one for each field followed. The context string builds a
                        // readable path such as "Effects/....SomeType.someField" for the report.
                        if (TryResolveNativeAffectPrefabFromValue(value, context + "." + component.GetType().Name + "." + field.Name, depthRemaining - 1, visitedObjects, out nativeAffectPrefab, out localReport))
                        {
                            report = localReport;
                            return true;
                        }

                        // Failure details stop being added once the text passes about 2000
                        // characters, which keeps the final report bounded on large graphs.
                        if (!string.IsNullOrWhiteSpace(localReport) && details.Length < 2000)
                        {
                            details.AppendLine(localReport);
                        }
                    }

                    type = type.BaseType;
                }
            }

            report = "Scanned " + components.Length + " components and " + fieldsChecked + " fields in " + context + " without finding a Zero Gravity affect prefab. " + details.ToString().TrimEnd();
            return false;
        }

        /// <summary>
        /// Sends one field value to the matching resolver. GameObjects are scanned directly,
        /// Components through their GameObject, PrefabRef-like values through their prefab or path
        /// members, and other collections (but not strings) item by item. Any other value returns
        /// false with an empty report.
        /// </summary>
        private static bool TryResolveNativeAffectPrefabFromValue(object value, string context, int depthRemaining, HashSet<int> visitedObjects, out GameObject nativeAffectPrefab, out string report)
        {
            nativeAffectPrefab = null;
            report = "";

            if (value == null)
            {
                return false;
            }

            GameObject valueAsGameObject = value as GameObject;
            if (valueAsGameObject != null)
            {
                if (TryFindZeroGravityAffectPrefabInObjectGraph(valueAsGameObject, context, depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                {
                    return true;
                }
                return false;
            }

            Component valueAsComponent = value as Component;
            if (valueAsComponent != null)
            {
                if (valueAsComponent.gameObject != null && TryFindZeroGravityAffectPrefabInObjectGraph(valueAsComponent.gameObject, context, depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                {
                    return true;
                }
                return false;
            }

            Type valueType = value.GetType();
            string typeName = valueType.FullName ?? valueType.Name;
            // Detected by type name rather than by type, so any type whose full name contains
            // "PrefabRef" in any case takes this branch.
            if (typeName.IndexOf("PrefabRef", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (TryResolvePrefabRefValue(value, context, depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                {
                    return true;
                }
                return false;
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                int count = 0;
                foreach (object item in enumerable)
                {
                    // Items keep the same depth as the collection itself, and each item's index is
                    // added to the context, for example "field[2]".
                    if (TryResolveNativeAffectPrefabFromValue(item, context + "[" + count + "]", depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                    {
                        return true;
                    }
                    count++;
                    // At most 64 items of any one collection are examined, which bounds the cost
                    // on large arrays or lists.
                    if (count >= 64)
                    {
                        break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a PrefabRef-like object by reflection. It first reads a GameObject from a
        /// member named Prefab or prefab and scans it. If that fails, it reads a string from
        /// ResourcePath, resourcePath, Path or path, in that order, loads it from Resources and
        /// scans the result. On failure the report can be empty, or it can hold the last load
        /// report.
        /// </summary>
        private static bool TryResolvePrefabRefValue(object prefabRef, string context, int depthRemaining, HashSet<int> visitedObjects, out GameObject nativeAffectPrefab, out string report)
        {
            nativeAffectPrefab = null;
            report = "";

            if (prefabRef == null)
            {
                report = "PrefabRef was null in " + context + ".";
                return false;
            }

            GameObject affectPrefabInValue = GetRuntimeMemberObject(prefabRef, "Prefab") as GameObject;
            if (affectPrefabInValue == null)
            {
                affectPrefabInValue = GetRuntimeMemberObject(prefabRef, "prefab") as GameObject;
            }

            if (affectPrefabInValue != null)
            {
                if (TryFindZeroGravityAffectPrefabInObjectGraph(affectPrefabInValue, context + ".Prefab", depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                {
                    return true;
                }
            }

            // The first of these members that exists and holds a string wins. Non-string values
            // are turned into null by the cast, so the next name is tried.
            string resourcePath =
                GetRuntimeMemberObject(prefabRef, "ResourcePath") as string ??
                GetRuntimeMemberObject(prefabRef, "resourcePath") as string ??
                GetRuntimeMemberObject(prefabRef, "Path") as string ??
                GetRuntimeMemberObject(prefabRef, "path") as string ??
                "";

            if (!string.IsNullOrWhiteSpace(resourcePath))
            {
                GameObject loadedPrefab;
                string loadReport;
                if (TryLoadResourcePrefab(resourcePath, out loadedPrefab, out loadReport))
                {
                    if (TryFindZeroGravityAffectPrefabInObjectGraph(loadedPrefab, context + ".ResourcePath(" + resourcePath + ")", depthRemaining, visitedObjects, out nativeAffectPrefab, out report))
                    {
                        return true;
                    }

                    report = loadReport;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the first SemiAffectZeroGravity under root, including inactive objects. It returns
        /// that component's GameObject if it or its children also carry a SemiAffect, or else the
        /// nearest ancestor object that carries one. It returns null when either component is
        /// missing, so the result always holds both components on itself or beneath.
        /// </summary>
        private static GameObject FindZeroGravityAffectGameObject(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            Component matchingComponent = FindComponentByTypeName(root, SemiAffectZeroGravityTypeName);
            if (matchingComponent == null)
            {
                return null;
            }

            GameObject matchingObject = matchingComponent.gameObject;
            Component semiAffect = FindComponentByTypeName(matchingObject, SemiAffectTypeName);
            if (semiAffect != null)
            {
                return matchingObject;
            }

            // The parent walk covers prefabs where SemiAffect sits on a parent and the
            // zero-gravity component on a child. Returning the parent keeps both in the
            // instantiated copy.
            Component semiAffectParent = FindComponentByTypeNameInParents(matchingObject, SemiAffectTypeName);
            if (semiAffectParent != null)
            {
                return semiAffectParent.gameObject;
            }

            Component semiAffectChild = FindComponentByTypeName(matchingObject, SemiAffectTypeName);
            if (semiAffectChild != null)
            {
                return matchingObject;
            }

            return null;
        }

        /// <summary>
        /// Checks root's own components and then each ancestor in turn, returning the first whose
        /// type name or full name matches ignoring case. It returns null when the scene root is
        /// passed without a match.
        /// </summary>
        private static Component FindComponentByTypeNameInParents(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Transform cursor = root.transform;
            while (cursor != null)
            {
                Component[] components = cursor.GetComponents<Component>();
                foreach (Component candidate in components)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    Type type = candidate.GetType();
                    if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }

                cursor = cursor.parent;
            }

            return null;
        }

        /// <summary>
        /// True when possibleRoot is possibleChild itself or one of its ancestors, found by walking
        /// up parent transforms. Either argument being null gives false.
        /// </summary>
        private static bool IsObjectInHierarchy(GameObject possibleChild, GameObject possibleRoot)
        {
            if (possibleChild == null || possibleRoot == null)
            {
                return false;
            }

            Transform cursor = possibleChild.transform;
            Transform rootTransform = possibleRoot.transform;
            while (cursor != null)
            {
                if (cursor == rootTransform)
                {
                    return true;
                }
                cursor = cursor.parent;
            }

            return false;
        }

        /// <summary>
        /// Builds the client-only copy at the player's position. The order matters: the copy is
        /// deactivated, its zero-gravity components are registered for skipping, SetupSingleplayer
        /// runs, the timers are forced, and only then is it activated. This way no
        /// SemiAffectZeroGravity update can run on it unsuppressed. It returns null, after
        /// destroying the copy, if any step fails.
        /// </summary>
        private static GameObject InstantiateLocalPresentationAffect(GameObject nativeAffectPrefab, PlayerAvatar playerAvatar, float duration, out string report)
        {
            report = "";

            if (nativeAffectPrefab == null)
            {
                report = "Native affect prefab was null.";
                return null;
            }

            if (playerAvatar == null)
            {
                report = "PlayerAvatar was null.";
                return null;
            }

            // Required up front because SetupSingleplayer takes the tumble object. Without it the
            // presentation copy is not created at all.
            PhysGrabObject targetPhysGrabObject = GetPlayerTumblePhysGrabObject(playerAvatar);
            if (targetPhysGrabObject == null)
            {
                report = "The local player's tumble PhysGrabObject could not be resolved.";
                return null;
            }

            GameObject effectObject = null;
            try
            {
                effectObject = UnityEngine.Object.Instantiate(nativeAffectPrefab, playerAvatar.transform.position, Quaternion.identity);
                effectObject.name = "RTI Fairy - Client Native Zero Gravity Staff Presentation";
                // Deactivated straight after instantiation so that the registration below happens
                // before the copy is activated.
                effectObject.SetActive(false);

                SemiAffect semiAffectTyped = effectObject.GetComponentInChildren<SemiAffect>(true);
                if (semiAffectTyped == null)
                {
                    report = "Instantiated native prefab but could not find a SemiAffect component.\n" +
                        "  Prefab: " + nativeAffectPrefab.name + "\n" +
                        "  Instance: " + effectObject.name;
                    UnityEngine.Object.Destroy(effectObject);
                    return null;
                }

                string registrationReport;
                if (!RegisterPresentationOnlyZeroGravityComponents(effectObject, out registrationReport))
                {
                    report = "The native presentation instance could not be registered before activation.\n" +
                        "  Registration report: " + registrationReport;
                    UnityEngine.Object.Destroy(effectObject);
                    return null;
                }

                // Half the requested duration with a floor of 0.1. For example, duration 10 gives
                // 5, and duration 0.1 (already clamped upstream to 1) would give 0.5.
                float nativeTimer = Math.Max(0.1f, duration * 0.5f);
                try
                {
                    // A direct typed call, unlike the host path's reflective lookup. It takes the
                    // local player's transform, the tumble object, the halved timer and the
                    // avatar.
                    semiAffectTyped.SetupSingleplayer(playerAvatar.transform, targetPhysGrabObject, nativeTimer, playerAvatar);
                }
                catch (Exception setupEx)
                {
                    // Registration already happened, so the IDs are removed before destruction to
                    // keep the skip set from holding IDs of dead components.
                    UnregisterPresentationOnlyZeroGravityComponents(effectObject);
                    report = "SemiAffect.SetupSingleplayer failed for the client-local presentation: " + setupEx.Message;
                    UnityEngine.Object.Destroy(effectObject);
                    return null;
                }

                // Resets timer and timerTotal to the halved value after setup, overriding whatever
                // setup assigned.
                ForceSemiAffectTimerValues(semiAffectTyped, nativeTimer);
                effectObject.SetActive(true);

                report = "Instantiated a client-local native Zero Gravity Staff presentation and invoked SemiAffect.SetupSingleplayer.\n" +
                    "  Prefab: " + nativeAffectPrefab.name + "\n" +
                    "  Instance: " + effectObject.name + "\n" +
                    "  Target PhysGrabObject: " + targetPhysGrabObject.name + "\n" +
                    "  Native timer supplied before SemiAffectZeroGravity.Start doubles it: " + nativeTimer.ToString("0.###") + "\n" +
                    "  Registered presentation-only update suppression before activation: True.";
                return effectObject;
            }
            catch (Exception ex)
            {
                // Any unexpected exception undoes both the registration and the object itself, and
                // the report keeps the full exception text.
                if (effectObject != null)
                {
                    UnregisterPresentationOnlyZeroGravityComponents(effectObject);
                    UnityEngine.Object.Destroy(effectObject);
                }
                report = "Client-local native Fairy presentation instantiation failed: " + ex;
                return null;
            }
        }

        /// <summary>
        /// Host and singleplayer instantiation. It creates the native affect at the avatar's
        /// position, finds its SemiAffect, runs the game's setup through TryInvokeSemiAffectSetup
        /// with half the duration, forces the timers, and makes sure the object is active. It
        /// returns null, after destroying the copy, when SemiAffect is missing, setup fails or
        /// anything throws.
        /// </summary>
        private static GameObject InstantiateNativeAffect(GameObject nativeAffectPrefab, PlayerAvatar playerAvatar, float duration, out string report)
        {
            report = "";

            if (nativeAffectPrefab == null)
            {
                report = "Native affect prefab was null.";
                return null;
            }

            if (playerAvatar == null)
            {
                report = "PlayerAvatar was null.";
                return null;
            }

            GameObject effectObject = null;
            try
            {
                effectObject = UnityEngine.Object.Instantiate(nativeAffectPrefab, playerAvatar.transform.position, Quaternion.identity);
                effectObject.name = "RTI Fairy - Native Zero Gravity Staff Affect";

                Component semiAffect = FindComponentByTypeName(effectObject, SemiAffectTypeName);
                if (semiAffect == null)
                {
                    report = "Instantiated native prefab but could not find a SemiAffect component.\n" +
                        "  Prefab: " + nativeAffectPrefab.name + "\n" +
                        "  Instance: " + effectObject.name;
                    UnityEngine.Object.Destroy(effectObject);
                    return null;
                }

                // The native timer is half the requested duration because
                // SemiAffectZeroGravity.Start doubles it; the lifetime controller
                // adds a 2 second cleanup margin.
                float nativeTimer = Math.Max(0.1f, duration * 0.5f);

                string setupReport;
                // Setup succeeds through the networked or the singleplayer overload, or by forcing
                // fields when a tumble PhysGrabObject exists. Only a forced-field attempt with no
                // tumble object counts as failure.
                if (!TryInvokeSemiAffectSetup(semiAffect, playerAvatar, nativeTimer, out setupReport))
                {
                    report = "SemiAffect setup failed.\n" +
                        "  Native timer supplied: " + nativeTimer.ToString("0.###") + "\n" +
                        "  Setup report: " + setupReport;
                    UnityEngine.Object.Destroy(effectObject);
                    return null;
                }

                // Runs after setup so that the halved timer, at least 0.1, is what timer and
                // timerTotal hold when the object goes active.
                ForceSemiAffectTimerValues(semiAffect, nativeTimer);

                if (!effectObject.activeSelf)
                {
                    effectObject.SetActive(true);
                }

                report = "Instantiated native Zero Gravity Staff affect prefab and invoked SemiAffect setup.\n" +
                    "  Prefab: " + nativeAffectPrefab.name + "\n" +
                    "  Instance: " + effectObject.name + "\n" +
                    "  Native timer supplied before SemiAffectZeroGravity.Start doubles it: " + nativeTimer.ToString("0.###") + "\n" +
                    "  Setup report: " + setupReport;
                return effectObject;
            }
            catch (Exception ex)
            {
                if (effectObject != null)
                {
                    UnityEngine.Object.Destroy(effectObject);
                }
                report = "Native affect instantiation failed: " + ex;
                return null;
            }
        }

        /// <summary>
        /// Tries three ways to point the SemiAffect at the player. First it calls Setup(viewID,
        /// time) when the avatar has a PhotonView with a positive ID. Next it calls
        /// SetupSingleplayer(transform, physGrabObject, time, avatar) when a tumble PhysGrabObject
        /// exists. As a last resort it writes the key fields directly. The report names the path
        /// taken.
        /// </summary>
        private static bool TryInvokeSemiAffectSetup(Component semiAffect, PlayerAvatar playerAvatar, float nativeTimer, out string report)
        {
            report = "";

            if (semiAffect == null)
            {
                report = "SemiAffect component was null.";
                return false;
            }

            if (playerAvatar == null)
            {
                report = "PlayerAvatar was null.";
                return false;
            }

            // Gives 0 when no PhotonView is found on the avatar, its parents or its children,
            // which skips the networked overload.
            int photonViewId = TryGetPhotonViewId(playerAvatar);
            if (photonViewId > 0)
            {
                // The reflective call returns false both when no two-argument Setup exists and
                // when the call throws, so either case falls through to the singleplayer attempt.
                bool setupCalled = TryInvokeRuntimeMethod(semiAffect, "Setup", new object[] { photonViewId, nativeTimer });
                if (setupCalled)
                {
                    report = "Invoked SemiAffect.Setup(viewID, affectTime). ViewID: " + photonViewId + "; affectTime: " + nativeTimer.ToString("0.###") + ".";
                    return true;
                }
            }

            PhysGrabObject targetPhysGrabObject = GetPlayerTumblePhysGrabObject(playerAvatar);
            if (targetPhysGrabObject != null)
            {
                bool singleplayerSetupCalled = TryInvokeRuntimeMethod(semiAffect, "SetupSingleplayer", new object[] { playerAvatar.transform, targetPhysGrabObject, nativeTimer, playerAvatar });
                if (singleplayerSetupCalled)
                {
                    report = "Invoked SemiAffect.SetupSingleplayer(transform, physGrabObject, affectTime, playerAvatar). affectTime: " + nativeTimer.ToString("0.###") + "; target PhysGrabObject: " + targetPhysGrabObject.name + ".";
                    return true;
                }
            }

            // Fallback: force the same key fields the setup methods expect.
            ForceSemiAffectPlayerFields(semiAffect, playerAvatar, targetPhysGrabObject, nativeTimer);
            report = "Could not invoke native SemiAffect setup method; forced key SemiAffect fields by reflection. " +
                "ViewID: " + photonViewId + "; target PhysGrabObject: " + (targetPhysGrabObject == null ? "null" : targetPhysGrabObject.name) + "; affectTime: " + nativeTimer.ToString("0.###") + ".";
            // After forcing fields, success depends only on having a target PhysGrabObject to
            // write into targetPhysGrabObject.
            return targetPhysGrabObject != null;
        }

        /// <summary>
        /// Writes timer values and a fixed set of player and target members onto the SemiAffect by
        /// reflection. Direction is set to up, and the rotation override is set to a LookRotation
        /// along up. setupDone is set true last.
        /// </summary>
        private static void ForceSemiAffectPlayerFields(Component semiAffect, PlayerAvatar playerAvatar, PhysGrabObject targetPhysGrabObject, float nativeTimer)
        {
            if (semiAffect == null || playerAvatar == null)
            {
                return;
            }

            ForceSemiAffectTimerValues(semiAffect, nativeTimer);

            string unused;
            // Missing fields are skipped.
            TrySetRuntimeMemberValue(semiAffect, "playerAvatar", playerAvatar, out unused);
            TrySetRuntimeMemberValue(semiAffect, "targetPlayerAvatar", playerAvatar, out unused);
            TrySetRuntimeMemberValue(semiAffect, "targetTransform", playerAvatar.transform, out unused);
            TrySetRuntimeMemberValue(semiAffect, "targetPhysGrabObject", targetPhysGrabObject, out unused);
            TrySetRuntimeMemberValue(semiAffect, "direction", Vector3.up, out unused);
            TrySetRuntimeMemberValue(semiAffect, "positionOfOriginalAreaOfEffect", playerAvatar.transform.position, out unused);
            TrySetRuntimeMemberValue(semiAffect, "overrideTransformRotation", true, out unused);
            TrySetRuntimeMemberValue(semiAffect, "overrideRotation", Quaternion.LookRotation(Vector3.up), out unused);
            TrySetRuntimeMemberValue(semiAffect, "setupDone", true, out unused);
        }

        /// <summary>
        /// Convenience form that sets timer and timerTotal to the same value.
        /// </summary>
        private static void ForceSemiAffectTimerValues(Component semiAffect, float nativeTimer)
        {
            ForceSemiAffectTimerValues(semiAffect, nativeTimer, nativeTimer);
        }

        /// <summary>
        /// Writes the SemiAffect's timer and timerTotal members by reflection, with clamping. timer
        /// is at least 0.1, and timerTotal is at least the clamped timer. For example, (0.05, 0.05)
        /// becomes 0.1 and 0.1, and (3, 2) becomes 3 and 3. Members that do not exist are skipped.
        /// </summary>
        private static void ForceSemiAffectTimerValues(Component semiAffect, float timer, float timerTotal)
        {
            if (semiAffect == null)
            {
                return;
            }

            float safeTimer = Math.Max(0.1f, timer);
            float safeTimerTotal = Math.Max(safeTimer, timerTotal);

            string unused;
            TrySetRuntimeMemberValue(semiAffect, "timer", safeTimer, out unused);
            TrySetRuntimeMemberValue(semiAffect, "timerTotal", safeTimerTotal, out unused);
        }

        /// <summary>
        /// Looks for a PhotonView on the avatar, then its parents, then its children including
        /// inactive ones, and returns the first one's ViewID, or 0 when none exists.
        /// </summary>
        private static int TryGetPhotonViewId(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return 0;
            }

            PhotonView view = playerAvatar.GetComponent<PhotonView>();
            if (view == null)
            {
                view = playerAvatar.GetComponentInParent<PhotonView>();
            }
            if (view == null)
            {
                view = playerAvatar.GetComponentInChildren<PhotonView>(true);
            }

            return view == null ? 0 : view.ViewID;
        }

        /// <summary>
        /// Finds the PhysGrabObject used as the zero-gravity target. It reads the avatar's tumble
        /// member and then that object's physGrabObject member, which may hold the component or a
        /// GameObject carrying it. Failing that, it falls back to the first PhysGrabObject anywhere
        /// under the avatar, including inactive children.
        /// </summary>
        private static PhysGrabObject GetPlayerTumblePhysGrabObject(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return null;
            }

            object tumble = GetRuntimeMemberObject(playerAvatar, "tumble");
            if (tumble != null)
            {
                object memberValue = GetRuntimeMemberObject(tumble, "physGrabObject");
                PhysGrabObject fromField = memberValue as PhysGrabObject;
                if (fromField != null)
                {
                    return fromField;
                }

                GameObject fromFieldGameObject = memberValue as GameObject;
                if (fromFieldGameObject != null)
                {
                    PhysGrabObject fromGameObject = fromFieldGameObject.GetComponent<PhysGrabObject>();
                    if (fromGameObject != null)
                    {
                        return fromGameObject;
                    }
                }
            }

            return playerAvatar.GetComponentInChildren<PhysGrabObject>(true);
        }

        /// <summary>
        /// Returns the first component under root, including inactive children, whose runtime type
        /// name or full name matches typeName ignoring case. It returns null for null or blank
        /// input, for enumeration failure or when there is no match. The search order follows
        /// GetComponentsInChildren.
        /// </summary>
        private static Component FindComponentByTypeName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components;
            try
            {
                components = root.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return null;
            }

            foreach (Component candidate in components)
            {
                if (candidate == null)
                {
                    continue;
                }

                Type type = candidate.GetType();
                if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a field or property by name from the runtime type upward through its base types,
        /// covering public, non-public, instance and static members. On each level a field is tried
        /// before a property. A member that exists but throws when read is passed over, and null is
        /// returned when nothing can be read.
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
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    try
                    {
                        // Static fields are read with a null target, as reflection requires for
                        // static members.
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch { }
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        return property.GetValue(getter != null && getter.IsStatic ? null : target);
                    }
                    catch { }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Writes a value into the first field, or writable property, with this name, searching
        /// from the runtime type up through its bases. The value is converted to the member's type
        /// first. A conversion or set failure stops the search at that member and returns false
        /// with the exception message, without trying base types.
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
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    try
                    {
                        object converted = ConvertRuntimeValue(value, field.FieldType);
                        field.SetValue(field.IsStatic ? null : target, converted);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property != null && property.CanWrite)
                {
                    try
                    {
                        object converted = ConvertRuntimeValue(value, property.PropertyType);
                        MethodInfo setter = property.GetSetMethod(true);
                        property.SetValue(setter != null && setter.IsStatic ? null : target, converted);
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
        /// Invokes the first method, in reflection order, whose name matches ignoring case and
        /// whose parameter count equals the argument count. Arguments are converted to the
        /// parameter types first. Any exception, from conversion or from the method itself, returns
        /// false, and once one is thrown no further overloads are tried.
        /// </summary>
        private static bool TryInvokeRuntimeMethod(object target, string methodName, params object[] args)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            try
            {
                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (MethodInfo method in methods)
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    // Overloads are chosen by count only. A method with the right count but wrong
                    // parameter types reaches the conversion step and fails there.
                    if (parameters.Length != args.Length)
                    {
                        continue;
                    }

                    object[] convertedArgs = new object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        convertedArgs[i] = ConvertRuntimeValue(args[i], parameters[i].ParameterType);
                    }

                    // Returns true on the first successful call, whatever the method itself
                    // returned.
                    method.Invoke(method.IsStatic ? null : target, convertedArgs);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Converts a value for a reflective set or call. A null becomes the default of a value
        /// type (for example 0 for float) or stays null. Assignable values pass through unchanged,
        /// and float, double, int and bool go through System.Convert. Everything else goes to
        /// Convert.ChangeType, which throws for incompatible types; callers catch that.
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

            // For example, a boxed double 2.5 passed for a float parameter becomes 2.5f here.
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

            if (targetType == typeof(Vector3) && value is Vector3)
            {
                return (Vector3)value;
            }

            if (targetType == typeof(Quaternion) && value is Quaternion)
            {
                return (Quaternion)value;
            }

            // The Vector3 and Quaternion branches above are reached only for values of those exact
            // types. Any other mismatch ends here.
            return Convert.ChangeType(value, targetType);
        }
    }
}
