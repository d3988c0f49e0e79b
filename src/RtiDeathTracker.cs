/*
 * Works out which triggered record, and so which user and command, caused a player's death, and
 * reports it. HurtWithCause wraps every hurt call: it resolves the damage cause to a GameObject
 * and asks TriggerAttributionManager for that object's record. It also keeps per-player state for
 * recent enemy tumbles, Vortex exposures and soft-event exposures. When a killing blow has no
 * record of its own, those three are tried in that order as fallbacks. A reported death is
 * deduplicated by a death event ID and a per-PlayerHealth cooldown, then logged, cached for
 * TryGetViewerDeathAttribution, broadcast when it was detected locally, and shown as a delayed
 * message. Every shared dictionary is read and written only inside lock(DeathReportLock); player
 * flags are read by reflection on member names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Every member is static, so the dictionaries below are shared by all players and all callers
    /// for the life of the process. Public methods take the lock only around dictionary work. They
    /// never hold it while calling PlayerHealth.Hurt, logging or starting the message coroutine.
    /// </summary>
    public static class RtiDeathTracker
    {
        /// <summary>
        /// A snapshot of one reported death, kept so the in-level death scan can later ask who
        /// caused it. RememberDeathAttributionForScanMessage stores the same instance under the
        /// actor number and under the name key, so both maps refer to one object.
        /// </summary>
        private sealed class RecentPlayerDeathAttribution
        {
            /// <summary>
            /// Always holds a clone made by CloneAttributionRecord, never the caller's instance.
            /// Later edits to the source record do not change what the scan reports.
            /// </summary>
            public TriggerAttributionRecord Record { get; set; } = null!;
            public int DeadActorNumber { get; set; }
            public string DeadPlayerName { get; set; } = "";
            public Vector3 DeathPosition { get; set; }
            /// <summary>
            /// UTC time of storage; CleanupExpiredDeathScanAttributionState drops the entry once it
            /// is more than DeathScanAttributionMemoryDuration (30 minutes) old.
            /// </summary>
            public DateTime RecordedAtUtc { get; set; }
        }
        /// <summary>
        /// The one lock for every dictionary in this class, whichever clock that dictionary uses.
        /// Cleanup helpers do not lock on their own, so they must only be called while this lock is
        /// held.
        /// </summary>
        private static readonly object DeathReportLock = new();
        /// <summary>
        /// Maps a PlayerHealth Unity instance ID to the UTC time ShouldReportDeath last allowed a
        /// report for it. This drives the 10-second cooldown, and entries are pruned only once the
        /// map holds more than 64 of them.
        /// </summary>
        private static readonly Dictionary<int, DateTime> LastDeathReportByPlayerHealthId = [];
        /// <summary>
        /// Death event IDs from BuildDeathEventId, each with the UTC time it was first processed,
        /// compared case-insensitively. Locally detected and network-synced deaths share this map,
        /// so whichever path sees a death first wins and the other is skipped.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ProcessedDeathEventIds = new(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scan-message cache keyed by Photon actor number. Only actor numbers above zero are ever
        /// stored.
        /// </summary>
        private static readonly Dictionary<int, RecentPlayerDeathAttribution> RecentDeathAttributionByActorNumber = [];
        /// <summary>
        /// Scan-message cache keyed by the sanitized player name from
        /// BuildDeathAttributionPlayerNameKey, so "Bob Smith" and "bobsmith" share one entry.
        /// </summary>
        private static readonly Dictionary<string, RecentPlayerDeathAttribution> RecentDeathAttributionByPlayerName = new(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last isActuallyDead value ObservePlayerLifeState saw for each "actor:", "name:" or
        /// "avatar:" key. A stored true followed by a false call is what counts as a transition
        /// back to alive.
        /// </summary>
        private static readonly Dictionary<string, bool> LastObservedDeadStateByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used only as the number of seconds that an attributed or independent hit blocks Vortex
        /// fallback for the victim in HurtWithCause.
        /// </summary>
        private const float DefaultVortexDeathAttributionWindowSeconds = 5f;
        /// <summary>
        /// Realtime seconds a tumble attribution stays valid after the player was last seen
        /// tumbling. Each observation of tumbling restarts this grace period.
        /// </summary>
        private const float EnemyTumbleRecoveryAttributionSeconds = 3f;

        /// <summary>
        /// A second death of the same PlayerHealth within 10 seconds of an allowed report is
        /// ignored by ShouldReportDeath.
        /// </summary>
        private static readonly TimeSpan DeathReportCooldown = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long a processed death event ID blocks duplicates. After 60 seconds the same ID
        /// would be treated as a new death.
        /// </summary>
        private static readonly TimeSpan DeathEventMemoryDuration = TimeSpan.FromSeconds(60);
        /// <summary>
        /// How long a reported death stays available to TryGetViewerDeathAttribution unless
        /// ObservePlayerLifeState clears it earlier.
        /// </summary>
        private static readonly TimeSpan DeathScanAttributionMemoryDuration = TimeSpan.FromMinutes(30);

        /// <summary>
        /// A pending Vortex exposure. Its times are in Time.time (scaled game time), and it only
        /// counts as a cause while now − LastAffectedTime ≤ ExpireAfterSeconds.
        /// </summary>
        private sealed class RecentVortexExposure
        {
            public TriggerAttributionRecord Record { get; set; } = null!;
            public float LastAffectedTime { get; set; }
            public float ExpireAfterSeconds { get; set; }
        }

        /// <summary>
        /// At most one exposure per player key from BuildVortexPlayerKey. Each new registration
        /// replaces the old one and so restarts its window.
        /// </summary>
        private static readonly Dictionary<string, RecentVortexExposure> RecentVortexExposureByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Time.time until which Vortex exposures for a player are ignored on registration and
        /// refused on lookup. SuppressVortexAttributionForPlayer sets it when some other attributed
        /// damage source hits.
        /// </summary>
        private static readonly Dictionary<string, float> VortexAttributionSuppressedUntilByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Same shape and clock as RecentVortexExposure, but for the soft events listed in
        /// IsSoftAttributionEventCommand.
        /// </summary>
        private sealed class RecentSoftEventExposure
        {
            public TriggerAttributionRecord Record { get; set; } = null!;
            public float LastAffectedTime { get; set; }
            public float ExpireAfterSeconds { get; set; }
        }

        /// <summary>
        /// One soft-event exposure per player key; a newer one replaces the older.
        /// </summary>
        private static readonly Dictionary<string, RecentSoftEventExposure> RecentSoftEventExposureByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Time.time until which soft-event exposures for a player are ignored.
        /// SuppressSoftEventAttributionForPlayer sets it.
        /// </summary>
        private static readonly Dictionary<string, float> SoftEventAttributionSuppressedUntilByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A two-phase record of an attributed enemy hit, with all times in
        /// Time.realtimeSinceStartup. Before tumbling is seen, the entry lives until
        /// AwaitTumbleUntilRealtime. Once ObservedTumbling is true, it lives until
        /// GraceExpireAtRealtime, which moves forward each time tumbling is seen again.
        /// </summary>
        private sealed class RecentEnemyTumbleAttribution
        {
            public TriggerAttributionRecord Record { get; set; } = null!;
            public float AwaitTumbleUntilRealtime { get; set; }
            public float GraceExpireAtRealtime { get; set; }
            public float LastObservedTumblingRealtime { get; set; }
            public bool ObservedTumbling { get; set; }
            /// <summary>
            /// Name of the HurtCollider's GameObject, kept only for the reason text when the entry
            /// is used.
            /// </summary>
            public string CauseName { get; set; } = "";
        }

        private static readonly Dictionary<string, RecentEnemyTumbleAttribution> RecentEnemyTumbleAttributionByPlayerKey = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matching trims the command and lowercases it, so " EventFan " counts but "event fan"
        /// does not. Null or blank input returns false. "eventvortex" is absent from the list
        /// because Vortex has its own exposure path.
        /// </summary>
        public static bool IsSoftAttributionEventCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            string normalized = command.Trim().ToLowerInvariant();

            return normalized == "eventfan"
                || normalized == "eventhypnosis"
                || normalized == "eventmoshpit"
                || normalized == "eventspeed"
                || normalized == "eventspiderjar"
                || normalized == "eventteleport"
                || normalized == "eventtether"
                || normalized == "eventzerogravity"
                || normalized == "eventdiscombobulate";
        }

        /// <summary>
        /// Records that a player was just affected by a soft event, so a death soon after can be
        /// charged to it. Nothing is stored unless the record's Command or Effect is one of the
        /// soft events.
        /// </summary>
        public static void RegisterSoftEventExposure(
            PlayerAvatar playerAvatar,
            TriggerAttributionRecord record,
            float windowSeconds)
        {
            if (playerAvatar == null || record == null)
            {
                return;
            }

            if (!IsSoftAttributionEventCommand(record.Command)
                && !IsSoftAttributionEventCommand(record.Effect))
            {
                return;
            }

            // The key comes from the avatar alone: "actor:N" when the avatar's PhotonView owner
            // number is above zero, otherwise "avatar:<instance id>".
            string? playerKey = BuildVortexPlayerKey(playerAvatar, null);
            if (string.IsNullOrWhiteSpace(playerKey))
            {
                return;
            }

            float now = Time.time;
            // Clamps the window so zero or negative values still give 0.1 seconds, e.g. a window
            // of −2 becomes 0.1.
            windowSeconds = Math.Max(0.1f, windowSeconds);

            lock (DeathReportLock)
            {
                // Purges expired exposures and suppressions first, so a suppression whose time has
                // passed no longer blocks this registration.
                CleanupExpiredSoftEventAttributionState(now);

                // While another attributed hit has suppressed soft events for this player, new
                // exposures are dropped, not queued for later.
                if (SoftEventAttributionSuppressedUntilByPlayerKey.TryGetValue(
                        playerKey,
                        out float suppressedUntil)
                    && now < suppressedUntil)
                {
                    return;
                }

                // Changing Category on the clone leaves the caller's record untouched. Because
                // "event-soft" is neither "enemy" nor "event", BuildDeathMessage uses its generic
                // "X got Y killed with Z" form for these deaths.
                TriggerAttributionRecord recordClone = CloneAttributionRecord(record)!;
                recordClone.Category = "event-soft";

                // Overwrites any earlier exposure, so calling this every frame keeps pushing
                // LastAffectedTime forward and the window keeps running from the latest contact.
                RecentSoftEventExposureByPlayerKey[playerKey] = new RecentSoftEventExposure
                {
                    Record = recordClone,
                    LastAffectedTime = now,
                    ExpireAfterSeconds = windowSeconds
                };
            }
        }

        /// <summary>
        /// Works like RegisterSoftEventExposure, except that any record is accepted and its
        /// Category is left unchanged.
        /// </summary>
        public static void RegisterVortexExposure(
            PlayerAvatar playerAvatar,
            TriggerAttributionRecord record,
            float windowSeconds)
        {
            if (playerAvatar == null || record == null)
            {
                return;
            }

            string? playerKey = BuildVortexPlayerKey(playerAvatar, null);
            if (string.IsNullOrWhiteSpace(playerKey))
            {
                return;
            }

            float now = Time.time;
            // Zero or negative windows become 0.1 seconds, as in the soft-event path.
            windowSeconds = Math.Max(0.1f, windowSeconds);

            lock (DeathReportLock)
            {
                CleanupExpiredVortexAttributionState(now);

                if (VortexAttributionSuppressedUntilByPlayerKey.TryGetValue(
                        playerKey,
                        out float suppressedUntil)
                    && now < suppressedUntil)
                {
                    return;
                }

                // Stores a clone, so the record later returned by TryGetRecentVortexExposure does
                // not share an instance with the caller's.
                RecentVortexExposureByPlayerKey[playerKey] = new RecentVortexExposure
                {
                    Record = CloneAttributionRecord(record)!,
                    LastAffectedTime = now,
                    ExpireAfterSeconds = windowSeconds
                };
            }
        }

        /// <summary>
        /// Looks up a Vortex exposure that is still valid for the dying player and returns a fresh
        /// clone of its record. The reason text feeds the HurtWithCause logs. The key is rebuilt
        /// from the PlayerHealth, so it only matches a registration when the resolved avatar gives
        /// the same actor or avatar key.
        /// </summary>
        private static bool TryGetRecentVortexExposure(
            PlayerHealth playerHealth,
            out TriggerAttributionRecord? record,
            out string reason)
        {
            record = null;
            reason = "";

            if (playerHealth == null)
            {
                reason = "PlayerHealth was null.";
                return false;
            }

            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            // When no avatar resolves, the key falls back to "health:<id>", which no registration
            // produces, so the lookup then finds nothing.
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                reason = "Could not resolve player key.";
                return false;
            }

            float now = Time.time;

            lock (DeathReportLock)
            {
                // Runs the cleanup first, so an ended suppression is gone before it is checked.
                CleanupExpiredVortexAttributionState(now);

                if (VortexAttributionSuppressedUntilByPlayerKey.TryGetValue(
                        playerKey,
                        out float suppressedUntil)
                    && now < suppressedUntil)
                {
                    reason = "Vortex attribution was suppressed by another attributed damage source.";
                    return false;
                }

                if (!RecentVortexExposureByPlayerKey.TryGetValue(
                        playerKey,
                        out RecentVortexExposure? exposure))
                {
                    reason = "No recent Vortex exposure was found.";
                    return false;
                }

                // Example: exposure at Time.time 10.0 with a 5-second window. A death at 14.2
                // gives elapsed 4.2 and matches. Exactly 15.0 still matches, because only elapsed
                // greater than the window counts as expired.
                float elapsed = now - exposure.LastAffectedTime;

                if (elapsed > exposure.ExpireAfterSeconds)
                {
                    RecentVortexExposureByPlayerKey.Remove(playerKey);
                    reason = "Recent Vortex exposure expired.";
                    return false;
                }

                // The stored record is cloned again, so callers can change the result without
                // affecting the cached exposure.
                record = CloneAttributionRecord(exposure.Record);

                reason = "recent Vortex exposure "
                    + elapsed.ToString("0.00")
                    + "s ago, window "
                    + exposure.ExpireAfterSeconds.ToString("0.00")
                    + "s";

                return true;
            }
        }
        /// <summary>
        /// Clears the player's current Vortex exposure and refuses new ones for suppressSeconds (at
        /// least 0.1). A direct hit from another source therefore takes over from an earlier Vortex
        /// as the likely cause.
        /// </summary>
        private static void SuppressVortexAttributionForPlayer(
            PlayerHealth playerHealth,
            float suppressSeconds)
        {
            if (playerHealth == null)
            {
                return;
            }

            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                return;
            }

            suppressSeconds = Math.Max(0.1f, suppressSeconds);
            float now = Time.time;

            lock (DeathReportLock)
            {
                // Removing the exposure as well as adding the suppression means a Vortex touched
                // before this hit can never be the fallback. This holds even after the suppression
                // ends.
                RecentVortexExposureByPlayerKey.Remove(playerKey);
                VortexAttributionSuppressedUntilByPlayerKey[playerKey] = now + suppressSeconds;
            }
        }
        /// <summary>
        /// The soft-event version of TryGetRecentVortexExposure: same key resolution, cleanup,
        /// suppression check and window test. The reason text uses the record's DisplayName when it
        /// has one.
        /// </summary>
        private static bool TryGetRecentSoftEventExposure(
            PlayerHealth playerHealth,
            out TriggerAttributionRecord? record,
            out string reason)
        {
            record = null;
            reason = "";

            if (playerHealth == null)
            {
                reason = "PlayerHealth was null.";
                return false;
            }

            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                reason = "Could not resolve player key.";
                return false;
            }

            float now = Time.time;

            lock (DeathReportLock)
            {
                CleanupExpiredSoftEventAttributionState(now);

                if (SoftEventAttributionSuppressedUntilByPlayerKey.TryGetValue(
                        playerKey,
                        out float suppressedUntil)
                    && now < suppressedUntil)
                {
                    reason = "Soft event attribution was suppressed by another attributed damage source.";
                    return false;
                }

                if (!RecentSoftEventExposureByPlayerKey.TryGetValue(
                        playerKey,
                        out RecentSoftEventExposure? exposure))
                {
                    reason = "No recent soft event exposure was found.";
                    return false;
                }

                float elapsed = now - exposure.LastAffectedTime;

                if (elapsed > exposure.ExpireAfterSeconds)
                {
                    RecentSoftEventExposureByPlayerKey.Remove(playerKey);
                    reason = "Recent soft event exposure expired.";
                    return false;
                }

                // The "!" is sound here because the stored record is non-null and the clone only
                // returns null for null input.
                record = CloneAttributionRecord(exposure.Record)!;

                reason = "recent "
                    + (string.IsNullOrWhiteSpace(record.DisplayName) ? "soft event" : record.DisplayName)
                    + " exposure "
                    + elapsed.ToString("0.00")
                    + "s ago, window "
                    + exposure.ExpireAfterSeconds.ToString("0.00")
                    + "s";

                return true;
            }
        }

        /// <summary>
        /// Clears and blocks soft-event attribution for the player, in the same way
        /// SuppressVortexAttributionForPlayer does for Vortex.
        /// </summary>
        private static void SuppressSoftEventAttributionForPlayer(
            PlayerHealth playerHealth,
            float suppressSeconds)
        {
            if (playerHealth == null)
            {
                return;
            }

            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                return;
            }

            suppressSeconds = Math.Max(0.1f, suppressSeconds);
            float now = Time.time;

            lock (DeathReportLock)
            {
                RecentSoftEventExposureByPlayerKey.Remove(playerKey);
                SoftEventAttributionSuppressedUntilByPlayerKey[playerKey] = now + suppressSeconds;
            }
        }

        /// <summary>
        /// Keys are collected in one pass and removed in a second, because removing from a
        /// Dictionary while enumerating it throws. Null entries are dropped too. A suppression ends
        /// when now ≥ its time, which matches the strict now &lt; check in the lookups.
        /// </summary>
        private static void CleanupExpiredSoftEventAttributionState(float now)
        {
            List<string> expiredKeys = [];

            foreach (KeyValuePair<string, RecentSoftEventExposure> pair in RecentSoftEventExposureByPlayerKey)
            {
                RecentSoftEventExposure exposure = pair.Value;

                if (exposure == null || now - exposure.LastAffectedTime > exposure.ExpireAfterSeconds)
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredKeys)
            {
                RecentSoftEventExposureByPlayerKey.Remove(key);
            }

            List<string> expiredSuppressionKeys = [];

            foreach (KeyValuePair<string, float> pair in SoftEventAttributionSuppressedUntilByPlayerKey)
            {
                if (now >= pair.Value)
                {
                    expiredSuppressionKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredSuppressionKeys)
            {
                SoftEventAttributionSuppressedUntilByPlayerKey.Remove(key);
            }
        }

        /// <summary>
        /// The Vortex counterpart of CleanupExpiredSoftEventAttributionState, with the same
        /// two-pass removal and the same expiry tests.
        /// </summary>
        private static void CleanupExpiredVortexAttributionState(float now)
        {
            List<string> expiredExposureKeys = [];

            foreach (KeyValuePair<string, RecentVortexExposure> pair in RecentVortexExposureByPlayerKey)
            {
                RecentVortexExposure exposure = pair.Value;

                if (exposure == null || now - exposure.LastAffectedTime > exposure.ExpireAfterSeconds)
                {
                    expiredExposureKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredExposureKeys)
            {
                RecentVortexExposureByPlayerKey.Remove(key);
            }

            List<string> expiredSuppressionKeys = [];

            foreach (KeyValuePair<string, float> pair in VortexAttributionSuppressedUntilByPlayerKey)
            {
                if (now >= pair.Value)
                {
                    expiredSuppressionKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredSuppressionKeys)
            {
                VortexAttributionSuppressedUntilByPlayerKey.Remove(key);
            }
        }

        /// <summary>
        /// Builds the per-player key shared by the Vortex, soft-event and tumble maps, in priority
        /// order "actor:N", "avatar:&lt;id&gt;", "health:&lt;id&gt;". It returns "" rather than
        /// null when neither object is given, so callers test with IsNullOrWhiteSpace. Example: an
        /// avatar owned by actor 3 gives "actor:3".
        /// </summary>
        private static string BuildVortexPlayerKey(
            PlayerAvatar? playerAvatar,
            PlayerHealth? playerHealth)
        {
            if (playerAvatar != null)
            {
                int actorNumber = GetPlayerActorNumber(playerAvatar);

                // GetPlayerActorNumber returns 0 when no PhotonView is found or reading it throws.
                // That case falls through to the avatar instance ID.
                if (actorNumber > 0)
                {
                    return "actor:" + actorNumber;
                }

                return "avatar:" + playerAvatar.GetInstanceID();
            }

            if (playerHealth != null)
            {
                return "health:" + playerHealth.GetInstanceID();
            }

            return "";
        }

        /// <summary>
        /// True when either Command or Effect equals "eventvortex", ignoring case; null records
        /// give false. HurtWithCause uses this so a hit coming from the Vortex itself does not
        /// suppress Vortex fallback.
        /// </summary>
        private static bool IsVortexAttribution(TriggerAttributionRecord? record)
        {
            if (record == null)
            {
                return false;
            }

            return string.Equals(
                       record.Command,
                       "eventvortex",
                       StringComparison.OrdinalIgnoreCase)
                   || string.Equals(
                       record.Effect,
                       "eventvortex",
                       StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Registers an enemy tumble from a HurtCollider and the argument array of its player-hurt
        /// call. Nothing happens unless the collider resolves to an attributed cause object. The
        /// victim is taken from the arguments, or else from the collider's reflected
        /// onImpactPlayerAvatar member. A success log is written only when extended logging is on.
        /// </summary>
        public static void RegisterEnemyTumbleFromHurtCollider(HurtCollider? hurtCollider, object?[]? args)
        {
            if (hurtCollider == null)
            {
                return;
            }

            // The climb toward EnemyParent or PhysGrabObject happens inside TryResolveCauseObject.
            // The discarded output is the cause type, which is not needed here.
            if (!TryResolveCauseObject(hurtCollider, out UnityEngine.GameObject? causeObject, out _, out string causeName))
            {
                return;
            }

            if (causeObject == null
                || !TriggerAttributionManager.TryGetAttribution(causeObject, out TriggerAttributionRecord? record)
                || record == null)
            {
                return;
            }

            PlayerHealth? playerHealth = TryResolvePlayerHealthFromHurtColliderImpact(hurtCollider, args);

            // A victim that DidPlayerDie already counts as dead gets no tumble entry.
            if (playerHealth == null || DidPlayerDie(playerHealth))
            {
                return;
            }

            // Failure covers records whose Category is not "enemy" and colliders with no tumble
            // settings. Both are silent apart from the report text, which is discarded here.
            if (!RegisterEnemyTumbleAttribution(playerHealth, hurtCollider, record, out string report))
            {
                return;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI enemy tumble attribution confirmed after HurtCollider.PlayerHurt."
                    + "\n  User: " + record.User
                    + "\n  Display Name: " + record.DisplayName
                    + "\n  Trigger ID: " + record.TriggerId
                    + "\n  Cause: " + causeName
                    + "\n  Details: " + report);
            }
        }

        /// <summary>
        /// Advances a player's tumble attribution from the live tumble state; it does nothing when
        /// the player has no entry. Example: a hit at realtime 100 with tumbleTime 1 waits until
        /// 101.5. If tumbling is seen from 100.4 to 102.0, grace runs to 105.0, so a death at 104
        /// is charged to the enemy and one at 105.1 is not.
        /// </summary>
        public static void ObservePlayerTumbleState(
            PlayerAvatar? playerAvatar,
            int actorNumber)
        {
            if (playerAvatar == null)
            {
                return;
            }

            // A positive actorNumber from the caller builds "actor:N" directly, the same text
            // BuildVortexPlayerKey would give. Only otherwise is the avatar looked up.
            string? playerKey = actorNumber > 0
                ? "actor:" + actorNumber
                : BuildVortexPlayerKey(playerAvatar, null);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                return;
            }

            // Uses realtimeSinceStartup, as every tumble field does, so time scale does not
            // stretch the windows. Comparing these fields against Time.time values would give
            // wrong results.
            float now = Time.realtimeSinceStartup;
            bool isTumbling = IsPlayerCurrentlyTumbling(playerAvatar);

            lock (DeathReportLock)
            {
                // This player's own entry is left out of the general cleanup so the decision below
                // uses the current tumble state. Otherwise an entry whose grace had just run out
                // would be deleted while the player is tumbling again.
                CleanupExpiredEnemyTumbleAttributionState(now, playerKey);

                if (!RecentEnemyTumbleAttributionByPlayerKey.TryGetValue(
                        playerKey,
                        out RecentEnemyTumbleAttribution? attribution))
                {
                    return;
                }

                // Still tumbling moves the grace end to now + 3 seconds, so the window is measured
                // from the last tumbling frame and not from the hit.
                if (isTumbling)
                {
                    attribution.ObservedTumbling = true;
                    attribution.LastObservedTumblingRealtime = now;
                    attribution.GraceExpireAtRealtime =
                        now + EnemyTumbleRecoveryAttributionSeconds;

                    return;
                }

                // Tumbling was never seen: the entry waits for it until the await deadline and is
                // then dropped.
                if (!attribution.ObservedTumbling)
                {
                    if (now >= attribution.AwaitTumbleUntilRealtime)
                    {
                        RecentEnemyTumbleAttributionByPlayerKey.Remove(playerKey);
                    }

                    return;
                }

                // Tumbling was seen and has stopped: the entry is dropped once the 3-second
                // recovery grace is over.
                if (now >= attribution.GraceExpireAtRealtime)
                {
                    RecentEnemyTumbleAttributionByPlayerKey.Remove(playerKey);
                }
            }
        }

        /// <summary>
        /// Each argument is tried in order and the first one that resolves to a PlayerHealth is
        /// used. Only when none does is the collider's reflected onImpactPlayerAvatar member used.
        /// </summary>
        private static PlayerHealth? TryResolvePlayerHealthFromHurtColliderImpact(
            HurtCollider hurtCollider,
            object?[]? args)
        {
            if (args != null)
            {
                foreach (object? value in args)
                {
                    PlayerHealth? playerHealth = TryResolvePlayerHealthFromImpactObject(value);
                    if (playerHealth != null)
                    {
                        return playerHealth;
                    }
                }
            }

            object? cachedImpactPlayer = GetReflectedMemberValue(
                hurtCollider,
                "onImpactPlayerAvatar");

            return TryResolvePlayerHealthFromImpactObject(cachedImpactPlayer);
        }

        /// <summary>
        /// Turns an arbitrary hit argument into a PlayerHealth. A PlayerHealth is returned
        /// directly. Any other Component is searched on itself, then its parents, then its children
        /// including inactive ones. Then a PlayerAvatar is looked for and searched the same way,
        /// with a reflected "playerHealth" member as the last resort.
        /// </summary>
        private static PlayerHealth? TryResolvePlayerHealthFromImpactObject(object? value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is PlayerHealth playerHealth)
            {
                return playerHealth;
            }

            PlayerAvatar? playerAvatar = value as PlayerAvatar;

            // The component search runs only when the value is a Component but not already a
            // PlayerAvatar. A PlayerAvatar skips straight to the avatar-based search below.
            if (playerAvatar == null && value is Component component)
            {
                try
                {
                    playerHealth = component.GetComponent<PlayerHealth>();
                    if (playerHealth != null)
                    {
                        return playerHealth;
                    }

                    playerHealth = component.GetComponentInParent<PlayerHealth>();
                    if (playerHealth != null)
                    {
                        return playerHealth;
                    }

                    playerHealth = component.GetComponentInChildren<PlayerHealth>(true);
                    if (playerHealth != null)
                    {
                        return playerHealth;
                    }

                    playerAvatar = component.GetComponent<PlayerAvatar>();

                    if (playerAvatar == null)
                    {
                        playerAvatar = component.GetComponentInParent<PlayerAvatar>();
                    }

                    if (playerAvatar == null)
                    {
                        playerAvatar = component.GetComponentInChildren<PlayerAvatar>(true);
                    }
                }
                catch
                {
                    // SAFETY: PUN/Unity can throw if the victim object is being destroyed during a hit.
                }
            }

            // Reaches plain objects and components without a match through a reflected
            // "playerAvatar" member. Values that are not PlayerAvatar give null.
            if (playerAvatar == null)
            {
                object? avatarValue = GetReflectedMemberValue(value, "playerAvatar");
                playerAvatar = avatarValue as PlayerAvatar;
            }

            if (playerAvatar == null)
            {
                return null;
            }

            // Mirrors the component search, this time starting from the avatar.
            try
            {
                playerHealth = playerAvatar.GetComponent<PlayerHealth>();
                if (playerHealth != null)
                {
                    return playerHealth;
                }

                playerHealth = playerAvatar.GetComponentInParent<PlayerHealth>();
                if (playerHealth != null)
                {
                    return playerHealth;
                }

                playerHealth = playerAvatar.GetComponentInChildren<PlayerHealth>(true);
                if (playerHealth != null)
                {
                    return playerHealth;
                }
            }
            catch
            {
                // SAFETY: PUN/Unity can throw if the victim object is being destroyed during a hit.
            }

            // The last fallback; it returns null unless the reflected member really holds a
            // PlayerHealth.
            object? healthValue = GetReflectedMemberValue(playerAvatar, "playerHealth");
            return healthValue as PlayerHealth;
        }

        /// <summary>
        /// Creates or replaces the tumble entry for a player hit by an attributed enemy
        /// HurtCollider. It returns false with a reason when data is null, when the record's
        /// Category is not "enemy" ignoring case, when the collider has no tumble settings, or when
        /// no player key resolves. On success, reason carries the collider's tumble report.
        /// </summary>
        private static bool RegisterEnemyTumbleAttribution(
            PlayerHealth playerHealth,
            HurtCollider hurtCollider,
            TriggerAttributionRecord record,
            out string reason)
        {
            reason = "";

            if (playerHealth == null || hurtCollider == null || record == null)
            {
                reason = "Required tumble attribution data was null.";
                return false;
            }

            if (!string.Equals(record.Category, "enemy", StringComparison.OrdinalIgnoreCase))
            {
                reason = "The attributed HurtCollider was not registered as an enemy.";
                return false;
            }

            if (!IsTumbleCapableHurtCollider(hurtCollider, out float tumbleTime, out string tumbleReport))
            {
                reason = tumbleReport;
                return false;
            }

            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                reason = "Could not resolve the tumbled player's attribution key.";
                return false;
            }

            float now = Time.realtimeSinceStartup;
            // A player already tumbling when hit starts in the observed phase, with grace running
            // from now. That is the same state ObservePlayerTumbleState would have set.
            bool alreadyTumbling = playerAvatar != null && IsPlayerCurrentlyTumbling(playerAvatar);
            // The wait for a tumble is the collider's tumble time plus 0.5, clamped to 1–5
            // seconds. Examples: tumbleTime 0 gives 1, 2 gives 2.5, 10 gives 5.
            float awaitSeconds = Mathf.Clamp(tumbleTime + 0.5f, 1f, 5f);

            RecentEnemyTumbleAttribution attribution =
                new RecentEnemyTumbleAttribution
                {
                    Record = CloneAttributionRecord(record)!,
                    AwaitTumbleUntilRealtime = now + awaitSeconds,
                    GraceExpireAtRealtime = alreadyTumbling
                        ? now + EnemyTumbleRecoveryAttributionSeconds
                        : 0f,
                    LastObservedTumblingRealtime = alreadyTumbling ? now : 0f,
                    ObservedTumbling = alreadyTumbling,
                    CauseName = GetSafeObjectName(hurtCollider.gameObject)
                };

            // The general cleanup runs without sparing any key, then the new entry replaces any
            // older one for this player, so the most recent attributed enemy hit wins.
            lock (DeathReportLock)
            {
                CleanupExpiredEnemyTumbleAttributionState(now);
                RecentEnemyTumbleAttributionByPlayerKey[playerKey] = attribution;
            }

            reason = "Registered enemy tumble attribution for " + playerKey
                     + ". " + tumbleReport
                     + " Await tumble seconds: " + awaitSeconds.ToString("0.###")
                     + "; already tumbling: " + alreadyTumbling
                     + "; recovery grace seconds: "
                     + EnemyTumbleRecoveryAttributionSeconds.ToString("0.###") + ".";

            return true;
        }

        /// <summary>
        /// Fallback lookup used when a death has no attribution of its own. On success the entry is
        /// removed, so one tumble can account for at most one death. A pending entry whose tumble
        /// was never seen fails but stays stored until its await deadline.
        /// </summary>
        private static bool TryGetRecentEnemyTumbleAttribution(
            PlayerHealth playerHealth,
            out TriggerAttributionRecord? record,
            out string reason)
        {
            record = null;
            reason = "";

            if (playerHealth == null)
            {
                reason = "PlayerHealth was null.";
                return false;
            }
            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth);
            string? playerKey = BuildVortexPlayerKey(playerAvatar, playerHealth);

            if (string.IsNullOrWhiteSpace(playerKey))
            {
                reason = "Could not resolve player key.";
                return false;
            }

            float now = Time.realtimeSinceStartup;
            // Tumble state is read before taking the lock, because it goes through reflection on
            // the avatar.
            bool currentlyTumbling = playerAvatar != null && IsPlayerCurrentlyTumbling(playerAvatar);

            lock (DeathReportLock)
            {
                // The player's own entry is spared from cleanup so the checks below decide it
                // using the current state.
                CleanupExpiredEnemyTumbleAttributionState(now, playerKey);

                if (!RecentEnemyTumbleAttributionByPlayerKey.TryGetValue(
                        playerKey,
                        out RecentEnemyTumbleAttribution? attribution))
                {
                    reason = "No recent attributed enemy tumble was found.";
                    return false;
                }

                // A death during the tumble itself refreshes the grace and always passes the
                // expiry check below.
                if (currentlyTumbling)
                {
                    attribution.ObservedTumbling = true;
                    attribution.LastObservedTumblingRealtime = now;
                    attribution.GraceExpireAtRealtime = now + EnemyTumbleRecoveryAttributionSeconds;
                }

                // The entry is kept on this failure, because the tumble may still start before
                // AwaitTumbleUntilRealtime.
                if (!attribution.ObservedTumbling)
                {
                    reason = "The attributed enemy hit was not observed putting the player into a tumble.";
                    return false;
                }

                // Expiry uses now > grace here, while cleanup uses now ≥ grace, so a death at
                // exactly the grace time is decided by whichever check reaches the entry first.
                if (!currentlyTumbling && now > attribution.GraceExpireAtRealtime)
                {
                    RecentEnemyTumbleAttributionByPlayerKey.Remove(playerKey);
                    reason = "The enemy tumble recovery attribution period expired.";
                    return false;
                }

                record = CloneAttributionRecord(attribution.Record);
                RecentEnemyTumbleAttributionByPlayerKey.Remove(playerKey);

                reason = "matched " + playerKey
                         + "; currently tumbling: " + currentlyTumbling
                         + "; last observed tumbling realtime: "
                         + attribution.LastObservedTumblingRealtime.ToString("0.###")
                         + "; grace expires at realtime: "
                         + attribution.GraceExpireAtRealtime.ToString("0.###")
                         + "; cause: " + attribution.CauseName + ".";

                return true;
            }
        }

        /// <summary>
        /// A collider counts as tumble-capable when any of five reflected settings (tumble time,
        /// force, torque, impact hurt time or impact hurt damage) is above 0.001. Force and torque
        /// are compared by absolute value; time and damage values below zero count as 0. Missing
        /// members read as 0, so a collider with none of them returns false. The report lists all
        /// five values.
        /// </summary>
        private static bool IsTumbleCapableHurtCollider(
            HurtCollider hurtCollider,
            out float tumbleTime,
            out string report)
        {
            tumbleTime = 0f;
            report = "";

            if (hurtCollider == null)
            {
                report = "HurtCollider was null.";
                return false;
            }

            tumbleTime = Mathf.Max(
                0f,
                GetReflectedFloat(
                    hurtCollider,
                    "playerTumbleTime",
                    0f));

            float tumbleForce = Mathf.Abs(GetReflectedFloat(hurtCollider, "playerTumbleForce", 0f));
            float tumbleTorque = Mathf.Abs(GetReflectedFloat(hurtCollider, "playerTumbleTorque", 0f));
            float impactHurtTime = Mathf.Max(
                0f,
                GetReflectedFloat(
                    hurtCollider,
                    "playerTumbleImpactHurtTime",
                    0f));
            float impactHurtDamage = Mathf.Max(
                0f,
                GetReflectedFloat(
                    hurtCollider,
                    "playerTumbleImpactHurtDamage",
                    0f));

            bool isTumbleCapable =
                tumbleTime > 0.001f
                || tumbleForce > 0.001f
                || tumbleTorque > 0.001f
                || impactHurtTime > 0.001f
                || impactHurtDamage > 0.001f;

            report = "Tumble time: " + tumbleTime.ToString("0.###")
                     + "; tumble force: " + tumbleForce.ToString("0.###")
                     + "; tumble torque: " + tumbleTorque.ToString("0.###")
                     + "; impact hurt time: " + impactHurtTime.ToString("0.###")
                     + "; impact hurt damage: " + impactHurtDamage.ToString("0.###") + ".";

            return isTumbleCapable;
        }

        /// <summary>
        /// Checks the avatar's reflected "tumble" object for a true "isTumbling" first, then an
        /// "isTumbling" member on the avatar itself. Anything that is not a bool, or is missing,
        /// counts as not tumbling.
        /// </summary>
        private static bool IsPlayerCurrentlyTumbling(PlayerAvatar? playerAvatar)
        {
            if (playerAvatar == null)
            {
                return false;
            }

            object? tumbleValue = GetReflectedMemberValue(playerAvatar, "tumble");

            if (tumbleValue != null)
            {
                if (IsReflectedBoolTrue(tumbleValue, "isTumbling"))
                {
                    return true;
                }
            }

            return IsReflectedBoolTrue(playerAvatar, "isTumbling");
        }

        /// <summary>
        /// Drops null entries, entries still waiting for a tumble past their await deadline, and
        /// observed entries past their grace. A non-blank preservePlayerKey is skipped, compared
        /// ignoring case. Callers must hold DeathReportLock.
        /// </summary>
        private static void CleanupExpiredEnemyTumbleAttributionState(
            float now,
            string preservePlayerKey = "")
        {
            List<string> expiredKeys = [];

            foreach (KeyValuePair<string, RecentEnemyTumbleAttribution> pair in RecentEnemyTumbleAttributionByPlayerKey)
            {
                if (!string.IsNullOrWhiteSpace(preservePlayerKey)
                    && string.Equals(
                        pair.Key,
                        preservePlayerKey,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                RecentEnemyTumbleAttribution attribution = pair.Value;

                if (attribution == null
                    || (!attribution.ObservedTumbling
                        && now >= attribution.AwaitTumbleUntilRealtime)
                    || (attribution.ObservedTumbling
                        && now >= attribution.GraceExpireAtRealtime))
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredKeys)
            {
                RecentEnemyTumbleAttributionByPlayerKey.Remove(key);
            }
        }

        /// <summary>
        /// Makes a new record with every string field copied and nulls replaced by "", so callers
        /// can use the strings without null checks. A default SpawnedAtUtc becomes the current UTC
        /// time. SpawnedObject is assigned as-is. Null input returns null.
        /// </summary>
        private static TriggerAttributionRecord? CloneAttributionRecord(TriggerAttributionRecord? record)
        {
            if (record == null)
            {
                return null;
            }

            return new TriggerAttributionRecord
            {
                InstanceId = record.InstanceId,
                NetworkViewId = record.NetworkViewId,
                ObjectName = record.ObjectName ?? "",
                TriggerId = record.TriggerId ?? "",
                User = record.User ?? "",
                Source = record.Source ?? "",
                TriggerKind = record.TriggerKind ?? "",
                Effect = record.Effect ?? "",
                Command = record.Command ?? "",
                DisplayName = record.DisplayName ?? "",
                Category = record.Category ?? "",
                SpawnedAtUtc = record.SpawnedAtUtc == default
                    ? DateTime.UtcNow
                    : record.SpawnedAtUtc,
                SpawnedObject = record.SpawnedObject
            };
        }

        /// <summary>
        /// Decides whether unattributed damage came from a real hazard, which blocks both fallback
        /// attribution and reporting. Enemies count before anything else, and damage from the
        /// player's own tumble, health, avatar or controller never counts. Otherwise a phys object,
        /// a HurtCollider or an explosion counts. The causeType strings must match those set in
        /// TryResolveCauseFromTransform.
        /// </summary>
        private static bool IsIndependentDamageSource(object cause, string causeType)
        {
            if (string.Equals(causeType, "enemy", StringComparison.Ordinal))
            {
                return true;
            }

            if (cause is PlayerTumble
                || cause is PlayerHealth
                || cause is PlayerAvatar
                || cause is PlayerController)
            {
                return false;
            }

            return string.Equals(causeType, "phys object", StringComparison.Ordinal)
                || cause is HurtCollider
                || cause is ParticleScriptExplosion;
        }

        /// <summary>
        /// Applies the hurt unchanged while remembering the attributed cause,
        /// then reports the death attribution if the hit killed the player.
        /// </summary>
        public static void HurtWithCause(
            PlayerHealth? playerHealth,
            int damage,
            bool savingGrace,
            int enemyIndex,
            bool hurtByHeal,
            object? cause)
        {
            if (playerHealth == null)
            {
                return;
            }

            // These locals carry what was learned before the hurt into the reporting stage after
            // it. record may be replaced later by a fallback lookup.
            bool hasAttribution = false;
            bool standaloneIndependentDamage = false;
            bool enemyTumbleRegistered = false;
            TriggerAttributionRecord? record = null;
            string causeType = "";
            string causeName = "";
            string tumbleRegistrationReport = "";
            // A null cause leaves every flag false. The hit is applied and, if it kills, goes
            // straight to the fallback lookups.
            if (cause != null)
            {
                if (TryResolveCauseObject(cause, out GameObject? causeObject, out causeType, out causeName))
                {
                    hasAttribution = TriggerAttributionManager.TryGetAttribution(
                        causeObject!,
                        out record);

                    // Independent damage is defined only for hits without a record, so an
                    // attributed hit is never also standalone.
                    standaloneIndependentDamage = !hasAttribution
                        && IsIndependentDamageSource(cause, causeType);
                }
                else if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI damage tracker could not resolve cause object."
                        + "\n  Cause Type: " + GetSafeTypeName(cause)
                        + "\n  Damage: " + damage);
                }
            }

            // Only a HurtCollider cause can start a tumble attribution, and
            // RegisterEnemyTumbleAttribution further requires the record's Category to be "enemy".
            if (hasAttribution
                && cause is HurtCollider attributedHurtCollider
                && record != null)
            {
                enemyTumbleRegistered = RegisterEnemyTumbleAttribution(
                    playerHealth,
                    attributedHurtCollider,
                    record,
                    out tumbleRegistrationReport);

                if (enemyTumbleRegistered && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI enemy tumble attribution registered."
                        + "\n  User: " + record.User
                        + "\n  Display Name: " + record.DisplayName
                        + "\n  Trigger ID: " + record.TriggerId
                        + "\n  Cause: " + causeName
                        + "\n  Details: " + tumbleRegistrationReport);
                }
            }

            // An attributed non-Vortex hit that did damage or started a tumble, or an unattributed
            // hazard that did damage, clears both Vortex and soft-event exposures for 5 seconds.
            // Example: an attributed enemy bite for 10 damage blocks both fallbacks. A
            // Vortex-attributed hit leaves the Vortex exposure in place.
            if ((hasAttribution && (damage > 0 || enemyTumbleRegistered) && !IsVortexAttribution(record))
                || (standaloneIndependentDamage && damage > 0))
            {
                SuppressVortexAttributionForPlayer(
                    playerHealth,
                    DefaultVortexDeathAttributionWindowSeconds);

                SuppressSoftEventAttributionForPlayer(
                    playerHealth,
                    5f);
            }

            // Unattributed hazard damage also discards any pending enemy tumble, so a later death
            // is not charged to the earlier enemy.
            if (standaloneIndependentDamage && damage > 0)
            {
                // The "!" holds because BuildVortexPlayerKey returns "" rather than null, and
                // removing an absent key is harmless.
                string enemyTumbleCleanupKey = BuildVortexPlayerKey(
                    TryResolvePlayerAvatar(playerHealth),
                    playerHealth)!;

                lock (DeathReportLock)
                {
                    RecentEnemyTumbleAttributionByPlayerKey.Remove(enemyTumbleCleanupKey);
                }
            }
            // The hit is applied with the caller's values unchanged, after the attribution
            // bookkeeping and before the death check. DidPlayerDie therefore sees the state after
            // the hit.
            playerHealth.Hurt(
                damage,
                savingGrace,
                enemyIndex,
                hurtByHeal);

            // A kill by an unattributed hazard is never reported, and never falls back to an
            // earlier tumble, Vortex or soft event.
            if (standaloneIndependentDamage)
            {
                return;
            }

            // Hits with zero or negative damage cannot produce a report, even if the player is
            // already dead.
            if (damage <= 0)
            {
                return;
            }

            if (!DidPlayerDie(playerHealth))
            {
                return;
            }

            // The cooldown is stamped before any attribution is found. A death with no cause at
            // all still blocks reports for that PlayerHealth for 10 seconds.
            if (!ShouldReportDeath(playerHealth))
            {
                return;
            }
            bool fallbackEnemyTumbleUsed = false;
            bool fallbackVortexUsed = false;
            bool fallbackSoftEventUsed = false;
            string fallbackEnemyTumbleReport = "";
            string fallbackVortexReport = "";
            string fallbackSoftEventReport = "";

            // Fallbacks are tried in a fixed order: enemy tumble, then Vortex, then soft event.
            // The first success supplies the record and the cause text. A matched tumble entry is
            // consumed.
            if (!hasAttribution)
            {
                if (TryGetRecentEnemyTumbleAttribution(
                        playerHealth,
                        out record,
                        out fallbackEnemyTumbleReport))
                {
                    hasAttribution = true;
                    fallbackEnemyTumbleUsed = true;
                    causeType = "enemy-tumble-fallback";
                    causeName = "Enemy tumble fallback attribution: " + fallbackEnemyTumbleReport;
                }
                else if (TryGetRecentVortexExposure(
                        playerHealth,
                        out record,
                        out fallbackVortexReport))
                {
                    hasAttribution = true;
                    fallbackVortexUsed = true;
                    causeType = "vortex-fallback";
                    causeName = "Vortex fallback attribution: " + fallbackVortexReport;
                }
                else if (TryGetRecentSoftEventExposure(
                             playerHealth,
                             out record,
                             out fallbackSoftEventReport))
                {
                    hasAttribution = true;
                    fallbackSoftEventUsed = true;
                    causeType = "soft-event-fallback";
                    causeName = "Soft event fallback attribution: " + fallbackSoftEventReport;
                }
                else
                {
                    // All three fallback reasons are logged together, so the logs show why each
                    // one failed.
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI death attribution skipped because death had no attributed cause, no recent enemy tumble fallback, no recent Vortex fallback, and no recent soft event fallback."
                            + "\n  Enemy tumble reason: " + fallbackEnemyTumbleReport
                            + "\n  Vortex reason: " + fallbackVortexReport
                            + "\n  Soft event reason: " + fallbackSoftEventReport);
                    }

                    return;
                }
            }

            if (!hasAttribution || record == null)
            {
                return;
            }

            // Position, name and actor number are read now, while the dead player's objects still
            // exist. They feed the event ID, the network sync and the on-screen message.
            PlayerAvatar? deadPlayerAvatar = TryResolvePlayerAvatar(playerHealth);
            Vector3 deathPosition = GetDeathPosition(playerHealth, deadPlayerAvatar);

            string deadPlayerName = GetPlayerDisplayName(
                deadPlayerAvatar,
                playerHealth);

            int deadActorNumber = GetPlayerActorNumber(deadPlayerAvatar);
            bool isLocalDeath = IsLocalPlayerDeath(deadPlayerAvatar, playerHealth);

            // When the victim's actor number could not be resolved for a local death,
            // use the local actor number instead.
            if (deadActorNumber <= 0 && isLocalDeath)
            {
                // Falls back to the local actor number. GetLocalActorNumber returns 1 when Photon
                // has no local player.
                deadActorNumber = GetLocalActorNumber();
            }

            // Example: TriggerId "abc123" and dead actor 2 give "abc123|actor2"; the same death
            // arriving by network sync builds the same ID.
            string deathEventId = BuildDeathEventId(
                record,
                deadActorNumber,
                deadPlayerName,
                deathPosition);

            // Marking happens only now, so a death that found no attribution leaves no ID behind.
            // A network sync that already marked this ID causes a skip here.
            if (!TryMarkDeathEventProcessed(deathEventId))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI local death attribution skipped because this death event was already processed."
                        + "\n  Death Event ID: " + deathEventId
                        + "\n  Dead Player: " + deadPlayerName);
                }

                return;
            }

            if (Plugin.ExtendedLogging.Value
                && (fallbackEnemyTumbleUsed || fallbackVortexUsed || fallbackSoftEventUsed))
            {
                string fallbackType = fallbackEnemyTumbleUsed
                    ? "enemy tumble"
                    : fallbackVortexUsed
                        ? "vortex"
                        : "soft event";

                Plugin.Log.LogInfo(
                    "RTI fallback death attribution selected:"
                    + "\n  Death Event ID: " + deathEventId
                    + "\n  User: " + record.User
                    + "\n  Trigger ID: " + record.TriggerId
                    + "\n  Dead Player: " + deadPlayerName
                    + "\n  Fallback type: " + fallbackType
                    + "\n  Cause: " + causeName);
            }

            // The source label shows which path chose the record; direct attribution is labelled
            // "local detection".
            string reportSource = fallbackEnemyTumbleUsed
                ? "enemy tumble fallback"
                : fallbackVortexUsed
                    ? "vortex fallback"
                    : fallbackSoftEventUsed
                        ? "soft event fallback"
                        : "local detection";

            // Only locally detected deaths are broadcast; HandleNetworkDeathAttribution passes
            // false, so a received sync is never sent on again.
            ReportDeathAttribution(
                record,
                deathEventId,
                deadActorNumber,
                deadPlayerName,
                deathPosition,
                isLocalDeath,
                broadcastToNetwork: true,
                reportSource: reportSource,
                causeType: causeType,
                causeName: causeName);
        }

        /// <summary>
        /// Handles a death attribution received from another client. A blank ID is rebuilt from the
        /// same fields BuildDeathEventId uses, so it lines up with a local detection. Marking the
        /// ID processed means a later local report of the same death is skipped. A null record is
        /// ignored.
        /// </summary>
        public static void HandleNetworkDeathAttribution(
            string deathEventId,
            TriggerAttributionRecord? record,
            int deadActorNumber,
            string deadPlayerName,
            Vector3 deathPosition)
        {
            if (record == null)
            {
                return;
            }

            string finalDeathEventId = string.IsNullOrWhiteSpace(deathEventId)
                ? BuildDeathEventId(record, deadActorNumber, deadPlayerName, deathPosition)
                : deathEventId;

            if (!TryMarkDeathEventProcessed(finalDeathEventId))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI network death attribution skipped because this death event was already processed."
                        + "\n  Death Event ID: " + finalDeathEventId
                        + "\n  Dead Player: " + deadPlayerName);
                }

                return;
            }

            // No avatar arrives with a sync, so whether the death is local is decided from actor
            // number and name alone.
            bool isLocalDeath = IsLocalPlayerDeathByNetworkIdentity(
                deadActorNumber,
                deadPlayerName);

            ReportDeathAttribution(
                record,
                finalDeathEventId,
                deadActorNumber,
                deadPlayerName,
                deathPosition,
                isLocalDeath,
                broadcastToNetwork: false,
                reportSource: "network sync",
                causeType: "network",
                causeName: "RTI death attribution sync");
        }
        /// <summary>
        /// Called from the in-level death scan. If a player is actually alive, clear
        /// cached attribution/cooldown for that player so their next real death can be
        /// explained by the chat command again.
        /// </summary>
        public static void ObservePlayerLifeState(
            PlayerAvatar? playerAvatar,
            int actorNumber,
            string playerName,
            bool isActuallyDead)
        {
            if (playerAvatar == null)
            {
                return;
            }

            // Sanitized, so names differing only in case, spaces or punctuation share one key.
            string playerNameKey = BuildDeathAttributionPlayerNameKey(playerName);
            // Example keys: actor 4 gives "actor:4"; no actor and name "Bob Smith" gives
            // "name:bobsmith"; with neither, the avatar instance ID is used.
            string aliveStateKey = actorNumber > 0
                ? "actor:" + actorNumber
                : string.IsNullOrWhiteSpace(playerNameKey)
                    ? "avatar:" + playerAvatar.GetInstanceID()
                    : "name:" + playerNameKey;

            bool observedTransitionToAlive;
            lock (DeathReportLock)
            {
                // True only if the previous scan of this key reported the player dead. An unseen
                // key counts as not dead.
                bool hadPreviousDeadState =
                    LastObservedDeadStateByPlayerKey.TryGetValue(
                        aliveStateKey,
                        out bool wasDead)
                    && wasDead;

                // Stored before the early return, so the next call can compare against this scan.
                LastObservedDeadStateByPlayerKey[aliveStateKey] = isActuallyDead;

                if (isActuallyDead)
                {
                    return;
                }

                bool hasCachedActorAttribution =
                    actorNumber > 0
                    && RecentDeathAttributionByActorNumber.ContainsKey(actorNumber);

                bool hasCachedNameAttribution =
                    !string.IsNullOrWhiteSpace(playerNameKey)
                    && RecentDeathAttributionByPlayerName.ContainsKey(playerNameKey);

                // Besides a seen dead-to-alive change, a live player with any cached scan
                // attribution also triggers the cleanup. This clears deaths the scan never saw as
                // dead.
                observedTransitionToAlive =
                    hadPreviousDeadState
                    || hasCachedActorAttribution
                    || hasCachedNameAttribution;
            }

            if (!observedTransitionToAlive)
            {
                return;
            }

            // The PlayerHealth ID is found outside the lock, searching self, then children, then
            // parents. A failed lookup leaves 0, which skips the cooldown removal.
            int playerHealthId = 0;
            try
            {
                PlayerHealth? playerHealth = playerAvatar.GetComponent<PlayerHealth>();
                if (playerHealth == null)
                {
                    playerHealth = playerAvatar.GetComponentInChildren<PlayerHealth>(true);
                }
                if (playerHealth == null)
                {
                    playerHealth = playerAvatar.GetComponentInParent<PlayerHealth>();
                }
                if (playerHealth != null)
                {
                    playerHealthId = playerHealth.GetInstanceID();
                }
            }
            catch
            {
            }

            int removedAttributions = 0;
            int removedNameAttributions = 0;
            bool removedHealthCooldowns = false;
            bool removedTumbleAttributions = false;
            int removedProcessedDeathIds = 0;

            lock (DeathReportLock)
            {
                // Stale scan entries are purged first, so the removal counts only include live
                // entries.
                DateTime nowUtc = DateTime.UtcNow;
                CleanupExpiredDeathScanAttributionState(nowUtc);

                List<int> actorKeysToRemove = [];

                // Actor entries are removed when the actor number matches, or when the stored dead
                // player's name sanitizes to this player's name key. This catches entries saved
                // under another actor number.
                foreach (KeyValuePair<int, RecentPlayerDeathAttribution> pair in RecentDeathAttributionByActorNumber)
                {
                    RecentPlayerDeathAttribution attribution = pair.Value;

                    bool matchesActor =
                        actorNumber > 0
                        && pair.Key == actorNumber;

                    bool matchesName =
                        !string.IsNullOrWhiteSpace(playerNameKey)
                        && attribution != null
                        && string.Equals(
                            BuildDeathAttributionPlayerNameKey(attribution.DeadPlayerName),
                            playerNameKey,
                            StringComparison.OrdinalIgnoreCase);

                    if (matchesActor || matchesName)
                    {
                        actorKeysToRemove.Add(pair.Key);
                    }
                }

                foreach (int key in actorKeysToRemove)
                {
                    if (RecentDeathAttributionByActorNumber.Remove(key))
                    {
                        removedAttributions++;
                    }
                }

                List<string> nameKeysToRemove = [];

                // The name map is matched the other way round: by its key, or by the stored actor
                // number.
                foreach (KeyValuePair<string, RecentPlayerDeathAttribution> pair in RecentDeathAttributionByPlayerName)
                {
                    RecentPlayerDeathAttribution attribution = pair.Value;

                    bool matchesName =
                        !string.IsNullOrWhiteSpace(playerNameKey)
                        && string.Equals(
                            pair.Key,
                            playerNameKey,
                            StringComparison.OrdinalIgnoreCase);

                    bool matchesActor =
                        actorNumber > 0
                        && attribution != null
                        && attribution.DeadActorNumber == actorNumber;

                    if (matchesName || matchesActor)
                    {
                        nameKeysToRemove.Add(pair.Key);
                    }
                }

                foreach (string key in nameKeysToRemove)
                {
                    if (RecentDeathAttributionByPlayerName.Remove(key))
                    {
                        removedNameAttributions++;
                    }
                }

                // Removing the cooldown lets the next real death be reported at once, instead of
                // waiting out the 10 seconds.
                if (playerHealthId != 0)
                {
                    removedHealthCooldowns =
                        LastDeathReportByPlayerHealthId.Remove(playerHealthId);
                }

                // Built the same way ObservePlayerTumbleState builds its key, so the same tumble
                // entry is found.
                string tumbleCleanupKey = actorNumber > 0
                    ? "actor:" + actorNumber
                    : BuildVortexPlayerKey(playerAvatar, null) ?? "";

                if (!string.IsNullOrWhiteSpace(tumbleCleanupKey))
                {
                    removedTumbleAttributions = RecentEnemyTumbleAttributionByPlayerKey
                        .Remove(tumbleCleanupKey);
                }

                // Processed IDs end in "|actorN" or "|<sanitized name>" (see BuildDeathEventId).
                // Example: actor 4 gives "|actor4". Because of the "|", that suffix does not match
                // an ID ending in "|actor14". IDs built from a position are not matched.
                string actorEventSuffix = actorNumber > 0
                    ? "|actor" + actorNumber
                    : "";

                string nameEventSuffix = !string.IsNullOrWhiteSpace(playerNameKey)
                    ? "|" + playerNameKey
                    : "";

                List<string> eventIdsToRemove = [];

                foreach (string eventId in ProcessedDeathEventIds.Keys)
                {
                    bool matchesActor =
                        !string.IsNullOrWhiteSpace(actorEventSuffix)
                        && eventId.EndsWith(actorEventSuffix, StringComparison.OrdinalIgnoreCase);

                    bool matchesName =
                        !string.IsNullOrWhiteSpace(nameEventSuffix)
                        && eventId.EndsWith(nameEventSuffix, StringComparison.OrdinalIgnoreCase);

                    if (matchesActor || matchesName)
                    {
                        eventIdsToRemove.Add(eventId);
                    }
                }

                foreach (string eventId in eventIdsToRemove)
                {
                    if (ProcessedDeathEventIds.Remove(eventId))
                    {
                        removedProcessedDeathIds++;
                    }
                }
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI cleared stored death state because the player is alive."
                    + "\n  Player: " + playerName
                    + "\n  Actor: " + actorNumber
                    + "\n  Removed actor attributions: " + removedAttributions
                    + "\n  Removed name attributions: " + removedNameAttributions
                    + "\n  Removed health cooldown: " + removedHealthCooldowns
                    + "\n  Removed enemy tumble attribution: " + removedTumbleAttributions
                    + "\n  Removed processed death IDs: " + removedProcessedDeathIds);
            }
        }
        /// <summary>
        /// Answers the death scan's question of who killed this player. The actor number is tried
        /// first, then the display name key. It fails when nothing is stored within 30 minutes or
        /// the stored record has no User. The record is returned as a clone. deadPlayerName prefers
        /// the stored name and otherwise uses the avatar's current display name.
        /// </summary>
        public static bool TryGetViewerDeathAttribution(
            PlayerAvatar? playerAvatar,
            out TriggerAttributionRecord? record,
            out string viewerName,
            out string deadPlayerName,
            out string reason)
        {
            record = null;
            viewerName = "";
            deadPlayerName = "";
            reason = "";

            if (playerAvatar == null)
            {
                reason = "PlayerAvatar was null.";
                return false;
            }

            int actorNumber = GetPlayerActorNumber(playerAvatar);
            string displayName = GetPlayerDisplayName(playerAvatar, null);
            string nameKey = BuildDeathAttributionPlayerNameKey(displayName);
            DateTime now = DateTime.UtcNow;

            lock (DeathReportLock)
            {
                CleanupExpiredDeathScanAttributionState(now);

                RecentPlayerDeathAttribution? found = null;

                if (actorNumber > 0
                    && RecentDeathAttributionByActorNumber.TryGetValue(actorNumber, out RecentPlayerDeathAttribution? byActor))
                {
                    found = byActor;
                    reason = "matched actor " + actorNumber + ".";
                }
                else if (!string.IsNullOrWhiteSpace(nameKey)
                         && RecentDeathAttributionByPlayerName.TryGetValue(nameKey, out RecentPlayerDeathAttribution? byName))
                {
                    found = byName;
                    reason = "matched player name " + displayName + ".";
                }

                if (found == null || found.Record == null)
                {
                    reason = "No recent viewer death attribution was stored for actor "
                        + actorNumber
                        + " / name "
                        + displayName
                        + ".";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(found.Record.User))
                {
                    reason = "Stored attribution had no viewer name.";
                    return false;
                }

                record = CloneAttributionRecord(found.Record);
                viewerName = found.Record.User;
                deadPlayerName = string.IsNullOrWhiteSpace(found.DeadPlayerName)
                    ? displayName
                    : found.DeadPlayerName;
                return true;
            }
        }

        /// <summary>
        /// Saves a reported death for TryGetViewerDeathAttribution. Records without a User are not
        /// stored. The one snapshot goes under the actor number when it is above zero and under the
        /// name key when the name is not blank, so a death with neither is not stored.
        /// </summary>
        private static void RememberDeathAttributionForScanMessage(
            TriggerAttributionRecord record,
            int deadActorNumber,
            string deadPlayerName,
            Vector3 deathPosition)
        {
            if (record == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(record.User))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            string nameKey = BuildDeathAttributionPlayerNameKey(deadPlayerName);
            RecentPlayerDeathAttribution attribution =
                new()
                {
                    Record = CloneAttributionRecord(record)!,
                    DeadActorNumber = deadActorNumber,
                    DeadPlayerName = deadPlayerName ?? "",
                    DeathPosition = deathPosition,
                    RecordedAtUtc = now
                };
            // Cleanup runs on every store, so the maps only grow while deaths keep arriving within
            // 30 minutes.
            lock (DeathReportLock)
            {
                CleanupExpiredDeathScanAttributionState(now);

                if (deadActorNumber > 0)
                {
                    RecentDeathAttributionByActorNumber[deadActorNumber] = attribution;
                }

                if (!string.IsNullOrWhiteSpace(nameKey))
                {
                    RecentDeathAttributionByPlayerName[nameKey] = attribution;
                }
            }
        }

        /// <summary>
        /// Drops null entries and those older than 30 minutes from both scan maps, using the same
        /// two-pass removal as the other cleanups. Callers must hold DeathReportLock.
        /// </summary>
        private static void CleanupExpiredDeathScanAttributionState(DateTime now)
        {
            List<int> actorKeysToRemove = [];

            foreach (KeyValuePair<int, RecentPlayerDeathAttribution> pair in RecentDeathAttributionByActorNumber)
            {
                if (pair.Value == null
                    || now - pair.Value.RecordedAtUtc > DeathScanAttributionMemoryDuration)
                {
                    actorKeysToRemove.Add(pair.Key);
                }
            }

            foreach (int key in actorKeysToRemove)
            {
                RecentDeathAttributionByActorNumber.Remove(key);
            }

            List<string> nameKeysToRemove = [];

            foreach (KeyValuePair<string, RecentPlayerDeathAttribution> pair in RecentDeathAttributionByPlayerName)
            {
                if (pair.Value == null
                    || now - pair.Value.RecordedAtUtc > DeathScanAttributionMemoryDuration)
                {
                    nameKeysToRemove.Add(pair.Key);
                }
            }

            foreach (string key in nameKeysToRemove)
            {
                RecentDeathAttributionByPlayerName.Remove(key);
            }
        }

        /// <summary>
        /// A blank name gives "". Otherwise the name is trimmed, lowercased and reduced to letters
        /// and digits, so "Bob Smith!" becomes "bobsmith".
        /// </summary>
        private static string BuildDeathAttributionPlayerNameKey(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
            {
                return "";
            }

            return SanitizeDeathEventKey(playerName);
        }
        /// <summary>
        /// The common tail for local and network reports. It logs every match whatever the logging
        /// setting. It caches the attribution for the death scan, broadcasts when asked, and only
        /// then checks whether messages are enabled, so caching and sync happen even with messages
        /// turned off.
        /// </summary>
        private static void ReportDeathAttribution(
            TriggerAttributionRecord record,
            string deathEventId,
            int deadActorNumber,
            string deadPlayerName,
            Vector3 deathPosition,
            bool isLocalDeath,
            bool broadcastToNetwork,
            string reportSource,
            string causeType,
            string causeName)
        {
            Plugin.Log.LogInfo(
                "RTI death attribution matched:"
                + "\n  Source: " + reportSource
                + "\n  Death Event ID: " + deathEventId
                + "\n  Cause Type: " + causeType
                + "\n  Cause Object: " + causeName
                + "\n  User: " + record.User
                + "\n  Category: " + record.Category
                + "\n  Display Name: " + record.DisplayName
                + "\n  Command: " + record.Command
                + "\n  Effect: " + record.Effect
                + "\n  Trigger Kind: " + record.TriggerKind
                + "\n  Trigger Source: " + record.Source
                + "\n  Trigger ID: " + record.TriggerId
                + "\n  Dead Actor: " + deadActorNumber
                + "\n  Dead Player: " + deadPlayerName
                + "\n  Local Death: " + isLocalDeath
                + "\n  Death Position: " + FormatVector(deathPosition));

            RememberDeathAttributionForScanMessage(
                record,
                deadActorNumber,
                deadPlayerName,
                deathPosition);

            if (broadcastToNetwork)
            {
                RtiNetworkManager.BroadcastDeathAttributionSync(
                    deathEventId,
                    record,
                    deadActorNumber,
                    deadPlayerName,
                    deathPosition);
            }

            if (!Plugin.DeathMessageEnabled.Value)
            {
                return;
            }

            string message = BuildDeathMessage(record, deadPlayerName, isLocalDeath);

            // The message is shown through a coroutine on the main-thread dispatcher, so the delay
            // and readiness wait do not block this call.
            MainThreadDispatcher.StartRoutine(
                ShowDeathMessageAfterDelay(
                    message,
                    deathPosition,
                    deadPlayerName,
                    isLocalDeath));
        }
        /// <summary>
        /// Returns true only the first time an ID is seen within 60 seconds, and records it. A
        /// blank ID is replaced by a new GUID, so it is always treated as new. Example: an ID
        /// marked at t=0 returns false at t=30 and, after pruning, true again at t=61.
        /// </summary>
        private static bool TryMarkDeathEventProcessed(string deathEventId)
        {
            if (string.IsNullOrWhiteSpace(deathEventId))
            {
                deathEventId = Guid.NewGuid().ToString("N");
            }

            DateTime now = DateTime.UtcNow;
            List<string> expired = [];

            lock (DeathReportLock)
            {
                foreach (KeyValuePair<string, DateTime> pair in ProcessedDeathEventIds)
                {
                    if (now - pair.Value > DeathEventMemoryDuration)
                    {
                        expired.Add(pair.Key);
                    }
                }

                foreach (string key in expired)
                {
                    ProcessedDeathEventIds.Remove(key);
                }

                if (ProcessedDeathEventIds.ContainsKey(deathEventId))
                {
                    return false;
                }

                ProcessedDeathEventIds[deathEventId] = now;
                return true;
            }
        }

        /// <summary>
        /// Builds "&lt;trigger part&gt;|&lt;player part&gt;". The trigger part is the TriggerId, or
        /// else the sanitized User, DisplayName and Command joined with "-", or else
        /// "unknowntrigger". The player part is "actorN", else the sanitized name, else a rounded
        /// position. Example: no TriggerId, user "Ann_B", display name "Big Bomb", command "bomb"
        /// and actor 0 with name "Ed" give "annb-bigbomb-bomb|ed".
        /// </summary>
        private static string BuildDeathEventId(
            TriggerAttributionRecord? record,
            int deadActorNumber,
            string deadPlayerName,
            Vector3 deathPosition)
        {
            string triggerPart = record != null ? record.TriggerId : "";

            if (string.IsNullOrWhiteSpace(triggerPart) && record != null)
            {
                triggerPart = SanitizeDeathEventKey(record.User)
                              + "-"
                              + SanitizeDeathEventKey(record.DisplayName)
                              + "-"
                              + SanitizeDeathEventKey(record.Command);
            }

            if (string.IsNullOrWhiteSpace(triggerPart))
            {
                triggerPart = "unknowntrigger";
            }

            string playerPart = deadActorNumber > 0
                ? "actor" + deadActorNumber
                : SanitizeDeathEventKey(deadPlayerName);

            if (string.IsNullOrWhiteSpace(playerPart))
            {
                // Position parts use whole-number coordinates, so (12.4, 0.6, −3.2) gives
                // "pos12_1_-3".
                playerPart = "pos"
                             + Mathf.RoundToInt(deathPosition.x)
                             + "_"
                             + Mathf.RoundToInt(deathPosition.y)
                             + "_"
                             + Mathf.RoundToInt(deathPosition.z);
            }

            return triggerPart + "|" + playerPart;
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture, and keeps only characters
        /// char.IsLetterOrDigit accepts, which includes non-ASCII letters. Spaces, punctuation and
        /// "|" are dropped, so results never contain the ID separator. Blank input gives "".
        /// </summary>
        private static string SanitizeDeathEventKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            System.Text.StringBuilder builder = new();
            string lower = value.Trim().ToLowerInvariant();

            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];

                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Limits reports to one per PlayerHealth instance every 10 seconds, and stamps the time
        /// when allowing one. Example: allowed at 0 s, refused at 6 s, allowed again at 11 s, which
        /// restarts the cooldown. A null PlayerHealth returns false.
        /// </summary>
        private static bool ShouldReportDeath(PlayerHealth? playerHealth)
        {
            if (playerHealth == null)
            {
                return false;
            }

            int playerHealthId = playerHealth.GetInstanceID();
            DateTime now = DateTime.UtcNow;

            lock (DeathReportLock)
            {
                // Pruning starts only once more than 64 IDs are stored, and then removes entries
                // older than 10 minutes. Below that size, old entries stay.
                if (LastDeathReportByPlayerHealthId.Count > 64)
                {
                    DateTime oldestAllowed = now - TimeSpan.FromMinutes(10);

                    List<int> expired = [];

                    foreach (KeyValuePair<int, DateTime> pair in LastDeathReportByPlayerHealthId)
                    {
                        if (pair.Value < oldestAllowed)
                        {
                            expired.Add(pair.Key);
                        }
                    }

                    foreach (int key in expired)
                    {
                        LastDeathReportByPlayerHealthId.Remove(key);
                    }
                }

                if (LastDeathReportByPlayerHealthId.TryGetValue(playerHealthId, out DateTime lastReport))
                {
                    if (now - lastReport < DeathReportCooldown)
                    {
                        return false;
                    }
                }

                LastDeathReportByPlayerHealthId[playerHealthId] = now;
                return true;
            }
        }

        /// <summary>
        /// Treats the player as dead if the avatar has a true deadSet, dead or isDead member, then
        /// if PlayerHealth has one, then if its health or currentHealth value is zero or less. A
        /// missing numeric member reads as NaN and is skipped.
        /// </summary>
        private static bool DidPlayerDie(PlayerHealth? playerHealth)
        {
            PlayerAvatar? playerAvatar = TryResolvePlayerAvatar(playerHealth!);

            if (playerAvatar != null)
            {
                if (IsReflectedBoolTrue(playerAvatar, "deadSet")
                    || IsReflectedBoolTrue(playerAvatar, "dead")
                    || IsReflectedBoolTrue(playerAvatar, "isDead"))
                {
                    return true;
                }
            }

            if (IsReflectedBoolTrue(playerHealth!, "dead")
                || IsReflectedBoolTrue(playerHealth!, "deadSet")
                || IsReflectedBoolTrue(playerHealth!, "isDead"))
            {
                return true;
            }

            float health = GetReflectedFloat(playerHealth!, "health", float.NaN);

            if (!float.IsNaN(health) && health <= 0f)
            {
                return true;
            }

            float currentHealth = GetReflectedFloat(playerHealth!, "currentHealth", float.NaN);

            if (!float.IsNaN(currentHealth) && currentHealth <= 0f)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the PlayerHealth's own GameObject, then its parents, then its children, then
        /// reflected "playerAvatar" and "avatar" members. Each Unity call is wrapped because the
        /// object may be mid-destruction. When all of these fail, it returns PlayerAvatar.instance.
        /// </summary>
        private static PlayerAvatar? TryResolvePlayerAvatar(PlayerHealth? playerHealth)
        {
            if (playerHealth == null)
            {
                return null;
            }

            try
            {
                PlayerAvatar? avatar = playerHealth.GetComponent<PlayerAvatar>();

                if (avatar != null)
                {
                    return avatar;
                }
            }
            catch
            {
            }

            try
            {
                PlayerAvatar? avatarInParent = playerHealth.GetComponentInParent<PlayerAvatar>();

                if (avatarInParent != null)
                {
                    return avatarInParent;
                }
            }
            catch
            {
            }

            try
            {
                PlayerAvatar? avatarInChildren = playerHealth.GetComponentInChildren<PlayerAvatar>(true);

                if (avatarInChildren != null)
                {
                    return avatarInChildren;
                }
            }
            catch
            {
            }

            object? avatarValue = GetReflectedMemberValue(playerHealth, "playerAvatar");

            if (avatarValue is PlayerAvatar directAvatar)
            {
                return directAvatar;
            }

            object? alternateAvatarValue = GetReflectedMemberValue(playerHealth, "avatar");

            if (alternateAvatarValue is PlayerAvatar alternateAvatar)
            {
                return alternateAvatar;
            }

            try
            {
                return PlayerAvatar.instance;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only Unity Components and GameObjects can be resolved; any other cause returns false
        /// with type "unknown". A HurtCollider is checked before the general Component branch only
        /// so its fallback type reads "hurt collider" and not its class name.
        /// </summary>
        private static bool TryResolveCauseObject(
            object cause,
            out GameObject? causeObject,
            out string causeType,
            out string causeName)
        {
            causeObject = null;
            causeType = "unknown";
            causeName = "";

            if (cause is HurtCollider hurtCollider)
            {
                return TryResolveCauseFromTransform(
                    hurtCollider.transform,
                    hurtCollider.gameObject,
                    "hurt collider",
                    out causeObject,
                    out causeType,
                    out causeName);
            }

            if (cause is Component component)
            {
                return TryResolveCauseFromTransform(
                    component.transform,
                    component.gameObject,
                    component.GetType().Name,
                    out causeObject,
                    out causeType,
                    out causeName);
            }

            if (cause is GameObject gameObject)
            {
                return TryResolveCauseFromTransform(
                    gameObject.transform,
                    gameObject,
                    "game object",
                    out causeObject,
                    out causeType,
                    out causeName);
            }

            return false;
        }

        /// <summary>
        /// Prefers an EnemyParent anywhere up the hierarchy, then a PhysGrabObject. Each is
        /// searched over the whole ancestor chain, so an EnemyParent higher up wins over a nearer
        /// PhysGrabObject. Otherwise the given object is the cause, with the fallback type.
        /// </summary>
        private static bool TryResolveCauseFromTransform(
            Transform? start,
            GameObject fallbackObject,
            string fallbackType,
            out GameObject? causeObject,
            out string causeType,
            out string causeName)
        {
            causeObject = null;
            causeType = fallbackType;
            causeName = "";

            if (start != null)
            {
                // Enemies often hit the player through child colliders like:
                // EnemyParent/Armature/Body/Hit/GameObject
                // Walk upward and prefer the enemy parent if one exists.
                if (TryGetComponentInParents(start, out EnemyParent? enemyParent))
                {
                    causeObject = enemyParent!.gameObject;
                    causeType = "enemy";
                    causeName = GetSafeObjectName(causeObject);
                    return true;
                }

                // Surplus spawned objects often owe damage to PhysGrabObject hurt colliders.
                if (TryGetComponentInParents(start, out PhysGrabObject? physGrabObject))
                {
                    causeObject = physGrabObject!.gameObject;
                    causeType = "phys object";
                    causeName = GetSafeObjectName(causeObject);
                    return true;
                }
            }

            // Unity's overloaded == makes a destroyed object compare equal to null, so destroyed
            // fallbacks return false as well.
            if (fallbackObject == null)
            {
                return false;
            }

            causeObject = fallbackObject;
            causeName = GetSafeObjectName(causeObject);
            return true;
        }

        /// <summary>
        /// Checks start itself and then each parent up to the root, returning the first match.
        /// </summary>
        private static bool TryGetComponentInParents<T>(
            Transform start,
            out T? result)
            where T : Component
        {
            result = null;

            for (Transform? current = start;
                 current != null;
                 current = current.parent)
            {
                if (current.TryGetComponent<T>(out result))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up an instance field first and then a property, public or not, on the target's
        /// runtime type. Private members declared only on base classes are not found this way.
        /// Indexed properties are skipped. Any exception while reading gives null, the same result
        /// as a missing member.
        /// </summary>
        private static object? GetReflectedMemberValue(object? target, string memberName)
        {
            if (target == null)
            {
                return null;
            }

            Type type = target.GetType();

            FieldInfo? field = type.GetField(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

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

            PropertyInfo? property = type.GetProperty(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (property != null && property.GetIndexParameters().Length == 0)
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

        private static bool IsReflectedBoolTrue(object? target, string memberName)
        {
            object? value = GetReflectedMemberValue(target, memberName);

            // Only a real bool counts; a missing member or a member of another type gives false.
            if (value is bool boolValue)
            {
                return boolValue;
            }

            return false;
        }

        /// <summary>
        /// Accepts a float or an int, the int widened to float. Anything else, including a missing
        /// member, gives the fallback. DidPlayerDie passes NaN as its "not present" marker.
        /// </summary>
        private static float GetReflectedFloat(object target, string memberName, float fallback)
        {
            object? value = GetReflectedMemberValue(target, memberName);

            if (value is float floatValue)
            {
                return floatValue;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            return fallback;
        }

        /// <summary>
        /// Returns the text "null" for a missing object and "unreadable object" if reading the name
        /// throws. Log lines therefore always get a string.
        /// </summary>
        private static string GetSafeObjectName(GameObject? gameObject)
        {
            if (gameObject == null)
            {
                return "null";
            }

            try
            {
                return gameObject.name;
            }
            catch
            {
                return "unreadable object";
            }
        }

        private static string GetSafeTypeName(object? value)
        {
            if (value == null)
            {
                return "null";
            }

            try
            {
                return value.GetType().FullName ?? value.GetType().Name;
            }
            catch
            {
                return "unreadable type";
            }
        }

        /// <summary>
        /// Waits the configured delay in real time, ignoring time scale, then up to 5 more seconds
        /// for the message manager. After that timeout it shows the message anyway. A local death
        /// gets a centered message with at least 1 second of duration and font size 6. Other deaths
        /// show only if the local player is in range.
        /// </summary>
        private static IEnumerator ShowDeathMessageAfterDelay(
            string message,
            Vector3 deathPosition,
            string deadPlayerName,
            bool isLocalDeath)
        {
            float delay = Mathf.Max(0f, Plugin.DeathMessageDelay.Value);

            if (delay > 0f)
            {
                yield return new WaitForSecondsRealtime(delay);
            }

            float timeoutEnd = Time.realtimeSinceStartup + 5f;

            while (!RepoMessageManager.IsReady && Time.realtimeSinceStartup < timeoutEnd)
            {
                yield return null;
            }
            if (isLocalDeath)
            {
                RepoMessageManager.ShowCenteredMessage(
                    message,
                    Mathf.Max(1f, Plugin.DeathMessageDuration.Value),
                    Math.Max(6, Plugin.DeathMessageFontSize.Value));

                yield break;
            }

            if (!ShouldShowAllyDeathNotification(
                    deathPosition,
                    deadPlayerName,
                    out string reason))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI ally death notification skipped:"
                        + "\n  Dead Player: " + deadPlayerName
                        + "\n  Reason: " + reason);
                }

                yield break;
            }

            RepoMessageManager.ShowMessage(
                message,
                Mathf.Max(1f, Plugin.DeathMessageDuration.Value),
                true);
        }

        /// <summary>
        /// Builds the message text with colored, sanitized user, result and victim names. Category
        /// "enemy" gives "&lt;user&gt;'s &lt;result&gt; killed &lt;victim&gt;". Category "event"
        /// adds " event". Every other category, including "event-soft", gives "&lt;user&gt; got
        /// &lt;victim&gt; killed with &lt;result&gt;". A local victim is written as "you".
        /// </summary>
        private static string BuildDeathMessage(
            TriggerAttributionRecord record,
            string deadPlayerName,
            bool isLocalDeath)
        {
            string user = HighlightUser(record.User);
            string result = HighlightResult(GetSafeDisplayName(record));
            string victim = isLocalDeath ? "you" : HighlightVictim(deadPlayerName);

            if (string.Equals(record.Category, "enemy", StringComparison.OrdinalIgnoreCase))
            {
                return user + "'s "
                    + result
                    + " killed "
                    + victim;
            }

            if (string.Equals(record.Category, "event", StringComparison.OrdinalIgnoreCase))
            {
                return user + "'s "
                    + result
                    + " event killed "
                    + victim;
            }

            return user
                + " got "
                + victim
                + " killed with "
                + result;
        }

        /// <summary>
        /// Shows another player's death only if the local avatar is within the configured range of
        /// the death position. A range of 0 or less turns these messages off. Example: range 20 and
        /// distance 12.5 returns true, with a reason giving both values.
        /// </summary>
        private static bool ShouldShowAllyDeathNotification(
            Vector3 deathPosition,
            string deadPlayerName,
            out string reason)
        {
            reason = "";

            float range = Mathf.Max(0f, Plugin.DeathMessageAllyNotificationRange.Value);

            if (range <= 0f)
            {
                reason = "Ally notification range is 0.";
                return false;
            }

            PlayerAvatar? localAvatar = null;

            try
            {
                // Reading the static instance is wrapped, and any failure is treated as no local
                // avatar.
                localAvatar = PlayerAvatar.instance;
            }
            catch
            {
                localAvatar = null;
            }

            if (localAvatar == null)
            {
                reason = "Local PlayerAvatar.instance was not available.";
                return false;
            }

            float distance = Vector3.Distance(
                localAvatar.transform.position,
                deathPosition);

            if (distance <= range)
            {
                reason = "Local player was within ally death notification range. "
                    + "Distance: "
                    + distance.ToString("0.00")
                    + "f / "
                    + range.ToString("0.00")
                    + "f.";

                return true;
            }

            reason = "Local player was outside ally death notification range. "
                + "Distance: "
                + distance.ToString("0.00")
                + "f / "
                + range.ToString("0.00")
                + "f.";

            return false;
        }

        /// <summary>
        /// In single player every death is local. Otherwise it matches on positive actor numbers,
        /// and then on display name ignoring case. That name comes from the Photon nickname or the
        /// local avatar's object name.
        /// </summary>
        private static bool IsLocalPlayerDeathByNetworkIdentity(
            int deadActorNumber,
            string deadPlayerName)
        {
            if (!IsMultiplayer())
            {
                return true;
            }

            int localActorNumber = GetLocalActorNumber();

            if (deadActorNumber > 0
                && localActorNumber > 0
                && deadActorNumber == localActorNumber)
            {
                return true;
            }

            string localName = GetLocalPlayerDisplayName();

            return !string.IsNullOrWhiteSpace(localName)
                   && !string.IsNullOrWhiteSpace(deadPlayerName)
                   && string.Equals(
                       localName,
                       deadPlayerName,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the Photon nickname, then the local avatar's GameObject name, and returns ""
        /// when neither can be read.
        /// </summary>
        private static string GetLocalPlayerDisplayName()
        {
            try
            {
                if (PhotonNetwork.LocalPlayer != null
                    && !string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.NickName))
                {
                    return PhotonNetwork.LocalPlayer.NickName;
                }
            }
            catch
            {
            }

            try
            {
                if (PlayerAvatar.instance != null
                    && !string.IsNullOrWhiteSpace(PlayerAvatar.instance.name))
                {
                    return PlayerAvatar.instance.name;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// In single player every death is local. Otherwise the dead avatar must be the
        /// PlayerAvatar.instance object itself, or have the same positive actor number as the local
        /// player.
        /// </summary>
        private static bool IsLocalPlayerDeath(PlayerAvatar? deadPlayerAvatar, PlayerHealth? playerHealth)
        {
            if (!IsMultiplayer())
            {
                return true;
            }

            PlayerAvatar? localAvatar = null;

            try
            {
                localAvatar = PlayerAvatar.instance;
            }
            catch
            {
                localAvatar = null;
            }

            if (deadPlayerAvatar != null && localAvatar != null && ReferenceEquals(deadPlayerAvatar, localAvatar))
            {
                return true;
            }

            int deadActorNumber = GetPlayerActorNumber(deadPlayerAvatar);
            int localActorNumber = GetLocalActorNumber();

            return deadActorNumber > 0
                   && localActorNumber > 0
                   && deadActorNumber == localActorNumber;
        }

        /// <summary>
        /// Asks the game's SemiFunc first. If that throws, it uses PhotonNetwork.InRoom, and if
        /// that throws too, it returns false.
        /// </summary>
        private static bool IsMultiplayer()
        {
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                try
                {
                    return PhotonNetwork.InRoom;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 1, not 0, when no Photon local player exists or reading it throws. That keeps
        /// the result positive for the actor-number comparisons.
        /// </summary>
        private static int GetLocalActorNumber()
        {
            try
            {
                if (PhotonNetwork.LocalPlayer != null)
                {
                    return PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Reads OwnerActorNr from a PhotonView on the avatar or its children, including inactive
        /// ones. No view, or an exception, gives 0, which callers treat as unknown.
        /// </summary>
        private static int GetPlayerActorNumber(PlayerAvatar? playerAvatar)
        {
            if (playerAvatar == null)
            {
                return 0;
            }

            try
            {
                PhotonView? view = playerAvatar.GetComponent<PhotonView>();

                if (view == null)
                {
                    view = playerAvatar.GetComponentInChildren<PhotonView>(true);
                }

                if (view != null)
                {
                    return view.OwnerActorNr;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Uses the avatar's position, then the PlayerHealth's, and returns the origin only when
        /// neither can be read.
        /// </summary>
        private static Vector3 GetDeathPosition(
            PlayerHealth? playerHealth,
            PlayerAvatar? deadPlayerAvatar)
        {
            if (deadPlayerAvatar != null)
            {
                try
                {
                    return deadPlayerAvatar.transform.position;
                }
                catch
                {
                }
            }

            if (playerHealth != null)
            {
                try
                {
                    return playerHealth.transform.position;
                }
                catch
                {
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Order: the PhotonView owner's nickname, reflected "playerName", reflected "name", the
        /// avatar's GameObject name, then the PlayerHealth's GameObject name. When none is readable
        /// it returns the literal "another player".
        /// </summary>
        private static string GetPlayerDisplayName(
            PlayerAvatar? playerAvatar,
            PlayerHealth? playerHealth)
        {
            if (playerAvatar != null)
            {
                try
                {
                    PhotonView? view = playerAvatar.GetComponent<PhotonView>();

                    if (view == null)
                    {
                        view = playerAvatar.GetComponentInChildren<PhotonView>(true);
                    }

                    if (view != null
                        && view.Owner != null
                        && !string.IsNullOrWhiteSpace(view.Owner.NickName))
                    {
                        return view.Owner.NickName;
                    }
                }
                catch
                {
                }

                string playerName = GetReflectedString(playerAvatar, "playerName");

                if (!string.IsNullOrWhiteSpace(playerName))
                {
                    return playerName;
                }

                playerName = GetReflectedString(playerAvatar, "name");

                if (!string.IsNullOrWhiteSpace(playerName))
                {
                    return playerName;
                }

                try
                {
                    if (!string.IsNullOrWhiteSpace(playerAvatar.name))
                    {
                        return playerAvatar.name;
                    }
                }
                catch
                {
                }
            }

            if (playerHealth != null)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(playerHealth.name))
                    {
                        return playerHealth.name;
                    }
                }
                catch
                {
                }
            }

            return "another player";
        }

        /// <summary>
        /// A missing member gives ""; otherwise the value's ToString result is used.
        /// </summary>
        private static string GetReflectedString(object target, string memberName)
        {
            object? value = GetReflectedMemberValue(target, memberName);

            if (value == null)
            {
                return "";
            }

            return value.ToString() ?? "";
        }

        private static string FormatVector(Vector3 value)
        {
            return "(" + value.x.ToString("0.00")
                   + ", " + value.y.ToString("0.00")
                   + ", " + value.z.ToString("0.00") + ")";
        }

        /// <summary>
        /// A blank name becomes "another player" before highlighting. The color value is passed as
        /// fixed rich-text markup.
        /// </summary>
        private static string HighlightVictim(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "another player";
            }

            return "<color=#FFD84D>"
                + SanitizeRichText(value)
                + "</color>";
        }

        /// <summary>
        /// Display name, then Command, then Effect, then "Unknown". A null record also gives
        /// "Unknown".
        /// </summary>
        private static string GetSafeDisplayName(TriggerAttributionRecord record)
        {
            if (record == null)
            {
                return "Unknown";
            }

            if (!string.IsNullOrWhiteSpace(record.DisplayName))
            {
                return record.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(record.Command))
            {
                return record.Command;
            }

            if (!string.IsNullOrWhiteSpace(record.Effect))
            {
                return record.Effect;
            }

            return "Unknown";
        }

        private static string HighlightUser(string value)
        {
            return "<color=#C77DFF>"
                + SanitizeRichText(value)
                + "</color>";
        }

        private static string HighlightResult(string value)
        {
            return "<color=#FF0000>"
                + SanitizeRichText(value)
                + "</color>";
        }

        /// <summary>
        /// Angle brackets become look-alike characters so player and user text cannot form
        /// rich-text tags, and line breaks become spaces so the text stays on one line. Blank input
        /// becomes "Someone".
        /// </summary>
        private static string SanitizeRichText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Someone";
            }

            return value
                .Replace("<", "‹")
                .Replace(">", "›")
                .Replace("\n", " ")
                .Replace("\r", " ");
        }
        /// <summary>
        /// Stores an explosion source's record in a marker component on the source GameObject,
        /// reusing an existing marker, so TryGetExplosionSourceRecord can find the record from the
        /// marker later. Sources with no record from the manager or a marker are left alone.
        /// </summary>
        public static void CacheExplosionSource(ParticleScriptExplosion? sourceExplosion)
        {
            if (sourceExplosion == null)
            {
                return;
            }

            GameObject? sourceObject = sourceExplosion.gameObject;

            if (sourceObject == null)
            {
                return;
            }

            if (!TryGetExplosionSourceRecord(sourceObject, out TriggerAttributionRecord? record))
            {
                return;
            }

            RtiExplosionSourceAttribution marker = sourceObject.GetComponent<RtiExplosionSourceAttribution>();

            if (marker == null)
            {
                marker = sourceObject.AddComponent<RtiExplosionSourceAttribution>();
            }

            marker.SourceRecord = record;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Cached RTI explosion source attribution:"
                    + "\n  Object: " + GetSafeObjectName(sourceObject)
                    + "\n  User: " + record!.User
                    + "\n  Category: " + record.Category
                    + "\n  Display Name: " + record.DisplayName
                    + "\n  Command: " + record.Command);
            }
        }
        /// <summary>
        /// Passes the source's record on to a newly spawned explosion. Its root object and the
        /// HurtCollider's object are both registered with TriggerAttributionManager, so attribution
        /// lookups on either return the same record. Nothing happens when the source has no record.
        /// </summary>
        public static void RegisterExplosionFromParticleScript(
            ParticleScriptExplosion? sourceExplosion,
            ParticlePrefabExplosion? spawnedExplosion)
        {
            if (sourceExplosion == null || spawnedExplosion == null)
            {
                return;
            }

            GameObject? sourceObject = sourceExplosion.gameObject;

            if (sourceObject == null)
            {
                return;
            }

            if (!TryGetExplosionSourceRecord(sourceObject, out TriggerAttributionRecord? record))
            {
                return;
            }

            GameObject? explosionRoot = spawnedExplosion.gameObject;

            if (explosionRoot != null)
            {
                TriggerAttributionManager.RegisterDerivedSpawnedObject(
                    explosionRoot,
                    record!,
                    "explosion root");
            }

            HurtCollider? hurtCollider = spawnedExplosion.HurtCollider;

            if (hurtCollider != null)
            {
                GameObject? hurtColliderObject = hurtCollider.gameObject;

                if (hurtColliderObject != null)
                {
                    TriggerAttributionManager.RegisterDerivedSpawnedObject(
                        hurtColliderObject,
                        record!,
                        "explosion hurt collider");
                }
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Registered RTI explosion attribution:"
                    + "\n  Source Object: " + GetSafeObjectName(sourceObject)
                    + "\n  Explosion Object: " + GetSafeObjectName(explosionRoot)
                    + "\n  User: " + record!.User
                    + "\n  Category: " + record.Category
                    + "\n  Display Name: " + record.DisplayName
                    + "\n  Command: " + record.Command);
            }
        }

        /// <summary>
        /// Asks TriggerAttributionManager about the object first. It then walks from the object up
        /// through its parents for a marker that holds a record, and returns the first one found.
        /// </summary>
        private static bool TryGetExplosionSourceRecord(
            GameObject sourceObject,
            out TriggerAttributionRecord? record)
        {
            record = null;

            if (sourceObject == null)
            {
                return false;
            }

            if (TriggerAttributionManager.TryGetAttribution(
                    sourceObject,
                    out record))
            {
                return true;
            }

            for (Transform? current = sourceObject.transform;
                 current != null;
                 current = current.parent)
            {
                RtiExplosionSourceAttribution? marker =
                    current.GetComponent<RtiExplosionSourceAttribution>();

                if (marker != null && marker.SourceRecord != null)
                {
                    record = marker.SourceRecord;
                    return true;
                }
            }

            return false;
        }
    }
}
