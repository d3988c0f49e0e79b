/*
 * Resolves each enabled enemy's setup by name through RepoEnemyResolver, once per playable scene,
 * and logs how many resolved and how many failed. StartWatcher launches one endless coroutine that
 * polls readiness every real-time second. When the scene name changes, the coroutine waits
 * InitialDelaySeconds before running a pass. A pass stops early when the scene stops being ready
 * or changes, and every setting comes from fixed constants in RtiEnemySpawnWarmupOptions.
 */
using System;
using System.Collections;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Each option is a constant getter, so Enabled is always true and the watcher's Enabled check
    /// never skips a tick.
    /// </summary>
    internal static class RtiEnemySpawnWarmupOptions
    {
        public static bool Enabled
        {
            get
            {
                return true;
            }
        }

        public static bool IncludeModdedEnemies
        {
            get
            {
                return true;
            }
        }

        public static float InitialDelaySeconds
        {
            get
            {
                return 3f;
            }
        }

        public static float PerEnemyDelaySeconds
        {
            get
            {
                return 0.15f;
            }
        }

        /// <summary>
        /// At 0.15 seconds per enemy, a full pass of 64 enemies takes at least 9.6 seconds of real
        /// time.
        /// </summary>
        public static int MaximumEnemiesPerPass
        {
            get
            {
                return 64;
            }
        }

        public static void BindConfigs(BepInEx.Configuration.ConfigFile config)
        {
            // The warmup is always on and uses fixed defaults rather than
            // user options. No configuration entries are needed here.
        }
    }

    internal static class RtiEnemySpawnWarmupManager
    {
        /// <summary>
        /// Never cleared here, so any StartWatcher call after the first does nothing.
        /// </summary>
        private static bool watcherStarted;
        private static string lastSceneName = "";
        /// <summary>
        /// This is the realtimeSinceStartup value after which the pending pass for lastSceneName
        /// may begin.
        /// </summary>
        private static float sceneReadyAtRealtime;
        private static bool currentSceneWarmupCompleted;

        public static void StartWatcher()
        {
            if (watcherStarted)
                return;

            watcherStarted = true;
            MainThreadDispatcher.StartRoutine(WarmupWatcherCoroutine());
        }

        private static IEnumerator WarmupWatcherCoroutine()
        {
            while (true)
            {
                // Real-time waits ignore Time.timeScale, so polling continues while the game is
                // paused or slowed.
                yield return new WaitForSecondsRealtime(1f);

                if (!RtiEnemySpawnWarmupOptions.Enabled)
                    continue;

                string sceneName;
                if (!IsWarmupStateReady(out sceneName))
                {
                    // Leaving the ready state clears completion but keeps lastSceneName. Returning
                    // to the same scene therefore runs another pass as soon as it is ready again,
                    // with no new initial delay.
                    currentSceneWarmupCompleted = false;
                    continue;
                }

                if (!string.Equals(sceneName, lastSceneName, StringComparison.OrdinalIgnoreCase))
                {
                    lastSceneName = sceneName;
                    // For example, if readiness for a new scene is seen at 100 seconds, the pass
                    // starts no earlier than 103 seconds.
                    sceneReadyAtRealtime = UnityEngine.Time.realtimeSinceStartup + RtiEnemySpawnWarmupOptions.InitialDelaySeconds;
                    currentSceneWarmupCompleted = false;
                }

                if (currentSceneWarmupCompleted)
                    continue;
                if (UnityEngine.Time.realtimeSinceStartup < sceneReadyAtRealtime)
                    continue;

                // Yielding the nested enumerator runs the pass to its end inside this coroutine.
                // Completion is set even after an early stop, and the next tick resets it if the
                // scene name has changed.
                yield return WarmupCurrentEnemySetCoroutine(sceneName);
                currentSceneWarmupCompleted = true;
            }
        }

        private static IEnumerator WarmupCurrentEnemySetCoroutine(string sceneName)
        {
            System.Collections.Generic.List<EnemyDefinition> enemies =
                EnemyRegistry.GetEnabledEnemiesForWarmupSnapshot(RtiEnemySpawnWarmupOptions.IncludeModdedEnemies);

            int maximumEnemies = RtiEnemySpawnWarmupOptions.MaximumEnemiesPerPass;
            int attemptedCount = 0;
            int cachedCount = 0;
            int failedCount = 0;

            // Resolve the common font before repeated enemy warmup queries begin.
            try
            {
                RtiFontManager.GetFontAsset();
            }
            catch
            {
            }

            foreach (EnemyDefinition enemy in enemies)
            {
                if (enemy == null || string.IsNullOrWhiteSpace(enemy.Name))
                    continue;
                // Only entries that are actually attempted count toward the cap. Null or unnamed
                // entries are skipped for free.
                if (attemptedCount >= maximumEnemies)
                    break;

                string currentSceneName;
                // Readiness and scene name are checked again before every enemy, so a pass never
                // carries on into a different or unready scene.
                if (!IsWarmupStateReady(out currentSceneName) ||
                    !string.Equals(currentSceneName, sceneName, StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }

                attemptedCount++;

                EnemySetup cachedSetup;
                string cachedReport;
                if (RepoEnemyResolver.TryGetEnemySetupByName(enemy.Name, out cachedSetup, out cachedReport))
                    cachedCount++;
                else
                    failedCount++;

                // Spacing the lookups apart spreads the resolution work across many frames instead
                // of doing it all in one.
                yield return new WaitForSecondsRealtime(RtiEnemySpawnWarmupOptions.PerEnemyDelaySeconds);
            }

            // Nothing is logged when no enemy was attempted.
            if (attemptedCount > 0)
            {
                Plugin.Log.LogInfo(
                    "RTI enemy spawn warmup completed for " + sceneName +
                    ". Cached/resolved: " + cachedCount + "/" + attemptedCount +
                    (failedCount > 0 ? "; failed: " + failedCount + "." : "."));
            }
        }

        /// <summary>
        /// The gate's reason text is discarded. Only the ready flag and the scene name are used.
        /// </summary>
        private static bool IsWarmupStateReady(out string sceneName)
        {
            string reason;
            return RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out sceneName, out reason);
        }
    }
}
