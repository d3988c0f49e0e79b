/*
 * Records which trigger, user and command caused each spawned Unity object, in a lock-guarded map
 * keyed by the object's instance id. Local spawns register directly. Networked spawns arrive as a
 * Photon view id and are polled on the main thread until that view exists. Derived spawns copy the
 * record of the object they came from. Each registration tags the object with a marker component
 * holding its instance id, and local or networked enemy-category registrations also attach a
 * nameplate and a hardening controller. Lookups walk up the transform hierarchy or scan by
 * distance, and records older than ten minutes are swept lazily whenever an object is registered
 * or looked up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// MonoBehaviour that carries one attribution record on a GameObject; the record is null until
    /// a caller assigns one, so readers must handle the null case.
    /// </summary>
    public class RtiExplosionSourceAttribution : MonoBehaviour
    {
        public TriggerAttributionRecord SourceRecord { get; set; } = null;
    }

    /// <summary>
    /// All state is static, so one map serves the whole process, and every read or write of that
    /// map goes through AttributionLock.
    /// </summary>
    public static class TriggerAttributionManager
    {
        /// <summary>
        /// Guards RecordsByInstanceId and is held only around map access; Unity objects are read
        /// before or after it is taken, never while it is held.
        /// </summary>
        private static readonly object AttributionLock = new object();

        /// <summary>
        /// One record per Unity instance id; registering the same object again replaces its earlier
        /// record rather than adding a second one.
        /// </summary>
        private static readonly Dictionary<int, TriggerAttributionRecord> RecordsByInstanceId =
            new Dictionary<int, TriggerAttributionRecord>();

        /// <summary>
        /// Age limit measured from SpawnedAtUtc: a record registered 11 minutes ago is older than
        /// now minus 10 minutes and is dropped on the next sweep, while one registered 9 minutes
        /// ago stays.
        /// </summary>
        private static readonly TimeSpan RecordLifetime = TimeSpan.FromMinutes(10d);

        /// <summary>
        /// Registers a spawned object as RTI-caused.
        /// </summary>
        public static void RegisterSpawnedObject(
            GameObject spawnedObject,
            TriggerResult result,
            string displayName,
            string command,
            string category
        )
        {
            // `is null` tests only the C# reference, so a GameObject already destroyed on the
            // Unity side gets past this check.
            if (spawnedObject is null || result == null)
            {
                return;
            }

            // Runs before the map entry is written, so the slot registration stands even if a
            // later step throws.
            RtiConcurrentEventSlots.RegisterObject(spawnedObject, result.TriggerId);

            // Sweeps expired entries on each registration so the map cannot keep growing across
            // many spawns.
            CleanupExpiredRecords();

            int instanceId = spawnedObject.GetInstanceID();
            // The view id is 0 when no PhotonView is found near the object; TryGetPhotonViewId
            // describes the search order.
            int networkViewId = TryGetPhotonViewId(spawnedObject);
            string objectName = spawnedObject.name;

            // Reusing an existing marker keeps a re-registered object at one marker, whose
            // InstanceId is simply overwritten; Unity's overloaded == treats a destroyed component
            // as null here.
            TriggerAttributionMarker marker = spawnedObject.GetComponent<TriggerAttributionMarker>();

            if (marker == null)
            {
                marker = spawnedObject.AddComponent<TriggerAttributionMarker>();
            }

            marker.InstanceId = instanceId;

            // The trigger fields come from result and the caller's strings unchanged, with no
            // defaults applied, unlike the networked path.
            var record = new TriggerAttributionRecord
            {
                InstanceId = instanceId,
                NetworkViewId = networkViewId,
                ObjectName = objectName,

                TriggerId = result.TriggerId,
                User = result.User,
                Source = result.Source,
                TriggerKind = result.TriggerKind,
                Effect = result.Effect,
                Command = command,
                DisplayName = displayName,
                Category = category,

                SpawnedAtUtc = DateTime.UtcNow,
                SpawnedObject = spawnedObject,
            };

            // The indexer assignment overwrites any earlier record for the same instance id
            // instead of throwing as Add would.
            lock (AttributionLock)
            {
                RecordsByInstanceId[instanceId] = record;
            }

            // The detail log is gated on extended logging, whereas the networked path logs every
            // registration.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Registered trigger attribution: " +
                    "triggerId=" + record.TriggerId +
                    ", user=" + record.User +
                    ", category=" + record.Category +
                    ", displayName=" + record.DisplayName +
                    ", networkViewId=" + record.NetworkViewId +
                    ", object=" + spawnedObject.name
                );
            }

            // The category match ignores case, so "Enemy" and "ENEMY" both take this branch; only
            // this category gets the nameplate, the hardening controller and the attribution sync
            // broadcast.
            if (string.Equals(category, "enemy", StringComparison.OrdinalIgnoreCase))
            {
                RepoEnemyNameplate.Attach(spawnedObject, record);
                RtiHuntedLoomHardeningController.Attach(spawnedObject, record);
                RtiNetworkManager.BroadcastObjectAttributionSync(record);
            }
        }

        public static void RegisterNetworkedSpawnedObject(
            int networkViewId,
            string triggerId,
            string user,
            string source,
            string triggerKind,
            string effect,
            string command,
            string displayName,
            string category,
            string objectName
        )
        {
            // Zero or negative view ids are rejected with a warning and nothing is registered, so
            // no coroutine is started for them.
            if (networkViewId <= 0)
            {
                Plugin.Log.LogWarning(
                    "Cannot register networked RTI attribution because networkViewId was invalid.\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  User: " + user + "\n" +
                    "  Display Name: " + displayName
                );

                return;
            }

            // The lookup is deferred to a coroutine on the main-thread dispatcher because the
            // PhotonView for this id may not exist yet, and the coroutine keeps retrying until it
            // does or time runs out.
            MainThreadDispatcher.StartRoutine(
                RegisterNetworkedSpawnedObjectWhenReady(
                    networkViewId,
                    triggerId,
                    user,
                    source,
                    triggerKind,
                    effect,
                    command,
                    displayName,
                    category,
                    objectName
                )
            );
        }

        /// <summary>
        /// Polls for the PhotonView every 0.1 real seconds for up to 3 seconds, roughly 30
        /// attempts, then gives up with a warning. Real time drives both the deadline and the wait,
        /// so a paused or slowed Time.timeScale does not stretch the window.
        /// </summary>
        static IEnumerator RegisterNetworkedSpawnedObjectWhenReady(
            int networkViewId,
            string triggerId,
            string user,
            string source,
            string triggerKind,
            string effect,
            string command,
            string displayName,
            string category,
            string objectName
        )
        {
            const float timeoutSeconds = 3.0f;
            const float retryDelaySeconds = 0.1f;

            float timeoutAt = Time.realtimeSinceStartup + timeoutSeconds;

            while (Time.realtimeSinceStartup < timeoutAt)
            {
                PhotonView photonView;

                // A lookup that throws ends the coroutine at once with a warning; only a view that
                // is not present yet is retried.
                try
                {
                    photonView = PhotonView.Find(networkViewId);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        "RTI failed while looking up PhotonView for networked attribution.\n" +
                        "  Network View ID: " + networkViewId + "\n" +
                        "  Error: " + exception.Message
                    );

                    yield break;
                }

                // Unity's overloaded != treats a destroyed view or object as missing, so those
                // cases keep polling rather than registering.
                if (photonView != null && photonView.gameObject != null)
                {
                    RegisterNetworkedSpawnedObjectNow(
                        photonView.gameObject,
                        networkViewId,
                        triggerId,
                        user,
                        source,
                        triggerKind,
                        effect,
                        command,
                        displayName,
                        category,
                        objectName
                    );

                    // Ends the coroutine after one successful registration so the timeout warning
                    // below is not reached.
                    yield break;
                }

                yield return new WaitForSecondsRealtime(retryDelaySeconds);
            }

            // Reached only when the deadline passes without a view being found.
            Plugin.Log.LogWarning(
                "Could not register networked RTI attribution because PhotonView was not found before timeout.\n" +
                "  Network View ID: " + networkViewId + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  User: " + user + "\n" +
                "  Display Name: " + displayName
            );
        }

        /// <summary>
        /// Builds and stores a record for a networked object, filling gaps in the incoming strings.
        /// A blank user becomes "TwitchViewer", a blank category becomes "enemy", a blank object
        /// name falls back to the GameObject's own name, and the other null strings become empty.
        /// Unlike the local path it registers no event slot and sends no broadcast.
        /// </summary>
        static void RegisterNetworkedSpawnedObjectNow(
            GameObject spawnedObject,
            int networkViewId,
            string triggerId,
            string user,
            string source,
            string triggerKind,
            string effect,
            string command,
            string displayName,
            string category,
            string objectName
        )
        {
            if (spawnedObject is null)
            {
                Plugin.Log.LogWarning(
                    "Could not register networked RTI attribution because spawnedObject was null.\n" +
                    "  Network View ID: " + networkViewId
                );

                return;
            }

            CleanupExpiredRecords();

            int instanceId = spawnedObject.GetInstanceID();

            TriggerAttributionMarker marker = spawnedObject.GetComponent<TriggerAttributionMarker>();

            if (marker == null)
            {
                marker = spawnedObject.AddComponent<TriggerAttributionMarker>();
            }

            marker.InstanceId = instanceId;

            var record = new TriggerAttributionRecord
            {
                InstanceId = instanceId,
                NetworkViewId = networkViewId,
                ObjectName = string.IsNullOrWhiteSpace(objectName) ? spawnedObject.name : objectName,

                TriggerId = triggerId ?? "",
                User = string.IsNullOrWhiteSpace(user) ? "TwitchViewer" : user,
                Source = source ?? "",
                TriggerKind = triggerKind ?? "",
                Effect = effect ?? "",
                Command = command ?? "",
                DisplayName = displayName ?? "",
                Category = string.IsNullOrWhiteSpace(category) ? "enemy" : category,

                SpawnedAtUtc = DateTime.UtcNow,
                SpawnedObject = spawnedObject,
            };

            lock (AttributionLock)
            {
                RecordsByInstanceId[instanceId] = record;
            }

            // Because a blank category was defaulted to "enemy" above, a networked record sent
            // with no category still gets a nameplate and a hardening controller here.
            if (string.Equals(record.Category, "enemy", StringComparison.OrdinalIgnoreCase))
            {
                RepoEnemyNameplate.Attach(spawnedObject, record);
                RtiHuntedLoomHardeningController.Attach(spawnedObject, record);
            }

            Plugin.Log.LogInfo(
                "Registered networked RTI attribution:\n" +
                "  Trigger ID: " + record.TriggerId + "\n" +
                "  User: " + record.User + "\n" +
                "  Category: " + record.Category + "\n" +
                "  Display Name: " + record.DisplayName + "\n" +
                "  Network View ID: " + record.NetworkViewId + "\n" +
                "  Object: " + spawnedObject.name
            );
        }

        /// <summary>
        /// Attributes an object spawned as a consequence of an already attributed one. Every
        /// trigger, user and command field is copied from sourceRecord, while the instance id, view
        /// id, name and spawn time belong to the new object. derivedObjectName is used only in the
        /// log, and no enemy attachments or broadcast happen here even when the copied category is
        /// enemy.
        /// </summary>
        public static void RegisterDerivedSpawnedObject(
    GameObject spawnedObject,
    TriggerAttributionRecord sourceRecord,
    string derivedObjectName
)
        {
            if (spawnedObject is null || sourceRecord == null)
            {
                return;
            }

            // Registered under the source's trigger id rather than a new one.
            RtiConcurrentEventSlots.RegisterObject(spawnedObject, sourceRecord.TriggerId);

            CleanupExpiredRecords();

            int instanceId = spawnedObject.GetInstanceID();
            int networkViewId = TryGetPhotonViewId(spawnedObject);
            string objectName = spawnedObject.name;

            TriggerAttributionMarker marker = spawnedObject.GetComponent<TriggerAttributionMarker>();

            if (marker == null)
            {
                marker = spawnedObject.AddComponent<TriggerAttributionMarker>();
            }

            marker.InstanceId = instanceId;

            // SpawnedAtUtc is set fresh below, so a derived object gets its own ten-minute
            // lifetime even if the source record expires sooner.
            var record = new TriggerAttributionRecord
            {
                InstanceId = instanceId,
                NetworkViewId = networkViewId,
                ObjectName = objectName,

                TriggerId = sourceRecord.TriggerId,
                User = sourceRecord.User,
                Source = sourceRecord.Source,
                TriggerKind = sourceRecord.TriggerKind,
                Effect = sourceRecord.Effect,
                Command = sourceRecord.Command,
                DisplayName = sourceRecord.DisplayName,
                Category = sourceRecord.Category,

                SpawnedAtUtc = DateTime.UtcNow,
                SpawnedObject = spawnedObject,
            };

            lock (AttributionLock)
            {
                RecordsByInstanceId[instanceId] = record;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Registered derived trigger attribution: " +
                    "triggerId=" + record.TriggerId +
                    ", user=" + record.User +
                    ", category=" + record.Category +
                    ", displayName=" + record.DisplayName +
                    ", derivedObjectName=" + derivedObjectName +
                    ", object=" + spawnedObject.name
                );
            }
        }

        /// <summary>
        /// Variant for callers that hold the spawned object as type object.
        /// </summary>
        public static void RegisterSpawnedObjectFromUnknown(
            object spawnedObject,
            TriggerResult result,
            string displayName,
            string command,
            string category
        )
        {
            // Accepts a GameObject, any Component, or any type exposing a gameObject or transform
            // property; anything else, including null, is dropped, with a warning only under
            // extended logging.
            GameObject gameObject = TryExtractGameObject(spawnedObject);

            if (gameObject == null)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Could not extract GameObject for trigger attribution. " +
                        "Object type: " +
                        (spawnedObject == null ? "null" : spawnedObject.GetType().FullName)
                    );
                }

                return;
            }

            RegisterSpawnedObject(
                gameObject,
                result,
                displayName,
                command,
                category
            );
        }

        public static void UnregisterSpawnedObject(int instanceId)
        {
            // Zero is treated as no id and ignored; removing an id that is absent leaves the map
            // unchanged.
            if (instanceId == 0)
            {
                return;
            }

            // Removes by id only and does not sweep expired records.
            lock (AttributionLock)
            {
                RecordsByInstanceId.Remove(instanceId);
            }
        }

        /// <summary>
        /// Attempts to find attribution for a GameObject.
        /// This tries the object itself first, then parent objects.
        /// </summary>
        public static bool TryGetAttribution(
            GameObject gameObject,
            out TriggerAttributionRecord record
        )
        {
            // record stays null on every false return; TryGetValue also resets it to null on each
            // miss inside the loop.
            record = null;

            if (gameObject is null)
            {
                return false;
            }

            CleanupExpiredRecords();

            Transform current;

            // Reading transform on a destroyed object throws MissingReferenceException, so both
            // handlers return false and a destroyed object reads as unattributed instead of
            // throwing to the caller.
            try
            {
                current = gameObject.transform;
            }
            catch (MissingReferenceException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }

            // Walks from the object up through its parents and returns the first record found, so
            // a record on a child wins over one on an ancestor. A child with no record of its own
            // under a registered root resolves to the root's record.
            while (current != null)
            {
                int instanceId;

                try
                {
                    instanceId = current.gameObject.GetInstanceID();
                }
                catch (MissingReferenceException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

                // The lock is taken per step and released before moving to the parent.
                lock (AttributionLock)
                {
                    if (RecordsByInstanceId.TryGetValue(instanceId, out record))
                    {
                        return true;
                    }
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Finds RTI-spawned objects near a world position.
        /// </summary>
        public static string BuildNearbyAttributionReport(
            Vector3 position,
            float radius,
            int maxResults
        )
        {
            // A negative radius becomes 0, which matches only objects exactly at position, and
            // maxResults below 1 becomes 1, so at least one match is listed whenever any exist.
            radius = Mathf.Max(0f, radius);
            maxResults = Math.Max(1, maxResults);

            CleanupExpiredRecords();

            var allRecords = new List<TriggerAttributionRecord>();

            // Copies the records out under the lock so the Unity calls below run without holding
            // it, and so unregistering inside the loop does not change a map that is being
            // enumerated.
            lock (AttributionLock)
            {
                foreach (KeyValuePair<int, TriggerAttributionRecord> pair in RecordsByInstanceId)
                {
                    if (pair.Value == null)
                    {
                        continue;
                    }

                    allRecords.Add(pair.Value);
                }
            }

            var matches = new List<TriggerAttributionReportEntry>();

            foreach (TriggerAttributionRecord record in allRecords)
            {
                GameObject spawnedObject = record.SpawnedObject;

                // `is null` only catches records with no object reference; a destroyed object gets
                // past it and fails on the transform read below instead. Either way the stale
                // record is removed from the map.
                if (spawnedObject is null)
                {
                    UnregisterSpawnedObject(record.InstanceId);
                    continue;
                }

                Vector3 objectPosition;
                string objectName;

                try
                {
                    objectPosition = spawnedObject.transform.position;
                    objectName = spawnedObject.name;
                }
                catch (MissingReferenceException)
                {
                    UnregisterSpawnedObject(record.InstanceId);
                    continue;
                }
                catch (Exception)
                {
                    UnregisterSpawnedObject(record.InstanceId);
                    continue;
                }

                float distance = Vector3.Distance(position, objectPosition);

                // Objects exactly at the radius are kept, because only a strictly greater distance
                // is skipped.
                if (distance > radius)
                {
                    continue;
                }

                matches.Add(new TriggerAttributionReportEntry
                {
                    Record = record,
                    ObjectName = objectName,
                    Position = objectPosition,
                    Distance = distance,
                });
            }

            // Sorts nearest first; List.Sort is not stable, so objects at equal distances may come
            // out in either order.
            matches.Sort(delegate(TriggerAttributionReportEntry left, TriggerAttributionReportEntry right)
            {
                return left.Distance.CompareTo(right.Distance);
            });

            var builder = new System.Text.StringBuilder();

            builder.AppendLine("RTI attribution lookup:");
            builder.AppendLine("  Search Position: " + position.ToString());
            builder.AppendLine("  Radius: " + radius);
            // Matching Records counts every object in range, while Results Shown is capped by
            // maxResults: with 7 matches and maxResults 5 the header says 7 and entries 1 to 5 are
            // listed.
            builder.AppendLine("  Matching Records: " + matches.Count);

            if (matches.Count == 0)
            {
                builder.AppendLine("  No attributed spawned objects were found nearby.");
                return builder.ToString();
            }

            int count = Math.Min(maxResults, matches.Count);

            builder.AppendLine("  Results Shown: " + count);

            for (int i = 0; i < count; i++)
            {
                TriggerAttributionReportEntry entry = matches[i];
                TriggerAttributionRecord record = entry.Record;

                builder.AppendLine("  [" + (i + 1) + "]");
                builder.AppendLine("    Object: " + entry.ObjectName);
                builder.AppendLine("    Position: " + entry.Position.ToString());
                builder.AppendLine("    Distance: " + entry.Distance.ToString("0.00"));
                builder.AppendLine("    User: " + record.User);
                builder.AppendLine("    Source: " + record.Source);
                builder.AppendLine("    Trigger Kind: " + record.TriggerKind);
                builder.AppendLine("    Category: " + record.Category);
                builder.AppendLine("    Display Name: " + record.DisplayName);
                builder.AppendLine("    Command: " + record.Command);
                builder.AppendLine("    Effect: " + record.Effect);
                builder.AppendLine("    Trigger ID: " + record.TriggerId);
                builder.AppendLine("    Spawned At UTC: " + record.SpawnedAtUtc.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the view id of the first PhotonView found in this order: on the object, in its
        /// children including inactive ones, then in its parents. If none is found, the same three
        /// searches are run around an EnemyParent located in the same order. Returns 0 when nothing
        /// is found or any lookup throws.
        /// </summary>
        private static int TryGetPhotonViewId(GameObject gameObject)
        {
            if (gameObject is null)
            {
                return 0;
            }

            try
            {
                PhotonView photonView = gameObject.GetComponent<PhotonView>();

                if (photonView == null)
                {
                    photonView = gameObject.GetComponentInChildren<PhotonView>(true);
                }

                if (photonView == null)
                {
                    photonView = gameObject.GetComponentInParent<PhotonView>();
                }

                /*
                 * When no PhotonView is found around the object itself,
                 * fall back to the PhotonView around its EnemyParent.
                 */
                if (photonView == null)
                {
                    EnemyParent enemyParent =
                        gameObject.GetComponent<EnemyParent>();

                    if (enemyParent == null)
                    {
                        enemyParent =
                            gameObject.GetComponentInChildren<EnemyParent>(true);
                    }

                    if (enemyParent == null)
                    {
                        enemyParent =
                            gameObject.GetComponentInParent<EnemyParent>();
                    }

                    if (enemyParent != null)
                    {
                        photonView =
                            enemyParent.GetComponent<PhotonView>();

                        if (photonView == null)
                        {
                            photonView =
                                enemyParent.GetComponentInChildren<PhotonView>(true);
                        }

                        if (photonView == null)
                        {
                            photonView =
                                enemyParent.GetComponentInParent<PhotonView>();
                        }
                    }
                }

                if (photonView != null)
                {
                    return photonView.ViewID;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "RTI failed to resolve PhotonView ID for spawned object: " +
                    gameObject.name + ". " + exception.Message
                );
            }

            return 0;
        }

        /// <summary>
        /// Tries direct casts first, then reflection for a gameObject property and then a transform
        /// property, public or not. A property whose value is not the expected type falls through
        /// to the next attempt, and null means nothing matched.
        /// </summary>
        private static GameObject TryExtractGameObject(object value)
        {
            if (value == null)
            {
                return null;
            }

            GameObject gameObject = value as GameObject;

            if (!(gameObject is null))
            {
                return gameObject;
            }

            Component component = value as Component;

            if (!(component is null))
            {
                return component.gameObject;
            }

            Type type = value.GetType();

            PropertyInfo gameObjectProperty = type.GetProperty(
                "gameObject",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (gameObjectProperty != null)
            {
                object gameObjectValue = gameObjectProperty.GetValue(value, null);

                GameObject extractedGameObject = gameObjectValue as GameObject;

                if (!(extractedGameObject is null))
                {
                    return extractedGameObject;
                }
            }

            PropertyInfo transformProperty = type.GetProperty(
                "transform",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (transformProperty != null)
            {
                object transformValue = transformProperty.GetValue(value, null);

                Transform transform = transformValue as Transform;

                if (!(transform is null))
                {
                    return transform.gameObject;
                }
            }

            return null;
        }

        private static void CleanupExpiredRecords()
        {
            // The threshold is now minus the ten-minute lifetime, so any record stamped earlier
            // than it is dropped.
            DateTime expirationThreshold = DateTime.UtcNow - RecordLifetime;

            var expiredInstanceIds = new List<int>();

            lock (AttributionLock)
            {
                // Ids are collected first and removed after the loop, because removing from a
                // Dictionary while enumerating it throws; null records are swept as well.
                foreach (KeyValuePair<int, TriggerAttributionRecord> pair in RecordsByInstanceId)
                {
                    TriggerAttributionRecord record = pair.Value;

                    if (record == null)
                    {
                        expiredInstanceIds.Add(pair.Key);
                        continue;
                    }

                    if (record.SpawnedAtUtc < expirationThreshold)
                    {
                        expiredInstanceIds.Add(pair.Key);
                    }
                }

                foreach (int instanceId in expiredInstanceIds)
                {
                    RecordsByInstanceId.Remove(instanceId);
                }
            }
        }
    }
}
