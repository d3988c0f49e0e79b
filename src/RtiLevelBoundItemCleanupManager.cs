/*
 * Removes spawned items once the game moves past the extraction level they were spawned on.
 * Register stores a record for each object and tries to tie it to the current extraction level
 * right away. A hidden, scene-persistent GameObject holds a controller that runs UpdateRecords
 * every half second of game time. That pass drops destroyed objects and ties waiting records to an
 * extraction level once one exists. It also expires tied records whose stored level key no longer
 * matches the current one. Expired objects are passed to RepoBoonExecutor.CleanupConfiguredItemNow
 * after the lock on the shared record list is released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiLevelBoundItemCleanupManager
    {
        /// <summary>
        /// This is measured in Time.time, so checks stop while the time scale is zero.
        /// </summary>
        private const float CheckIntervalSeconds = 0.5f;

        /// <summary>
        /// Guards Records, which both Register and UpdateRecords change.
        /// </summary>
        private static readonly object LockObject = new object();
        private static readonly List<LevelBoundItemRecord> Records =
            new List<LevelBoundItemRecord>();

        /// <summary>
        /// Created on the first registration and kept across scene loads by DontDestroyOnLoad.
        /// </summary>
        private static GameObject runtimeObject;

        public static void Register(
            GameObject spawnedObject,
            string boonName,
            string itemName,
            string user,
            string triggerId)
        {
            // A null object is ignored, and the runtime is not created for it.
            if (spawnedObject == null)
            {
                return;
            }

            EnsureRuntime();

            LevelBoundItemRecord record = new LevelBoundItemRecord
            {
                SpawnedObject = spawnedObject,
                BoonName = boonName ?? "",
                ItemName = itemName ?? "",
                User = user ?? "",
                TriggerId = triggerId ?? ""
            };

            // An item spawned while an extraction level is already present starts out tied to it.
            // Otherwise UpdateRecords keeps trying to tie it.
            TryAttachToCurrentExtractionLevel(record);

            lock (LockObject)
            {
                Records.Add(record);
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI configured item registered for level cleanup.\n" +
                    "  Boon: " + record.BoonName + "\n" +
                    "  Item: " + record.ItemName + "\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Attached to extraction level: " + record.AttachedToExtractionLevel + "\n" +
                    "  Extraction level: " + record.ExtractionLevelName + "\n" +
                    "  User: " + record.User + "\n" +
                    "  Trigger ID: " + record.TriggerId);
            }
        }

        private static void EnsureRuntime()
        {
            // Unity's overloaded null check also catches a destroyed object, so the runtime is
            // rebuilt if it was destroyed.
            if (runtimeObject != null)
            {
                return;
            }

            runtimeObject = new GameObject(
                "RTI Level Item Cleanup Runtime");

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            runtimeObject.hideFlags =
                HideFlags.HideAndDontSave;

            UnityEngine.Object.DontDestroyOnLoad(runtimeObject);

            runtimeObject.AddComponent<RtiLevelBoundItemCleanupController>();
        }

        private static void UpdateRecords()
        {
            // Expired records are gathered here so the cleanup calls run outside the lock.
            List<LevelBoundItemRecord> expiredRecords =
                new List<LevelBoundItemRecord>();

            lock (LockObject)
            {
                // Walking backwards lets RemoveAt run without skipping the next entry.
                for (int index = Records.Count - 1; index >= 0; index--)
                {
                    LevelBoundItemRecord record = Records[index];

                    // Records whose object was already destroyed are dropped with no cleanup call.
                    if (record == null || record.SpawnedObject == null)
                    {
                        Records.RemoveAt(index);
                        continue;
                    }

                    // A record not yet tied to a level is never expired; it only tries to tie
                    // itself on each pass.
                    if (!record.AttachedToExtractionLevel)
                    {
                        if (TryAttachToCurrentExtractionLevel(record))
                        {
                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    "RTI level cleanup item attached to generated extraction level.\n" +
                                    "  Boon: " + record.BoonName + "\n" +
                                    "  Item: " + record.ItemName + "\n" +
                                    "  Object: " + record.SpawnedObject.name + "\n" +
                                    "  Extraction level: " + record.ExtractionLevelName + "\n" +
                                    "  Level key: " + record.ExtractionLevelKey);
                            }
                        }
                        else if (
                            !record.LoggedWaitingForExtractionLevel &&
                            Plugin.ExtendedLogging.Value)
                        {
                            // This flag limits the waiting message to one per record. A later
                            // successful tie clears it again.
                            record.LoggedWaitingForExtractionLevel = true;

                            Plugin.Log.LogInfo(
                                "RTI level cleanup item is waiting for the next generated extraction level.\n" +
                                "  Boon: " + record.BoonName + "\n" +
                                "  Item: " + record.ItemName + "\n" +
                                "  Object: " + record.SpawnedObject.name);
                        }

                        continue;
                    }

                    // The key is a level name plus the number of completed levels. For example, a
                    // level named X with levelsCompleted 2 gives "X#2". The count goes up when the
                    // run advances, so a record expires even if the next level has the same name.
                    string currentLevelKey = GetCurrentLevelKey();

                    if (!string.Equals(
                            currentLevelKey,
                            record.ExtractionLevelKey,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        Records.RemoveAt(index);
                        expiredRecords.Add(record);
                    }
                }
            }

            foreach (LevelBoundItemRecord record in expiredRecords)
            {
                // The object is checked again here because it may have been destroyed since it was
                // collected.
                if (record == null || record.SpawnedObject == null)
                {
                    continue;
                }

                RepoBoonExecutor.CleanupConfiguredItemNow(
                    record.SpawnedObject,
                    record.BoonName,
                    record.ItemName,
                    record.User,
                    record.TriggerId,
                    "Level mode; left extraction level " +
                    record.ExtractionLevelName);
            }
        }

        /// <summary>
        /// Ties a record to the current extraction level only when the playable gate passes and an
        /// ExtractionPoint exists. It stores that level's key and name as the record's reference.
        /// </summary>
        private static bool TryAttachToCurrentExtractionLevel(
            LevelBoundItemRecord record)
        {
            if (record == null)
            {
                return false;
            }

            if (!IsCurrentGeneratedExtractionLevel())
            {
                return false;
            }

            record.AttachedToExtractionLevel = true;
            record.ExtractionLevelKey = GetCurrentLevelKey();
            record.ExtractionLevelName = GetCurrentLevelName();
            record.LoggedWaitingForExtractionLevel = false;

            return true;
        }

        private static bool IsCurrentGeneratedExtractionLevel()
        {
            string normalized;
            string result;

            // Only the gate's result matters here; its out values are not used.
            if (!RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(
                    out normalized,
                    out result))
            {
                return false;
            }

            try
            {
                // Any exception from the lookup is treated as no extraction level.
                return UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>() != null;
            }
            catch
            {
                return false;
            }
        }

        private static string GetCurrentLevelKey()
        {
            if (RunManager.instance == null)
            {
                // A fixed key is returned when there is no RunManager instance.
                return "no-run-manager";
            }

            string levelName = GetCurrentLevelName();

            int levelsCompleted = 0;

            try
            {
                levelsCompleted = RunManager.instance.levelsCompleted;
            }
            catch
            {
                // If the completed count can't be read, it is treated as 0.
                levelsCompleted = 0;
            }

            return levelName + "#" + levelsCompleted;
        }

        private static string GetCurrentLevelName()
        {
            try
            {
                if (
                    RunManager.instance != null &&
                    RunManager.instance.levelCurrent != null)
                {
                    // A level with a null name gives "unnamed-level". A missing level or any
                    // exception gives "unknown-level".
                    return RunManager.instance.levelCurrent.name ?? "unnamed-level";
                }
            }
            catch
            {
            }

            return "unknown-level";
        }

        private sealed class LevelBoundItemRecord
        {
            public GameObject SpawnedObject { get; set; }

            public string BoonName { get; set; } = "";

            public string ItemName { get; set; } = "";

            public string User { get; set; } = "";

            public string TriggerId { get; set; } = "";

            /// <summary>
            /// Set only by TryAttachToCurrentExtractionLevel. It stays true until the record is
            /// removed.
            /// </summary>
            public bool AttachedToExtractionLevel { get; set; }

            public string ExtractionLevelKey { get; set; } = "";

            public string ExtractionLevelName { get; set; } = "";

            public bool LoggedWaitingForExtractionLevel { get; set; }
        }

        private sealed class RtiLevelBoundItemCleanupController : MonoBehaviour
        {
            /// <summary>
            /// This starts at 0, so the first Update after the controller is created runs a check
            /// right away.
            /// </summary>
            private float nextCheckTime;

            private void Update()
            {
                if (Time.time < nextCheckTime)
                {
                    return;
                }

                nextCheckTime = Time.time + CheckIntervalSeconds;

                UpdateRecords();
            }
        }
    }
}
