/*
 * Gives each new playable level one Easy Mode starting weapon, driven by repeated calls to
 * TickOnMainThread that pass whether the game is playable, a level key and a state text for
 * logging. The static fields form one per-level state: a new key resets the counters and arms a
 * short delay, and later ticks try RepoBoonExecutor.TrySpawnEasyModeStartingWeapon. Retryable
 * failures wait and try again, up to a cap. Success, a non-retryable failure or the cap all mark
 * the level as handled. Work is skipped off the main thread and, for spawning, on clients that are
 * not host or singleplayer.
 */
using System;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiEasyModeManager
    {
        /// <summary>
        /// The first attempt can happen no earlier than this many real seconds after a new level
        /// key is seen.
        /// </summary>
        private const float InitialSpawnDelaySeconds = 0.75f;
        private const float RetryIntervalSeconds = 0.5f;
        private const int MaximumSpawnAttempts = 20;

        /// <summary>
        /// Once true, ticks do nothing until the key changes or the game stops being playable.
        /// </summary>
        private static bool levelHandled;
        private static int spawnAttemptCount;
        private static float nextSpawnAttemptRealtime;
        private static string activeLevelKey = "";

        public static void TickOnMainThread(bool playable, string levelKey, string stateReport)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                return;
            }

            string normalizedLevelKey = levelKey ?? "";

            // Leaving a playable state clears everything, so returning to the same level key later
            // counts as a new level.
            if (!playable || string.IsNullOrWhiteSpace(normalizedLevelKey))
            {
                activeLevelKey = "";
                levelHandled = false;
                spawnAttemptCount = 0;
                nextSpawnAttemptRealtime = 0f;
                return;
            }

            // Keys are compared case-insensitively. For example, a key first seen at realtime 10.0
            // arms the first attempt for 10.75 or later.
            if (!string.Equals(activeLevelKey, normalizedLevelKey, StringComparison.OrdinalIgnoreCase))
            {
                activeLevelKey = normalizedLevelKey;
                levelHandled = false;
                spawnAttemptCount = 0;
                nextSpawnAttemptRealtime =
                    Time.realtimeSinceStartup + InitialSpawnDelaySeconds;

                // With Easy Mode off when the level starts, the level is closed at once, so
                // turning it on mid-level gives no weapon until the key changes.
                if (Plugin.EasyMode == null || !Plugin.EasyMode.Value)
                {
                    levelHandled = true;
                    return;
                }

                if (RtiHostAuthoritativeModeSettings.IsHostOrSingleplayer())
                {
                    Plugin.Log.LogInfo(
                        "Easy Mode scheduled a starting weapon for the new playable level.\n" +
                        "  Level key: " + activeLevelKey + "\n" +
                        "  State: " + stateReport);
                }
            }

            if (levelHandled)
            {
                return;
            }

            // This catches Easy Mode being turned off while attempts are still pending.
            if (Plugin.EasyMode == null || !Plugin.EasyMode.Value)
            {
                levelHandled = true;
                return;
            }

            // Non-hosts return without marking the level handled, so the check repeats on every
            // tick.
            if (!RtiHostAuthoritativeModeSettings.IsHostOrSingleplayer())
            {
                return;
            }

            if (Time.realtimeSinceStartup < nextSpawnAttemptRealtime)
            {
                return;
            }

            // The count goes up before the attempt, so logs show attempts numbered from 1.
            spawnAttemptCount++;

            bool retryable;
            string result;

            if (RepoBoonExecutor.TrySpawnEasyModeStartingWeapon(
                    out retryable,
                    out result))
            {
                levelHandled = true;

                Plugin.Log.LogInfo(
                    "Easy Mode starting weapon spawned.\n" +
                    "  Level key: " + activeLevelKey + "\n" +
                    "  Attempt: " + spawnAttemptCount +
                    "/" + MaximumSpawnAttempts + "\n" +
                    "  " + result.Replace("\n", "\n  "));

                return;
            }

            // A failure the executor reports as final ends the attempts for this level right away.
            if (!retryable)
            {
                levelHandled = true;

                Plugin.Log.LogInfo(
                    "Easy Mode did not spawn a starting weapon for this level.\n" +
                    "  Level key: " + activeLevelKey + "\n" +
                    "  Reason: " + result.Replace("\n", "\n  "));

                return;
            }

            // The twentieth retryable failure ends the attempts. That is at least 0.75 + 19 × 0.5
            // = 10.25 real seconds after the key change, or later if ticks come less often.
            if (spawnAttemptCount >= MaximumSpawnAttempts)
            {
                levelHandled = true;

                Plugin.Log.LogWarning(
                    "Easy Mode could not spawn its starting weapon before the retry limit was reached.\n" +
                    "  Level key: " + activeLevelKey + "\n" +
                    "  Attempts: " + spawnAttemptCount + "\n" +
                    "  Last reason: " + result.Replace("\n", "\n  "));

                return;
            }

            // Real time is used here, so the retry spacing ignores the game's time scale.
            nextSpawnAttemptRealtime =
                Time.realtimeSinceStartup + RetryIntervalSeconds;
        }
    }
}
