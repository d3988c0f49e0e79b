/*
 * Manages temporary upgrade levels granted to players, and restores them when they expire. Active
 * sessions are keyed by the normalized effect key. Baselines keyed by player and upgrade record
 * the level to return to. Both dictionaries are read and written under TemporaryUpgradeLock.
 * Starting or extending a session bumps its version, so a holder of an older version sees
 * IsTemporaryUpgradeSessionCurrent fail and cannot complete the session. Restoring recomputes the
 * real level, keeping levels gained while the boost ran, and per-upgrade helpers write the
 * matching live PlayerController, PlayerAvatar or PhysGrabber fields by reflection.
 */
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    public static partial class RtiPlayerEffectManager
    {
        /// <summary>
        /// Handles each distinct baseline key among the expired changes once. For that key it reads
        /// the baseline and the strongest remaining change, treats any live level above the
        /// expected boosted level as permanently gained, and sets the player to the real level or
        /// to the remaining boost, whichever is higher. Example: original 2, expired boost 5, live
        /// read 6 and nothing remaining gives 1 gained level, so the player is set to 3 and the
        /// baseline is removed.
        /// </summary>
        private static void RestoreTemporaryUpgradeStack(
			PlayerAvatar playerAvatar,
			List<TemporaryUpgradeChange> expiredChanges,
			StringBuilder restoreLog)
		{
			if (playerAvatar == null || expiredChanges == null || restoreLog == null)
			{
				return;
			}

			// The comparison ignores case. Several expired changes for the same player and upgrade
			// collapse into one restore, and GetStrongestExpiredTemporaryUpgradeLevel takes the
			// highest of them.
			HashSet<string> processedBaselineKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (TemporaryUpgradeChange expiredChange in expiredChanges)
			{
				if (expiredChange == null || string.IsNullOrWhiteSpace(expiredChange.ResolvedUpgradeId))
				{
					continue;
				}

				string baselineKey = GetTemporaryUpgradeBaselineKey(expiredChange);
				if (string.IsNullOrWhiteSpace(baselineKey) || processedBaselineKeys.Contains(baselineKey))
				{
					continue;
				}

				processedBaselineKeys.Add(baselineKey);

				TemporaryUpgradeBaselineState baseline = null;
				TemporaryUpgradeChange remainingStrongestChange = null;
				int remainingThreshold = 0;

				// The lock covers only these reads. The level writes and runtime writes below run
				// outside it.
				lock (TemporaryUpgradeLock)
				{
					TemporaryUpgradeBaselines.TryGetValue(baselineKey, out baseline);
					// When another session still boosts this key, its level becomes a floor for
					// the recalculated level below.
					remainingStrongestChange = GetStrongestRemainingTemporaryUpgradeChange(baselineKey);
					if (remainingStrongestChange != null)
					{
						remainingThreshold = remainingStrongestChange.AppliedLevel;
					}
				}

				if (baseline == null)
				{
					restoreLog.AppendLine("  - " + expiredChange.DisplayName + ": restore skipped because no temporary baseline was found.");
					continue;
				}

				int expiredThreshold = GetStrongestExpiredTemporaryUpgradeLevel(expiredChanges, baselineKey);
				// This is the level the player should show if nothing permanent changed. Example:
				// original 2, expired 5, remaining 4 gives 5.
				int expiredLevel = Math.Max(baseline.OriginalLevel, Math.Max(expiredThreshold, remainingThreshold));

				// If the live read fails, liveLevel stays equal to expiredLevel, so the gained
				// count is 0 and the stored original level is used unchanged.
				int liveLevel = expiredLevel;
				string liveReadReport = "Current live level was not read.";
				if (TryGetPlayerUpgradeLevel(playerAvatar, baseline.ResolvedUpgradeId, out int currentLevelBeforeRestore, out _, out string liveReadError))
				{
					liveLevel = currentLevelBeforeRestore;
					liveReadReport = liveReadError;
				}
				else
				{
					liveReadReport = liveReadError;
				}

				// Only the excess above the expected boosted level counts. A live level at or
				// below it yields 0 and never lowers the real level.
				int permanentLevelsGainedDuringBoon = Math.Max(0, liveLevel - expiredLevel);
				int recalculatedRealLevel = Math.Max(0, baseline.OriginalLevel + permanentLevelsGainedDuringBoon);

				if (permanentLevelsGainedDuringBoon > 0)
				{
					// Writing the gain into the baseline means a later restore for a still-running
					// boost starts from the corrected real level.
					baseline.OriginalLevel = recalculatedRealLevel;
				}

				// The stored runtime field values go back first. The threshold applied afterwards
				// then starts from the unboosted fields.
				RestoreRuntimeBaselinesForUpgrade(baseline, restoreLog);

				if (remainingStrongestChange != null)
				{
					// Example: real level 3 and remaining boost 4 set the player to 4. Real level
					// 6 and remaining boost 4 set the player to 6.
					int recalculatedLevel = Math.Max(recalculatedRealLevel, remainingThreshold);

					if (!TrySetPlayerUpgradeLevel(playerAvatar, remainingStrongestChange.ResolvedUpgradeId, recalculatedLevel, out string levelReport))
					{
						restoreLog.AppendLine("  - " + baseline.DisplayName + ": failed to recalculate remaining temporary level " + recalculatedLevel + ". " + levelReport);
						continue;
					}

					TemporaryUpgradeSetting runtimeSetting = new TemporaryUpgradeSetting
					{
						UpgradeId = remainingStrongestChange.ResolvedUpgradeId,
						DisplayName = remainingStrongestChange.DisplayName,
						Threshold = recalculatedLevel
					};

					List<TemporaryRuntimeValueChange> replacementRuntimeChanges = new List<TemporaryRuntimeValueChange>();
					// The duration is the remaining boost time and can be near zero or negative.
					// The Strength, Range and Crouch Rest helpers floor their timers at 1 second.
					string runtimeReport = ApplyRuntimeUpgradeThreshold(
						playerAvatar,
						runtimeSetting,
						recalculatedLevel,
						remainingStrongestChange.EndTime - Time.time,
						replacementRuntimeChanges);

					restoreLog.AppendLine("  - " + baseline.DisplayName + ": expired effect removed; recalculated live level " + recalculatedLevel + " (real baseline " + recalculatedRealLevel + ", remaining temporary threshold " + remainingThreshold + ", gained permanent levels during boon " + permanentLevelsGainedDuringBoon + "). " + levelReport + runtimeReport + " Current live read: " + liveReadReport);
					// The baseline entry is kept here because a temporary change for this key is
					// still active.
					continue;
				}

				// If this write fails, the loop moves on and the baseline entry stays in the
				// dictionary.
				if (!TrySetPlayerUpgradeLevel(playerAvatar, baseline.ResolvedUpgradeId, recalculatedRealLevel, out string restoreLevelReport))
				{
					restoreLog.AppendLine("  - " + baseline.DisplayName + ": failed to restore recalculated real level " + recalculatedRealLevel + ". " + restoreLevelReport);
					continue;
				}

				// A real level of 0 has no runtime threshold to re-apply, and
				// ApplyRuntimeUpgradeThreshold would return an empty report for it anyway.
				if (recalculatedRealLevel > 0)
				{
					TemporaryUpgradeSetting originalSetting = new TemporaryUpgradeSetting
					{
						UpgradeId = baseline.ResolvedUpgradeId,
						DisplayName = baseline.DisplayName,
						Threshold = recalculatedRealLevel
					};

					List<TemporaryRuntimeValueChange> originalRuntimeChanges = new List<TemporaryRuntimeValueChange>();
					// A fixed duration of 1 second is passed here, so timed overrides and the
					// crouch-rest regen run only briefly after a restore.
					string runtimeReport = ApplyRuntimeUpgradeThreshold(
						playerAvatar,
						originalSetting,
						recalculatedRealLevel,
						1f,
						originalRuntimeChanges);

					restoreLog.AppendLine("  - " + baseline.DisplayName + ": restored to recalculated real level " + recalculatedRealLevel + " (original baseline plus " + permanentLevelsGainedDuringBoon + " permanent level(s) gained during the boon). " + restoreLevelReport + runtimeReport + " Current live read: " + liveReadReport);
				}
				else
				{
					restoreLog.AppendLine("  - " + baseline.DisplayName + ": restored to recalculated real level " + recalculatedRealLevel + " (original baseline plus " + permanentLevelsGainedDuringBoon + " permanent level(s) gained during the boon). " + restoreLevelReport + " Current live read: " + liveReadReport);
				}

				// The baseline is removed only after a successful write with no temporary change
				// left for this key.
				lock (TemporaryUpgradeLock)
				{
					TemporaryUpgradeBaselines.Remove(baselineKey);
				}
			}
		}

		/// <summary>
		/// Scans every change in every active session and returns the one with the highest
		/// AppliedLevel for the key, or null. On ties the first one found is kept because the
		/// comparison is strict. It takes no lock itself; RestoreTemporaryUpgradeStack calls it
		/// inside TemporaryUpgradeLock.
		/// </summary>
		private static TemporaryUpgradeChange GetStrongestRemainingTemporaryUpgradeChange(string baselineKey)
		{
			if (string.IsNullOrWhiteSpace(baselineKey))
			{
				return null;
			}

			TemporaryUpgradeChange strongestChange = null;

			foreach (TemporaryUpgradeActiveSession session in TemporaryUpgradeActiveSessions.Values)
			{
				if (session == null || session.Changes == null)
				{
					continue;
				}

				foreach (TemporaryUpgradeChange change in session.Changes)
				{
					if (change == null || string.IsNullOrWhiteSpace(change.ResolvedUpgradeId))
					{
						continue;
					}

					string changeBaselineKey = GetTemporaryUpgradeBaselineKey(change);
					if (!string.Equals(changeBaselineKey, baselineKey, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					if (strongestChange == null || change.AppliedLevel > strongestChange.AppliedLevel)
					{
						strongestChange = change;
					}
				}
			}

			return strongestChange;
		}

		/// <summary>
		/// Returns the highest AppliedLevel among the expired changes that share the key. It
		/// returns 0 for null input or when nothing matches, and 0 is neutral in the Math.Max that
		/// uses it.
		/// </summary>
		private static int GetStrongestExpiredTemporaryUpgradeLevel(
			List<TemporaryUpgradeChange> expiredChanges,
			string baselineKey)
		{
			int strongestLevel = 0;

			if (expiredChanges == null || string.IsNullOrWhiteSpace(baselineKey))
			{
				return strongestLevel;
			}

			foreach (TemporaryUpgradeChange change in expiredChanges)
			{
				if (change == null || string.IsNullOrWhiteSpace(change.ResolvedUpgradeId))
				{
					continue;
				}

				string changeBaselineKey = GetTemporaryUpgradeBaselineKey(change);
				if (!string.Equals(changeBaselineKey, baselineKey, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				strongestLevel = Math.Max(strongestLevel, change.AppliedLevel);
			}

			return strongestLevel;
		}

		/// <summary>
		/// Writes each recorded OriginalValue back to its target member. Entries with a null target
		/// or a blank member are skipped, successes are not logged, and each failure is appended to
		/// the log.
		/// </summary>
		private static void RestoreRuntimeBaselinesForUpgrade(
			TemporaryUpgradeBaselineState baseline,
			StringBuilder restoreLog)
		{
			if (baseline == null || baseline.RuntimeBaselines == null)
			{
				return;
			}

			foreach (TemporaryRuntimeValueChange runtimeChange in baseline.RuntimeBaselines)
			{
				if (runtimeChange == null || runtimeChange.Target == null || string.IsNullOrWhiteSpace(runtimeChange.MemberName))
				{
					continue;
				}

				if (TrySetReflectedMemberValue(
					runtimeChange.Target,
					runtimeChange.MemberName,
					runtimeChange.OriginalValue,
					out string restoreError))
				{
					continue;
				}

				restoreLog.AppendLine("  - " + baseline.DisplayName + ": failed to restore runtime baseline " + runtimeChange.TargetLabel + "." + runtimeChange.MemberName + ". " + restoreError);
			}
		}

		/// <summary>
		/// Registers baselines for the new changes before merging, inside the same lock, so a
		/// baseline exists before any change that refers to it is active. Creates the session if it
		/// is missing, bumps its version, merges, and returns the new version. The returned list is
		/// a copy, so callers can iterate it without holding the lock.
		/// </summary>
		private static int BeginOrExtendTemporaryUpgradeSession(
			string effectKey,
			List<TemporaryUpgradeChange> newChanges,
			out List<TemporaryUpgradeChange> sessionChanges)
		{
			string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

			lock (TemporaryUpgradeLock)
			{
				RegisterTemporaryUpgradeBaselines(newChanges);

				if (!TemporaryUpgradeActiveSessions.TryGetValue(sessionKey, out TemporaryUpgradeActiveSession existingSession))
				{
					existingSession = new TemporaryUpgradeActiveSession();
					TemporaryUpgradeActiveSessions[sessionKey] = existingSession;
				}

				// Incrementing makes every version handed out earlier stale, both for
				// IsTemporaryUpgradeSessionCurrent and for CompleteTemporaryUpgradeSession.
				existingSession.Version++;
				MergeTemporaryUpgradeChanges(existingSession.Changes, newChanges);
				sessionChanges = new List<TemporaryUpgradeChange>(existingSession.Changes);

				return existingSession.Version;
			}
		}

		/// <summary>
		/// Extends only an existing, non-empty session and adds no changes. On failure, version is
		/// 0 and the list is empty.
		/// </summary>
		private static bool TryExtendTemporaryUpgradeSession(
			string effectKey,
			out int version,
			out List<TemporaryUpgradeChange> sessionChanges)
		{
			version = 0;
			sessionChanges = new List<TemporaryUpgradeChange>();

			string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

			lock (TemporaryUpgradeLock)
			{
				if (!TemporaryUpgradeActiveSessions.TryGetValue(sessionKey, out TemporaryUpgradeActiveSession existingSession))
				{
					return false;
				}

				if (existingSession.Changes.Count == 0)
				{
					return false;
				}

				existingSession.Version++;
				version = existingSession.Version;
				sessionChanges = new List<TemporaryUpgradeChange>(existingSession.Changes);
				return true;
			}
		}

		/// <summary>
		/// Matches changes by baseline key, ignoring case. An unmatched change is added as is. A
		/// matched change is only ever raised: existing 3 with new 2 stays 3, and existing 3 with
		/// new 5 becomes 5 and takes the new report and runtime changes. Two new changes with the
		/// same key also merge, because the first one is added before the second is searched for.
		/// </summary>
		private static void MergeTemporaryUpgradeChanges(
			List<TemporaryUpgradeChange> existingChanges,
			List<TemporaryUpgradeChange> newChanges)
		{
			if (existingChanges == null || newChanges == null)
			{
				return;
			}

			foreach (TemporaryUpgradeChange newChange in newChanges)
			{
				if (newChange == null)
				{
					continue;
				}

				TemporaryUpgradeChange existingChange = null;

				foreach (TemporaryUpgradeChange candidate in existingChanges)
				{
					if (candidate == null)
					{
						continue;
					}

					if (string.Equals(
						GetTemporaryUpgradeBaselineKey(candidate),
						GetTemporaryUpgradeBaselineKey(newChange),
						StringComparison.OrdinalIgnoreCase))
					{
						existingChange = candidate;
						break;
					}
				}

				if (existingChange == null)
				{
					existingChanges.Add(newChange);
					continue;
				}

				if (newChange.AppliedLevel > existingChange.AppliedLevel)
				{
					existingChange.AppliedLevel = newChange.AppliedLevel;
					existingChange.ApplyReport = newChange.ApplyReport;
					MergeRuntimeValueChanges(existingChange.RuntimeChanges, newChange.RuntimeChanges);
				}

				// Blank identity fields on the kept change are filled from the new one, whatever
				// its level.
				if (string.IsNullOrWhiteSpace(existingChange.DisplayName))
				{
					existingChange.DisplayName = newChange.DisplayName;
				}

				if (string.IsNullOrWhiteSpace(existingChange.UpgradeId))
				{
					existingChange.UpgradeId = newChange.UpgradeId;
				}

				if (string.IsNullOrWhiteSpace(existingChange.ResolvedUpgradeId))
				{
					existingChange.ResolvedUpgradeId = newChange.ResolvedUpgradeId;
				}
			}
		}

		/// <summary>
		/// True only while the session exists and has not been bumped since this version was
		/// issued.
		/// </summary>
		private static bool IsTemporaryUpgradeSessionCurrent(string effectKey, int version)
		{
			string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

			lock (TemporaryUpgradeLock)
			{
				return TemporaryUpgradeActiveSessions.TryGetValue(sessionKey, out TemporaryUpgradeActiveSession existingSession)
					&& existingSession.Version == version;
			}
		}

		/// <summary>
		/// Removes the session only if its version still matches. A completion from a superseded
		/// run therefore leaves an extended session in place.
		/// </summary>
		private static void CompleteTemporaryUpgradeSession(string effectKey, int version)
		{
			string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

			lock (TemporaryUpgradeLock)
			{
				if (!TemporaryUpgradeActiveSessions.TryGetValue(sessionKey, out TemporaryUpgradeActiveSession existingSession))
				{
					return;
				}

				if (existingSession.Version != version)
				{
					return;
				}

				TemporaryUpgradeActiveSessions.Remove(sessionKey);
			}
		}

		/// <summary>
		/// Reports whether any session key starts with the normalized effect key followed by
		/// ":local:". The exact key for the current PlayerAvatar is tried first as a direct lookup.
		/// The prefix scan then accepts a session for any player.
		/// </summary>
		public static bool IsLocalTemporaryUpgradeEffectActive(string effectKey)
		{
			if (string.IsNullOrWhiteSpace(effectKey))
			{
				return false;
			}

			string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);
			string localKeyPrefix = sessionKey + ":local:";
			string exactLocalKey = "";

			// Any exception while reading the local avatar leaves the exact key empty, and the
			// check falls back to the prefix scan.
			try
			{
				PlayerAvatar playerAvatar = PlayerAvatar.instance;
				if (playerAvatar != null)
				{
					exactLocalKey = localKeyPrefix + GetTemporaryUpgradePlayerKey(playerAvatar);
				}
			}
			catch
			{
				exactLocalKey = "";
			}

			lock (TemporaryUpgradeLock)
			{
				if (!string.IsNullOrWhiteSpace(exactLocalKey)
					&& TemporaryUpgradeActiveSessions.ContainsKey(exactLocalKey))
				{
					return true;
				}

				foreach (string activeKey in TemporaryUpgradeActiveSessions.Keys)
				{
					if (string.IsNullOrWhiteSpace(activeKey))
					{
						continue;
					}

					if (activeKey.StartsWith(localKeyPrefix, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}

			return false;
		}

        /// <summary>
        /// Trims and lowercases the key. Every blank effect key maps to the shared session key
        /// "unknown".
        /// </summary>
        private static string GetTemporaryUpgradeSessionKey(string effectKey)
        {
            if (string.IsNullOrWhiteSpace(effectKey))
            {
                return "unknown";
            }

            return effectKey.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Outside multiplayer this is always false. When both actor numbers are positive, they
        /// decide it: local 1 and target 2 gives true. Otherwise the target's IsLocal flag is
        /// negated.
        /// </summary>
        private static bool IsRemoteTargetForHostAuthoritativeRuntime(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            int localActorNumber = GetLocalActorNumber();
            if (localActorNumber > 0 && target.ActorNumber > 0)
            {
                return target.ActorNumber != localActorNumber;
            }

            return !target.IsLocal;
        }

        /// <summary>
        /// Uses the first parsed setting whose normalized ID matches. Its threshold is clamped at
        /// 0, and only a positive value returns true, so a first match of 0 fails even if a later
        /// entry is positive. Example: a matching entry with Threshold -2 yields threshold 0 and
        /// false.
        /// </summary>
        private static bool TryGetTemporaryUpgradeThreshold(
            string effectData,
            string requestedUpgradeId,
            out int threshold,
            out string report)
        {
            threshold = 0;
            report = "";

            string requestedIdentifier = NormalizeTemporaryUpgradeId(requestedUpgradeId);
            if (string.IsNullOrWhiteSpace(requestedIdentifier))
            {
                report = "Requested upgrade ID was not recognised: " + requestedUpgradeId;
                return false;
            }

            List<TemporaryUpgradeSetting> settings = ParseTemporaryUpgradeSettings(effectData);

            foreach (TemporaryUpgradeSetting setting in settings)
            {
                if (setting == null)
                {
                    continue;
                }

                if (!string.Equals(
                    NormalizeTemporaryUpgradeId(setting.UpgradeId),
                    requestedIdentifier,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                threshold = Math.Max(0, setting.Threshold);
                report = "Resolved " + requestedIdentifier + " threshold " + threshold + ".";
                return threshold > 0;
            }

            report = "No " + requestedIdentifier + " entry was present in effect data: " + effectData;
            return false;
        }

        /// <summary>
        /// Builds "playerKey|upgradeKey", for example "actor:3|" followed by the normalized upgrade
        /// ID. A blank upgrade key becomes "unknown".
        /// </summary>
        private static string GetTemporaryUpgradeBaselineKey(PlayerAvatar playerAvatar, string resolvedUpgradeId)
        {
            string playerKey = GetTemporaryUpgradePlayerKey(playerAvatar);
            string upgradeKey = NormalizeUpgradeLookupKey(resolvedUpgradeId);

            if (string.IsNullOrWhiteSpace(upgradeKey))
            {
                upgradeKey = "unknown";
            }

            return playerKey + "|" + upgradeKey;
        }

        /// <summary>
        /// A change without a stored BaselineKey gets "legacy|" plus its upgrade key. Such changes
        /// group by upgrade alone, across all players.
        /// </summary>
        private static string GetTemporaryUpgradeBaselineKey(TemporaryUpgradeChange change)
        {
            if (change == null)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(change.BaselineKey))
            {
                return change.BaselineKey;
            }

            return "legacy|" + NormalizeUpgradeLookupKey(change.ResolvedUpgradeId);
        }

        /// <summary>
        /// Tries the Photon owner's positive actor number, then a reflected steamID, then the Unity
        /// instance ID, swallowing exceptions at each step. The instance ID identifies only that
        /// avatar object, so the key is stable only while the object lives.
        /// </summary>
        private static string GetTemporaryUpgradePlayerKey(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return "player:null";
            }

            try
            {
                if (playerAvatar.photonView != null && playerAvatar.photonView.Owner != null && playerAvatar.photonView.Owner.ActorNumber > 0)
                {
                    return "actor:" + playerAvatar.photonView.Owner.ActorNumber;
                }
            }
            catch
            {
            }

            try
            {
                if (TryGetReflectedMemberValue(playerAvatar, "steamID", out object steamIdValue) && steamIdValue != null)
                {
                    string steamId = steamIdValue.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(steamId))
                    {
                        return "steam:" + steamId;
                    }
                }
            }
            catch
            {
            }

            return "instance:" + playerAvatar.GetInstanceID();
        }

        /// <summary>
        /// Log label in the form name (player key). It uses the reflected playerName and falls back
        /// to the GameObject name when that is blank.
        /// </summary>
        private static string FormatTemporaryUpgradeTarget(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return "null";
            }

            string name = "";
            try
            {
                if (TryGetReflectedMemberValue(playerAvatar, "playerName", out object nameValue) && nameValue != null)
                {
                    name = nameValue.ToString() ?? "";
                }
            }
            catch
            {
                name = "";
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                name = playerAvatar.name;
            }

            return name + " (" + GetTemporaryUpgradePlayerKey(playerAvatar) + ")";
        }

        /// <summary>
        /// Dispatches on the normalized upgrade ID. Unmatched IDs change nothing and produce the
        /// "no live runtime fields" text. The leading space in each returned string lets callers
        /// append it straight after another report.
        /// </summary>
        private static string ApplyRuntimeUpgradeThreshold(
            PlayerAvatar playerAvatar,
            TemporaryUpgradeSetting setting,
            int threshold,
            float duration,
            List<TemporaryRuntimeValueChange> runtimeChanges)
        {
            if (playerAvatar == null || setting == null || threshold <= 0)
            {
                return "";
            }

            StringBuilder report = new StringBuilder();
            string id = NormalizeTemporaryUpgradeId(setting.UpgradeId);

            switch (id)
            {
                case "Strength":
                    ApplyRuntimeProteinStrength(playerAvatar, threshold, duration, runtimeChanges, report);
                    break;
                case "Range":
                    ApplyRuntimeProteinRange(playerAvatar, threshold, duration, runtimeChanges, report);
                    break;
                case "CrouchRest":
                    ApplyRuntimeCrouchRest(playerAvatar, threshold, duration, runtimeChanges, report);
                    break;
                case "SprintSpeed":
                    ApplyRuntimeSprintSpeed(threshold, runtimeChanges, report);
                    break;
                case "Stamina":
                    ApplyRuntimeStamina(threshold, runtimeChanges, report);
                    break;
                case "ExtraJump":
                    ApplyRuntimeExtraJump(threshold, runtimeChanges, report);
                    break;
                case "TumbleWings":
                    ApplyRuntimeTumbleWings(playerAvatar, threshold, runtimeChanges, report);
                    break;
                case "TumbleLaunch":
                    report.Append("Tumble Launch skipped because no verified live runtime implementation has been found yet; ");
                    break;
            }

            if (report.Length == 0)
            {
                return " Runtime: no live runtime fields were changed.";
            }

            return " Runtime: " + report.ToString().Trim();
        }

        /// <summary>
        /// Writes back every recorded runtime value and reports each field as restored or failed.
        /// It returns a fixed message when nothing was recorded or nothing could be attempted.
        /// </summary>
        private static string RestoreRuntimeUpgradeThreshold(PlayerAvatar playerAvatar, TemporaryUpgradeChange change)
        {
            if (change == null || change.RuntimeChanges == null || change.RuntimeChanges.Count == 0)
            {
                return " Runtime restore: no live runtime fields were stored.";
            }

            StringBuilder report = new StringBuilder();
            foreach (TemporaryRuntimeValueChange valueChange in change.RuntimeChanges)
            {
                if (valueChange == null || valueChange.Target == null || string.IsNullOrWhiteSpace(valueChange.MemberName))
                {
                    continue;
                }

                if (TrySetReflectedMemberValue(valueChange.Target, valueChange.MemberName, valueChange.OriginalValue, out string error))
                {
                    report.Append(valueChange.TargetLabel);
                    report.Append(".");
                    report.Append(valueChange.MemberName);
                    report.Append(" restored; ");
                }
                else
                {
                    report.Append(valueChange.TargetLabel);
                    report.Append(".");
                    report.Append(valueChange.MemberName);
                    report.Append(" restore failed: ");
                    report.Append(error);
                    report.Append("; ");
                }
            }

            if (report.Length == 0)
            {
                return " Runtime restore: no live runtime fields were restored.";
            }

            return " Runtime restore: " + report.ToString().Trim();
        }

        /// <summary>
        /// Walks every descendant Transform, including inactive ones, and skips the root. It
        /// destroys objects whose lowercased name contains "wing" together with "tumble",
        /// "flutter", "feather" or "upgrade". Unity defers Object.Destroy to the end of the frame.
        /// An exception ends the walk, and the count so far is returned.
        /// </summary>
        private static int DestroyLikelyTumbleWingsVisuals(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return 0;
            }

            int destroyedCount = 0;

            try
            {
                Transform[] transforms = playerAvatar.GetComponentsInChildren<Transform>(true);
                foreach (Transform child in transforms)
                {
                    if (child == null || child == playerAvatar.transform)
                    {
                        continue;
                    }

                    string childName = child.gameObject.name ?? "";
                    string lowerName = childName.ToLowerInvariant();

                    bool likelyWing =
                        lowerName.Contains("wing") &&
                        (lowerName.Contains("tumble") ||
                         lowerName.Contains("flutter") ||
                         lowerName.Contains("feather") ||
                         lowerName.Contains("upgrade"));

                    if (!likelyWing)
                    {
                        continue;
                    }

                    Object.Destroy(child.gameObject);
                    destroyedCount++;
                }
            }
            catch
            {
            }

            return destroyedCount;
        }

        /// <summary>
        /// Example: threshold 3 gives strength 8. A duration of 10 gives a timer of 10.5, and a
        /// duration of 0.2 is floored to 1.
        /// </summary>
        private static void ApplyRuntimeProteinStrength(
            PlayerAvatar playerAvatar,
            int threshold,
            float duration,
            List<TemporaryRuntimeValueChange> runtimeChanges,
            StringBuilder report)
        {
            object physGrabber = GetPlayerPhysGrabber(playerAvatar);
            if (physGrabber == null)
            {
                report.Append("PhysGrabber not found for Strength; ");
                return;
            }

            float strength = 5f + threshold;
            float timer = Math.Max(1f, duration + 0.5f);

            ApplyFloatMinimum(physGrabber, "PhysGrabber", "grabStrength", strength, runtimeChanges, report);
            ApplyFloatMinimum(physGrabber, "PhysGrabber", "overrideGrabStrength", strength, runtimeChanges, report);
            ApplyFloatMinimum(physGrabber, "PhysGrabber", "overrideGrabStrengthTimer", timer, runtimeChanges, report);

            // The two-argument overload is tried first, then a one-argument overload taking only
            // the strength.
            bool invoked = TryInvokeRuntimeMethod(physGrabber, "OverrideGrabStrength", new object[] { strength, timer });
            if (!invoked)
            {
                invoked = TryInvokeRuntimeMethod(physGrabber, "OverrideGrabStrength", new object[] { strength });
            }

            if (invoked)
            {
                report.Append("PhysGrabber.OverrideGrabStrength invoked; ");
            }
            else
            {
                report.Append("PhysGrabber.OverrideGrabStrength invoke failed; ");
            }
        }

        /// <summary>
        /// Grab range is scaled by 25% per threshold, and the release distance keeps its original
        /// gap above the range. Example: range 2.5, release 10 and threshold 2 give a buffer of
        /// 7.5, a multiplier of 1.5, a range of 3.75 and a release distance of 11.25.
        /// </summary>
        private static void ApplyRuntimeProteinRange(
            PlayerAvatar playerAvatar,
            int threshold,
            float duration,
            List<TemporaryRuntimeValueChange> runtimeChanges,
            StringBuilder report)
        {
            object physGrabber = GetPlayerPhysGrabber(playerAvatar);
            if (physGrabber == null)
            {
                report.Append("PhysGrabber not found for Range; ");
                return;
            }

            float baseGrabRange = GetRuntimeFloat(physGrabber, "grabRange", 2.5f);
            float baseReleaseDistance = GetRuntimeFloat(physGrabber, "grabReleaseDistance", 10f);
            float releaseBuffer = Math.Max(0f, baseReleaseDistance - baseGrabRange);

            float multiplier = 1f + (threshold * 0.25f);
            float overrideGrabRange = baseGrabRange * multiplier;
            float overrideReleaseDistance = overrideGrabRange + releaseBuffer;
            float timer = Math.Max(1f, duration + 0.5f);

            ApplyFloatMinimum(physGrabber, "PhysGrabber", "grabRange", overrideGrabRange, runtimeChanges, report);
            ApplyFloatMinimum(physGrabber, "PhysGrabber", "grabReleaseDistance", overrideReleaseDistance, runtimeChanges, report);
            ApplyFloatMinimum(physGrabber, "PhysGrabber", "overrideGrabDistance", overrideGrabRange, runtimeChanges, report);
            ApplyFloatMinimum(physGrabber, "PhysGrabber", "overrideGrabDistanceTimer", timer, runtimeChanges, report);

            bool invoked = TryInvokeRuntimeMethod(physGrabber, "OverrideGrabDistance", new object[] { overrideGrabRange, timer });
            if (!invoked)
            {
                invoked = TryInvokeRuntimeMethod(physGrabber, "OverrideGrabDistance", new object[] { overrideGrabRange });
            }

            if (invoked)
            {
                report.Append("PhysGrabber.OverrideGrabDistance invoked; ");
            }
            else
            {
                report.Append("PhysGrabber.OverrideGrabDistance invoke failed; ");
            }
        }

        /// <summary>
        /// The threshold goes into upgradeCrouchRest and the active flag is set before
        /// CrouchRestUpgrade is invoked with no arguments.
        /// </summary>
        private static void ApplyRuntimeCrouchRest(
            PlayerAvatar playerAvatar,
            int threshold,
            float duration,
            List<TemporaryRuntimeValueChange> runtimeChanges,
            StringBuilder report)
        {
            ApplyFloatMinimum(playerAvatar, "PlayerAvatar", "upgradeCrouchRest", threshold, runtimeChanges, report);
            ApplyBoolValue(playerAvatar, "PlayerAvatar", "upgradeCrouchRestActive", true, runtimeChanges, report);

            bool invoked = TryInvokeRuntimeMethod(playerAvatar, "CrouchRestUpgrade", Array.Empty<object>());

            if (invoked)
            {
                report.Append("PlayerAvatar.CrouchRestUpgrade invoked; ");
            }
            else
            {
                report.Append("PlayerAvatar.CrouchRestUpgrade invoke failed; ");
            }

            // A bounded local coroutine regenerates stamina at half rate while the
            // player is neither crouching nor sprinting.
            MainThreadDispatcher.StartRoutine(ApplyUncrouchedCrouchRestRegen(threshold, duration));
            report.Append("RTI uncrouched half-rate stamina regen started; ");
        }

		/// <summary>
		/// Each start increments crouchRestRegenVersion, so any earlier regen loop exits on its
		/// next frame and only the newest one adds stamina.
		/// </summary>
		private static IEnumerator ApplyUncrouchedCrouchRestRegen(int threshold, float duration)
		{
			// Duration is floored at 1 second, so the restore to the real level, which passes 1f,
			// runs the regen for about a second.
			duration = Math.Max(1f, duration);
			threshold = Math.Max(0, threshold);

			if (threshold <= 0)
				yield break;

			int version;
			lock (CrouchRestRegenLock)
			{
				crouchRestRegenVersion++;
				version = crouchRestRegenVersion;
			}

			float elapsed = 0f;

			// Elapsed time accumulates Time.deltaTime, so the duration is measured in scaled game
			// time, one step per frame.
			while (elapsed < duration)
			{
				bool isCurrent;
				lock (CrouchRestRegenLock)
				{
					isCurrent = version == crouchRestRegenVersion;
				}

				if (!isCurrent)
					yield break;

				PlayerController controller = PlayerController.instance;
				PlayerAvatar avatar = PlayerAvatar.instance;

				if (controller != null)
				{
					bool isCrouching =
						GetRuntimeBool(controller, "Crouching", false) ||
						(avatar != null && GetRuntimeBool(avatar, "isCrouching", false));

					bool isSprinting =
						GetRuntimeBool(controller, "sprinting", false) ||
						(avatar != null && GetRuntimeBool(avatar, "isSprinting", false));

					if (!isCrouching && !isSprinting)
					{
						float maximumStamina = GetRuntimeFloat(controller, "EnergyStart", 40f);
						float currentStamina = GetRuntimeFloat(controller, "EnergyCurrent", maximumStamina);

						if (currentStamina < maximumStamina)
						{
							// Example: threshold 4 gives 2 stamina per second, about 0.033 per
							// frame at 60 fps, capped at EnergyStart.
							float regenPerSecond = (threshold * 1f) * 0.5f;
							float newStamina = Mathf.Min(maximumStamina, currentStamina + regenPerSecond * Time.deltaTime);
							TrySetReflectedMemberValue(controller, "EnergyCurrent", newStamina, out _);
						}
					}
				}

				elapsed += Time.deltaTime;
				yield return null;
			}
		}

		private static void ApplyRuntimeSprintSpeed(
			int threshold,
			List<TemporaryRuntimeValueChange> runtimeChanges,
			StringBuilder report)
		{
			PlayerController playerController = PlayerController.instance;
			if (playerController == null)
			{
				report.Append("PlayerController not found for Sprint Speed; ");
				return;
			}

            // Read the current sprint speed baseline and force a minimum above it.
            float baselineSprint = GetRuntimeFloat(playerController, "playerOriginalSprintSpeed", 5f);
			// Example: baseline 5 and threshold 2 give a sprint speed of 7, SprintSpeedCurrent 1.4
			// and a sprint drain of 12.
			float overrideSprintSpeed = baselineSprint * (1f + (threshold * 0.2f));
			float overrideDrain = 10f + threshold;

            ApplyFloatMinimum(playerController, "PlayerController", "SprintSpeedUpgrades", threshold, runtimeChanges, report);
            ApplyFloatMinimum(playerController, "PlayerController", "SprintSpeed", overrideSprintSpeed, runtimeChanges, report);
            ApplyFloatMinimum(playerController, "PlayerController", "SprintSpeedCurrent", 1f + (threshold * 0.2f), runtimeChanges, report);
            ApplyFloatMinimum(playerController, "PlayerController", "EnergySprintDrain", overrideDrain, runtimeChanges, report);
		}

		private static void ApplyRuntimeStamina(
			int threshold,
			List<TemporaryRuntimeValueChange> runtimeChanges,
			StringBuilder report)
		{
			PlayerController playerController = PlayerController.instance;
			if (playerController == null)
			{
				report.Append("PlayerController not found for Stamina; ");
				return;
			}

            // 40 base stamina plus 10 per threshold. Start and current are both raised
            // so the bar is full at the new maximum.
            float overrideEnergy = 40f + (threshold * 10f);
			
			// Example: threshold 3 gives 70 for both fields.
			ApplyFloatMinimum(playerController, "PlayerController", "EnergyStart", overrideEnergy, runtimeChanges, report);
			ApplyFloatMinimum(playerController, "PlayerController", "EnergyCurrent", overrideEnergy, runtimeChanges, report);
		}

		private static void ApplyRuntimeExtraJump(
			int threshold,
			List<TemporaryRuntimeValueChange> runtimeChanges,
			StringBuilder report)
		{
			PlayerController playerController = PlayerController.instance;
			if (playerController == null)
			{
				report.Append("PlayerController not found for Extra Jumps; ");
				return;
			}

            // JumpExtraCurrent is raised too so the extra jumps are available immediately.
            ApplyIntMinimum(playerController, "PlayerController", "JumpExtra", threshold, runtimeChanges, report);
			ApplyIntMinimum(playerController, "PlayerController", "JumpExtraCurrent", threshold, runtimeChanges, report);
		}

		private static void ApplyRuntimeTumbleWings(
			PlayerAvatar playerAvatar,
			int threshold,
			List<TemporaryRuntimeValueChange> runtimeChanges,
			StringBuilder report)
		{
			// Only the tracked upgrade level is raised; the native tumble-wings logic
			// is not invoked and keeps control of the visuals.
			ApplyFloatMinimum(playerAvatar, "PlayerAvatar", "upgradeTumbleWings", threshold, runtimeChanges, report);
            
            report.Append("Tumble Wings visuals left under native ItemUpgradePlayerTumbleWingsLogic control; ");
		}

        private static object GetPlayerPhysGrabber(PlayerAvatar playerAvatar)
        {
            object direct = GetReflectedMemberObject(playerAvatar, "physGrabber");
            if (direct != null)
            {
                return direct;
            }

            try
            {
                Component[] components = playerAvatar.GetComponentsInChildren<Component>(true);
                foreach (Component component in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    Type type = component.GetType();
                    if (string.Equals(type.Name, "PhysGrabber", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type.FullName, "PhysGrabber", StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
