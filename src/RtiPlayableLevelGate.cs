/*
 * Decides on the Unity main thread whether the local game is inside a fully generated, playable
 * level. RefreshOnMainThread caches the verdict in a lock-protected snapshot that any thread can
 * read through TryGetSnapshot. It also watches for transitions between refreshes. Leaving a
 * playable level, or moving straight to a different one, makes it tell RtiPlayerEffectLifecycle
 * and drop the local grab. Each refresh then passes the verdict to RtiEasyModeManager. A level is
 * identified by a key built from its name, the levels completed and the generator's instance ID.
 */
using System;
using BepInEx;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiPlayableLevelGate
    {
        /// <summary>
        /// Guards the four snapshot fields. The previousMainThread fields are touched only by
        /// RefreshOnMainThread and are not locked.
        /// </summary>
        private static readonly object SnapshotLock = new object();
        private static string snapshotLevelKey = "";
        private static string snapshotReport = "Playable level state has not been evaluated on the Unity main thread.";
        private static bool snapshotInitialized;
        private static bool snapshotPlayable;
        private static bool previousMainThreadPlayable;
        private static string previousMainThreadLevelKey = "";

        /// <summary>
        /// Transitions are computed from the previous refresh. Playable to not playable means lost.
        /// Playable to playable with a different non-blank key means changed, for example "L#2#10"
        /// to "L#3#20". Not playable to playable triggers nothing, so cleanup happens only on exit.
        /// </summary>
        public static void RefreshOnMainThread()
        {
            bool playable = TryEvaluateCurrentStateOnMainThread(out string levelKey, out string report);
            string reportToStore = string.IsNullOrWhiteSpace(report)
                ? "No playable level state report was available."
                : report;
            bool playableLost = previousMainThreadPlayable && !playable;
            bool levelChanged = previousMainThreadPlayable
                && playable
                && !string.IsNullOrWhiteSpace(previousMainThreadLevelKey)
                && !string.Equals(previousMainThreadLevelKey, levelKey, StringComparison.OrdinalIgnoreCase);
            string previousLevelKey = previousMainThreadLevelKey;

            previousMainThreadPlayable = playable;
            // The stored key is cleared while not playable, so the next entry is never compared
            // with an old level.
            previousMainThreadLevelKey = playable ? (levelKey ?? "") : "";

            lock (SnapshotLock)
            {
                // The snapshot is written before cleanup runs, so readers on other threads already
                // see the new state during cleanup.
                snapshotInitialized = true;
                snapshotPlayable = playable;
                snapshotLevelKey = levelKey ?? "";
                snapshotReport = reportToStore;
            }

            // When both conditions could hold, levelChanged picks the message. The lifecycle
            // notification comes before the grab release.
            if (playableLost || levelChanged)
            {
                string cleanupReason = levelChanged
                    ? "playable level changed from " + previousLevelKey + " to " + levelKey
                    : "playable level ended: " + reportToStore;
                RtiPlayerEffectLifecycle.NotifyPlayableLevelEnded(cleanupReason);
                ReleaseLocalGrabOnLevelExit(reportToStore);
            }

            // Runs on every refresh, whether or not the level is playable, with an empty key when
            // none exists.
            RtiEasyModeManager.TickOnMainThread(playable, levelKey ?? "", reportToStore);
        }

        /// <summary>
        /// Returns false until the first refresh. The key, the report and the verdict are copied
        /// under one lock, so they always come from the same refresh.
        /// </summary>
        public static bool TryGetSnapshot(out string levelKey, out string report)
        {
            lock (SnapshotLock)
            {
                levelKey = snapshotLevelKey;
                report = snapshotReport;
                return snapshotInitialized && snapshotPlayable;
            }
        }

        /// <summary>
        /// Rejects arena, shop, lobby, lobby menu, menu level and non-level states in that order,
        /// and reports the first that matches. It then requires RunManager with a current level, a
        /// generated LevelGenerator and a local PlayerAvatar. Each native read is wrapped so that
        /// an exception becomes false with a reason instead of escaping.
        /// </summary>
        public static bool TryEvaluateCurrentStateOnMainThread(out string levelKey, out string report)
        {
            levelKey = "";
            report = "";

            try
            {
                if (SemiFunc.RunIsArena())
                {
                    report = "The current run state is a post-game arena.";
                    return false;
                }

                if (SemiFunc.RunIsShop())
                {
                    report = "The current run state is the shop.";
                    return false;
                }

                if (SemiFunc.RunIsLobby())
                {
                    report = "The current run state is the lobby or pre-level van.";
                    return false;
                }

                if (SemiFunc.RunIsLobbyMenu())
                {
                    report = "The current run state is the lobby menu.";
                    return false;
                }

                if (SemiFunc.MenuLevel())
                {
                    report = "The current scene is a menu-level state.";
                    return false;
                }

                if (!SemiFunc.RunIsLevel())
                {
                    report = "SemiFunc.RunIsLevel returned false.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                report = "The native run-state check failed: " + ex.Message;
                return false;
            }

            RunManager runManager;
            try
            {
                runManager = RunManager.instance;
            }
            catch (Exception ex)
            {
                report = "RunManager.instance could not be read: " + ex.Message;
                return false;
            }

            if (runManager == null)
            {
                report = "RunManager.instance was null.";
                return false;
            }

            if (runManager.levelCurrent == null)
            {
                report = "RunManager.instance.levelCurrent was null.";
                return false;
            }

            LevelGenerator generator;
            try
            {
                generator = LevelGenerator.Instance;
            }
            catch (Exception ex)
            {
                report = "LevelGenerator.Instance could not be read: " + ex.Message;
                return false;
            }

            if (generator == null)
            {
                report = "LevelGenerator.Instance was null.";
                return false;
            }

            bool generated;
            try
            {
                generated = generator.Generated;
            }
            catch (Exception ex)
            {
                report = "LevelGenerator.Instance.Generated could not be read: " + ex.Message;
                return false;
            }

            if (!generated)
            {
                // Generated stays false during the van transition, so effects are not treated as
                // in-level there.
                report = "The level generator has not completed. This includes the pre-level van transition.";
                return false;
            }

            if (PlayerAvatar.instance == null)
            {
                report = "PlayerAvatar.instance was null.";
                return false;
            }

            string levelName;
            try
            {
                // Failures reading the key parts fall back to fixed values, so an accepted level
                // always gets a key.
                levelName = runManager.levelCurrent.name ?? "unnamed-level";
            }
            catch
            {
                levelName = "unnamed-level";
            }

            int completed;
            try
            {
                completed = runManager.levelsCompleted;
            }
            catch
            {
                completed = 0;
            }

            int generatorInstanceId;
            try
            {
                generatorInstanceId = generator.GetInstanceID();
            }
            catch
            {
                generatorInstanceId = 0;
            }

            // Example: "Level#3#-12345". The generator instance ID differs for each generator
            // object, so regenerating a level with the same name and count still yields a new key.
            levelKey = levelName + "#" + completed + "#" + generatorInstanceId;
            report =
                "Playable generated level accepted. "
                + "Level: " + levelName + "; "
                + "levels completed: " + completed + "; "
                + "generator instance: " + generatorInstanceId + ".";
            return true;
        }

        /// <summary>
        /// Runs only when PhysGrabber.instance exists and is holding something. The RTI attribution
        /// lookup feeds the log output only. Any exception is swallowed and logged only with
        /// extended logging.
        /// </summary>
        private static void ReleaseLocalGrabOnLevelExit(string stateReport)
        {
            try
            {
                PhysGrabber physGrabber = PhysGrabber.instance;
                if (physGrabber == null || !physGrabber.grabbed)
                {
                    return;
                }

                PhysGrabObject grabbedObject = null;
                try
                {
                    grabbedObject = SemiFunc.PhysGrabberLocalGetGrabbedPhysGrabObject();
                }
                catch
                {
                    grabbedObject = null;
                }

                TriggerAttributionRecord record = null;
                bool hadRtiAttribution = false;
                if (grabbedObject != null
                    && TriggerAttributionManager.TryGetAttribution(
                        grabbedObject.gameObject,
                        out TriggerAttributionRecord attribution))
                {
                    record = attribution;
                    hadRtiAttribution = true;
                }

                physGrabber.ReleaseObject(-1, 0.1f);

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI released the local player's grab before leaving the playable level.\n"
                        + "  Object: " + (grabbedObject == null ? "unknown" : grabbedObject.name) + "\n"
                        + "  RTI attributed: " + hadRtiAttribution + "\n"
                        + "  Effect: " + (record == null ? "" : record.Effect) + "\n"
                        + "  Command: " + (record == null ? "" : record.Command) + "\n"
                        + "  Trigger ID: " + (record == null ? "" : record.TriggerId) + "\n"
                        + "  State: " + stateReport);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI could not release the local grab while leaving the playable level: "
                        + ex.Message);
                }
            }
        }
    }
}
