/*
 * Runs two kinds of triggered events: a teleport that moves each resolved target player to a
 * destination found within a distance range worked out for that player, and a directed enemy event
 * that spawns enemies near each target and keeps steering them toward that player. Both first pass
 * CanExecuteEvents and resolve their targets, then loop over the targets while counting outcomes,
 * and return false with a diagnostic message when nothing succeeded. Each directed enemy is handed
 * to a coroutine. The coroutine either drives a recognised enemy director or, when none is found,
 * writes target fields on the spawned object itself on every tick. A lock-guarded set of
 * controller keys lets only one coroutine drive a given director for each event, trigger, target
 * player and director type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Each target is handled on its own: it gets a distance range from its current position,
        /// its own destination search, a presentation effect, a local apply and a network sync. The
        /// event succeeds when at least one target was teleported. In both outcomes the message
        /// holds a multi-line report for the caller to log.
        /// </summary>
        private static bool TryExecuteTeleportEvent(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";
            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            string targetReason;
            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out targetReason);
            if (targets.Count == 0)
            {
                message = "Could not execute Teleport because no event targets were found.";
                return false;
            }

            // Soft exposure is registered before any destination search. It is therefore recorded
            // even if every teleport later fails.
            RegisterSoftEventExposureForTargets(eventDefinition, result, targets, 10f, "teleport event");

            // Captured once before the loop and reused unchanged in both the failure report and
            // the success report.
            string teleportCacheStatus = RtiTeleportLocationCache.GetStatusForLog();
            int volume = RtiTeleportEventOptions.SfxVolume;

            int successCount = 0;
            int destinationFailureCount = 0;
            int skippedTargetCount = 0;
            int localApplyCount = 0;
            int syncCount = 0;
            int evaluatedTargetCount = 0;
            // These accumulators start at opposite extremes, so the first evaluated target
            // overwrites them. minimumDistanceUsed and maximumDistanceUsed end as the lowest and
            // highest per-target minimum distance. minimumMaximumDistanceUsed and
            // maximumMinimumDistanceUsed end as the lowest and highest per-target maximum
            // distance.
            float minimumDistanceUsed = float.MaxValue;
            float maximumDistanceUsed = 0f;
            float maximumMinimumDistanceUsed = 0f;
            float minimumMaximumDistanceUsed = float.MaxValue;
            Vector3 lastDestination = Vector3.zero;
            StringBuilder detailBuilder = new StringBuilder();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Null entries count as skipped but add no detail line.
                if (target == null)
                {
                    skippedTargetCount++;
                    continue;
                }

                Transform targetTransform = GetEventTargetTransform(target);
                if (targetTransform == null)
                {
                    skippedTargetCount++;
                    AppendLimitedTeleportLog(detailBuilder, "Skipped target because no transform was available: " + FormatEventTargetForLog(target));
                    continue;
                }

                Vector3 sourcePosition = targetTransform.position;

                RtiTeleportEventOptions.GetEffectiveDistanceRangeForOrigin(
                    sourcePosition,
                    out float minimumDistance,
                    out float maximumDistance,
                    out string distanceReport);
                // A target is counted as evaluated as soon as its range exists, even if no
                // destination is found afterwards. The summary below prints the accumulators only
                // when this count is above zero.
                evaluatedTargetCount++;
                // Example: two targets with ranges 5-20 and 8-25 leave minimumDistanceUsed at 5,
                // maximumDistanceUsed at 8, minimumMaximumDistanceUsed at 20 and
                // maximumMinimumDistanceUsed at 25.
                minimumDistanceUsed = Mathf.Min(minimumDistanceUsed, minimumDistance);
                maximumDistanceUsed = Mathf.Max(maximumDistanceUsed, minimumDistance);
                maximumMinimumDistanceUsed = Mathf.Max(maximumMinimumDistanceUsed, maximumDistance);
                minimumMaximumDistanceUsed = Mathf.Min(minimumMaximumDistanceUsed, maximumDistance);

                if (!RtiTeleportDestinationResolver.TryFindDestination(
                    sourcePosition,
                    minimumDistance,
                    maximumDistance,
                    out Vector3 destination,
                    out string destinationReport))
                {
                    // A failed destination has its own counter and is not counted as a skipped
                    // target. The loop moves on to the next target.
                    destinationFailureCount++;
                    AppendLimitedTeleportLog(
                        detailBuilder,
                        "Failed destination for " + FormatEventTargetForLog(target) +
                        ". Effective distance range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") +
                        ". Distance range report: " + distanceReport + ". Destination report: " + destinationReport);
                    continue;
                }

                // One effect data string feeds the presentation, the local apply and the network
                // sync. This keeps all three in agreement on source, destination and volume.
                string effectData = RtiTeleportManager.BuildEffectData(sourcePosition, destination, volume);
                // A one-element list makes the apply and the sync below act only on this target,
                // not on the whole target list.
                List<RtiTargetPlayerInfo> targetInfos = new List<RtiTargetPlayerInfo>
                {
                    target
                };

                // The presentation plays on this machine whether or not the apply and sync below
                // succeed.
                RtiTeleportManager.PlayPresentationFromEffectData(effectData, result.User, result.TriggerId, "host/local execution");

                // Duration 0.1 and strength 1 are fixed values for the teleport. localReport is
                // kept for the per-target log line in both branches below.
                bool localApplied = RtiPlayerEffectManager.ApplyLocalIfTargeted(
                    eventDefinition.Command,
                    eventDefinition.Name,
                    duration: 0.1f,
                    strength: 1f,
                    targets: targetInfos,
                    user: result.User,
                    triggerId: result.TriggerId,
                    reason: out string localReport,
                    effectData: effectData);

                bool synced = RtiNetworkManager.BroadcastPlayerEffectSync(
                    result,
                    eventDefinition.Command,
                    eventDefinition.Name,
                    duration: 0.1f,
                    strength: 1f,
                    targets: targetInfos,
                    effectData: effectData);

                if (localApplied)
                {
                    localApplyCount++;
                }

                if (synced)
                {
                    syncCount++;
                }

                // A target counts as teleported if it was applied here or a sync was sent. In
                // single-player it counts even when neither happened. Example: in multiplayer,
                // with both the apply and the sync false, the target goes to the else branch and
                // is counted as skipped. The destination is already known in that case.
                if (localApplied || synced || !SemiFunc.IsMultiplayer())
                {
                    successCount++;
                    lastDestination = destination;
                    AppendLimitedTeleportLog(
                        detailBuilder,
                        "Teleported target " + FormatEventTargetForLog(target) + " from " + sourcePosition.ToString() +
                        " to " + destination.ToString() +
                        ". Applied locally: " + localApplied.ToString() +
                        ". Sync sent: " + synced.ToString() + ". Local apply reason: " + localReport +
                        ". Effective distance range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") +
                        ". Distance range report: " + distanceReport + ". Destination: " + destinationReport);
                }
                else
                {
                    skippedTargetCount++;
                    AppendLimitedTeleportLog(
                        detailBuilder,
                        "Resolved target and destination, but Teleport was not applied or synced for " + FormatEventTargetForLog(target) +
                        ". Effective distance range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") +
                        ". Distance range report: " + distanceReport + ". Local apply reason: " + localReport);
                }
            }

            string usedDistanceSummary;
            // With no evaluated target the accumulators still hold their start values, so they are
            // not printed. When every target had the same range, both pairs collapse and a single
            // range such as "5 - 20" is shown. Otherwise the spread of minimums and of maximums is
            // reported, together with the target count.
            if (evaluatedTargetCount <= 0)
            {
                usedDistanceSummary = "No target distance ranges were resolved.";
            }
            else if (Mathf.Approximately(minimumDistanceUsed, maximumDistanceUsed) &&
                Mathf.Approximately(maximumMinimumDistanceUsed, minimumMaximumDistanceUsed))
            {
                usedDistanceSummary = minimumDistanceUsed.ToString("0.###") + " - " + minimumMaximumDistanceUsed.ToString("0.###");
            }
            else
            {
                usedDistanceSummary = "Minimum distances " + minimumDistanceUsed.ToString("0.###") + " - " + maximumDistanceUsed.ToString("0.###") +
                    "; maximum distances " + minimumMaximumDistanceUsed.ToString("0.###") + " - " + maximumMinimumDistanceUsed.ToString("0.###") +
                    "; targets evaluated " + evaluatedTargetCount.ToString();
            }

            // The percent range is only meaningful in PlayerReachableDistancePercentage mode. In
            // any other mode the report says it is not used.
            string configuredDistanceRange = RtiTeleportEventOptions.DistanceMode == RtiTeleportDistanceMode.PlayerReachableDistancePercentage
                ? RtiTeleportEventOptions.MinimumDistancePercent.ToString("0.###") + "% - " + RtiTeleportEventOptions.MaximumDistancePercent.ToString("0.###") + "%"
                : "Not used in Fixed mode";

            // successCount alone decides the return value. Destination failures and skips only
            // feed the report.
            if (successCount <= 0)
            {
                message = "Teleport failed for every target.\n" +
                    "  Target count: " + targets.Count.ToString() + "\n" +
                    "  Failed destination count: " + destinationFailureCount.ToString() + "\n" +
                    "  Skipped target count: " + skippedTargetCount.ToString() + "\n" +
                    "  Target reason: " + targetReason + "\n" +
                    "  Distance mode: " + RtiTeleportEventOptions.DistanceMode.ToString() + "\n" +
                    "  Configured distance percent range: " + configuredDistanceRange + "\n" +
                    "  Effective distance range summary: " + usedDistanceSummary + "\n" +
                    "  Indoor fallback ranges: " + (RtiTeleportEventOptions.UseIndoorFallbackRanges ? "Enabled" : "Disabled") + "\n" +
                    "  Teleport cache: " + teleportCacheStatus + "\n" +
                    "  Details:\n" + detailBuilder.ToString().TrimEnd();
                return false;
            }

            message = "Executed Teleport event.\n" +
                "  User: " + result.User + "\n" +
                "  Target count: " + targets.Count.ToString() + "\n" +
                "  Successful teleports: " + successCount.ToString() + "\n" +
                "  Failed destinations: " + destinationFailureCount.ToString() + "\n" +
                "  Skipped targets: " + skippedTargetCount.ToString() + "\n" +
                "  Local apply count: " + localApplyCount.ToString() + "\n" +
                "  Network sync count: " + syncCount.ToString() + "\n" +
                "  Distance mode: " + RtiTeleportEventOptions.DistanceMode.ToString() + "\n" +
                "  Configured distance percent range: " + configuredDistanceRange + "\n" +
                "  Effective distance range summary: " + usedDistanceSummary + "\n" +
                "  Indoor fallback ranges: " + (RtiTeleportEventOptions.UseIndoorFallbackRanges ? "Enabled" : "Disabled") + "\n" +
                "  Teleport cache: " + teleportCacheStatus + "\n" +
                "  SFX volume: " + volume.ToString() + "\n" +
                "  Last destination: " + lastDestination.ToString() + "\n" +
                "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Details:\n" + detailBuilder.ToString().TrimEnd();

            return true;
        }

        /// <summary>
        /// Caps the detail text. Once the builder is past 4000 characters, later lines are dropped
        /// without notice. The check runs before appending, so the last accepted line can push the
        /// length beyond 4000. A null builder or a blank line is ignored.
        /// </summary>
        private static void AppendLimitedTeleportLog(StringBuilder builder, string line)
        {
            if (builder == null || string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            if (builder.Length > 4000)
            {
                return;
            }

            builder.AppendLine("  - " + line);
        }

        /// <summary>
        /// Behaves like ResolveEventTargets except for the raid override. When the override applies
        /// and the origin actor resolves to at least one player, that list is returned. If the
        /// override applies but resolves nobody, normal targeting runs and the override reason is
        /// discarded.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolveDirectedEnemyEventTargets(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string reason)
        {
            reason = "";

            if (result == null)
            {
                reason = "No trigger result was supplied, so no directed enemy event targets could be resolved.";
                return new List<RtiTargetPlayerInfo>();
            }

            if (ShouldForceRaidDirectedEnemyEventToTriggerRecipient(eventDefinition, result, out string raidReason))
            {
                int originActorNumber = result.OriginActorNumber;
                // Resolution is pointed at the trigger's origin actor number with the TargetPlayer
                // handling option, not at the event's configured handling.
                List<RtiTargetPlayerInfo> originTargets = RtiTargetPlayerResolver.ResolveTargets(
                    RtiTargetCategory.Event,
                    MultiplayerHandlingOption.TargetPlayer,
                    originActorNumber,
                    false,
                    out string originReason);

                if (originTargets.Count > 0)
                {
                    reason = "Raid directed-enemy targeting override: " +
                        raidReason +
                        " TargetPlayer was used so the raid-spawned enemy event targets the player who received the raid trigger. " +
                        originReason;
                    return originTargets;
                }
            }

            return ResolveEventTargets(eventDefinition, result, out reason);
        }

        /// <summary>
        /// Only the raid trigger kind combined with the eventgnomestorm command qualifies. Both
        /// comparisons ignore case, and a null definition or result disqualifies.
        /// </summary>
        private static bool ShouldForceRaidDirectedEnemyEventToTriggerRecipient(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string reason)
        {
            reason = "";

            if (eventDefinition == null || result == null)
            {
                return false;
            }

            if (!string.Equals(result.TriggerKind, "raid", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(eventDefinition.Command, "eventgnomestorm", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            reason = eventDefinition.Command + " was triggered by a Twitch raid.";
            return true;
        }

        /// <summary>
        /// Spawns groupCount batches of the enemy near each valid target and registers every
        /// spawned object for attribution and one-and-done lifetime. It then starts a steering
        /// coroutine for each object. Returns false without spawning when events can't run, the
        /// level has no enemies, the enemy name doesn't resolve or there are no targets. Also
        /// returns false when nothing spawned.
        /// </summary>
        private static bool TryExecuteDirectedEnemyEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            string enemyName,
            out string message)
        {
            message = "";
            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            if (RunManager.instance == null || RunManager.instance.levelCurrent == null || !RunManager.instance.levelCurrent.HasEnemies)
            {
                message = "Current level does not support enemy spawns.";
                return false;
            }

            if (!RepoEnemyResolver.TryGetEnemySetupByName(enemyName, out EnemySetup enemySetup, out string resolvedName))
            {
                message = "Could not resolve EnemySetup for " + enemyName + ".";
                return false;
            }

            string targetReason;
            List<RtiTargetPlayerInfo> targets = ResolveDirectedEnemyEventTargets(eventDefinition, result, out targetReason);
            if (targets.Count == 0)
            {
                message = "Could not execute " + eventDefinition.Name + " because no event targets were found.";
                return false;
            }

            // SpawnAttempts below 1 still gives one group. Duration falls back to 8 seconds when
            // it is not positive, and is floored at 0.5. Examples: Duration 0 gives 8, 0.2 gives
            // 0.5 and 12 gives 12.
            int groupCount = Math.Max(1, eventDefinition.SpawnAttempts);
            float duration = Math.Max(0.5f, eventDefinition.Duration > 0f ? eventDefinition.Duration : 8f);
            float minimumSpawnDistance = RtiDirectedEnemyEventOptions.GetMinimumSpawnDistance(eventDefinition.Command);
            float maximumSpawnDistance = RtiDirectedEnemyEventOptions.GetMaximumSpawnDistance(eventDefinition.Command);

            // Keeps minimum at or below maximum whatever the options return. Example: 30 and 10
            // become 10 and 30.
            if (maximumSpawnDistance < minimumSpawnDistance)
            {
                float swapDistance = minimumSpawnDistance;
                minimumSpawnDistance = maximumSpawnDistance;
                maximumSpawnDistance = swapDistance;
            }

            int spawnedObjects = 0;
            int directedObjects = 0;
            int skippedTargets = 0;
            Vector3 lastSpawnPosition = Vector3.zero;
            Vector3 lastTargetPosition = Vector3.zero;
            string lastTargetForLog = "unknown";

            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Null targets and targets without an avatar are skipped, since a spawn position
                // needs the avatar's transform.
                if (target == null || target.Avatar == null)
                {
                    skippedTargets++;
                    continue;
                }

                // The position is read once per target, so all groups for this target are placed
                // around the same point even if the player moves meanwhile.
                Vector3 targetPosition = target.Avatar.transform.position;
                lastTargetPosition = targetPosition;
                lastTargetForLog = FormatEventTargetForLog(target);

                for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    Vector3 spawnPosition = GetDirectedEnemySpawnPosition(targetPosition, minimumSpawnDistance, maximumSpawnDistance);
                    lastSpawnPosition = spawnPosition;

                    List<EnemyParent> spawnedEnemyParents = Enemies.SpawnEnemy(
                        enemySetup,
                        spawnPosition,
                        Quaternion.identity,
                        false);

                    // A null spawn result is skipped and adds nothing to any counter.
                    if (spawnedEnemyParents == null)
                    {
                        continue;
                    }

                    foreach (object spawnedEnemyObject in spawnedEnemyParents)
                    {
                        // Entries that cannot be turned into a GameObject are not counted as
                        // spawned and get no coroutine.
                        GameObject spawnedObject = TryExtractEventGameObject(spawnedEnemyObject);
                        if (spawnedObject == null)
                        {
                            continue;
                        }

                        spawnedObjects++;
                        TriggerAttributionManager.RegisterSpawnedObject(
                            spawnedObject,
                            result,
                            resolvedName,
                            eventDefinition.Command,
                            "enemy");

                        // The lifetime key comes from the same builder with the same inputs the
                        // coroutine uses, so the one-and-done registration and the director
                        // controller name the same session. A spawn without a recognised director
                        // gets the unknown-director placeholder in its key.
                        string directorTypeNameForLifetime = GetDirectedEnemyDirectorTypeNameForSpawn(spawnedObject);
                        string controllerKeyForLifetime =
                            BuildDirectedEnemyControllerKey(eventDefinition.Name, result, target, directorTypeNameForLifetime);

                        RegisterOneAndDoneEventEnemy(
                            spawnedObject,
                            eventDefinition,
                            result,
                            "directed event enemy",
                            controllerKeyForLifetime);

                        // Each spawned object gets its own coroutine. Where several objects share
                        // a director key, every coroutine after the first exits early, so
                        // directedObjects counts coroutines started, not controllers that end up
                        // running.
                        MainThreadDispatcher.StartRoutine(MaintainDirectedEnemyDestination(
                            spawnedObject,
                            target,
                            duration,
                            eventDefinition.Name,
                            result));

                        directedObjects++;
                    }
                }
            }

            // directedObjects and spawnedObjects always rise together, so zero spawned objects
            // also means nothing is being directed.
            if (spawnedObjects <= 0)
            {
                message = eventDefinition.Name + " completed but no enemy objects were spawned.\n" +
                    "  Enemy: " + resolvedName + "\n" +
                    "  Target count: " + targets.Count.ToString() + "\n" +
                    "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                    "  Target reason: " + targetReason + "\n" +
                    "  Groups per target: " + groupCount.ToString() + "\n" +
                    "  Minimum spawn distance: " + minimumSpawnDistance.ToString() + "\n" +
                    "  Maximum spawn distance: " + maximumSpawnDistance.ToString() + "\n" +
                    "  User: " + result.User;
                return false;
            }

            message = "Started " + eventDefinition.Name + " event:\n" +
                "  Enemy: " + resolvedName + "\n" +
                "  Spawned objects: " + spawnedObjects.ToString() + "\n" +
                "  Directed objects: " + directedObjects.ToString() + "\n" +
                "  Groups per target: " + groupCount.ToString() + "\n" +
                "  Direction duration: " + duration.ToString() + "\n" +
                "  Minimum spawn distance: " + minimumSpawnDistance.ToString() + "\n" +
                "  Maximum spawn distance: " + maximumSpawnDistance.ToString() + "\n" +
                "  Target count: " + targets.Count.ToString() + "\n" +
                "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Skipped targets: " + skippedTargets.ToString() + "\n" +
                "  Last target: " + lastTargetForLog + "\n" +
                "  Last target position: " + lastTargetPosition.ToString() + "\n" +
                "  Last spawn position: " + lastSpawnPosition.ToString() + "\n" +
                "  User: " + result.User;
            return true;
        }

        /// <summary>
        /// Keeps one spawned enemy aimed at one player. When the spawn maps to a known director
        /// type, it drives that director under a controller key. Otherwise it writes target fields
        /// on the object itself at each fallback interval until the duration ends, the object is
        /// gone, or the player is dead or invalid.
        /// </summary>
        private static IEnumerator MaintainDirectedEnemyDestination(
            GameObject spawnedObject,
            RtiTargetPlayerInfo target,
            float duration,
            string eventName,
            TriggerResult result)
        {
            // Give the game a couple of frames to finish spawn/init before taking over the controller.
            yield return null;
            yield return null;

            // Unity's overloaded null check also catches objects destroyed during the startup
            // frames.
            if (spawnedObject == null)
            {
                yield break;
            }

            if (target == null)
            {
                yield break;
            }

            // The avatar reference is captured once, and every later check in both branches uses
            // this same reference.
            RtiTargetPlayerInfo validTarget = target;
            PlayerAvatar targetAvatar = validTarget.Avatar;
            if (targetAvatar == null)
            {
                yield break;
            }

            // Floored again so that a direct caller passing a tiny or negative duration still gets
            // at least half a second.
            duration = Math.Max(0.5f, duration);

            string directorTypeName = GetDirectedEnemyDirectorTypeNameForSpawn(spawnedObject);
            string directorLabel = GetDirectedEnemyDirectorLabel(directorTypeName);

            // A non-empty director type selects the director branch, which always ends in yield
            // break. An empty one drops through to the fallback block.
            if (!string.IsNullOrWhiteSpace(directorTypeName))
            {
                string controllerKey = BuildDirectedEnemyControllerKey(eventName, result, validTarget, directorTypeName);
                // A duplicate key exits before any state is registered. Because the spawn loop
                // starts one coroutine per object, this leaves one controller per event, trigger,
                // player and director.
                if (!TryBeginDirectedEnemyController(controllerKey))
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Skipped duplicate directed enemy director controller:\n" +
                            "  Event: " + eventName + "\n" +
                            "  Director: " + directorTypeName + "\n" +
                            "  Object: " + (spawnedObject == null ? "destroyed/despawned" : spawnedObject.name) + "\n" +
                            "  Controller Key: " + controllerKey + "\n" +
                            "  User: " + (result == null ? "" : result.User) + "\n" +
                            "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                    }

                    yield break;
                }

                // The one-and-done decision comes from the trigger's selected command. With a null
                // result, an empty command is checked instead.
                bool shouldClearDirectorWhenFinished = ShouldDestroyEventEnemyInsteadOfRespawn(result == null ? "" : result.SelectedCommand);
                bool isGnomeDirector = string.Equals(directorTypeName, "EnemyGnomeDirector", StringComparison.OrdinalIgnoreCase);

                // The gnome target lock is registered just before the try block, whose finally
                // unregisters it on every exit from the loop.
                if (isGnomeDirector)
                {
                    RtiGnomestormGnomeDirectorTargetLock.Register(
                        controllerKey,
                        targetAvatar,
                        eventName,
                        result == null ? "" : result.User,
                        result == null ? "" : result.TriggerId);
                }

                try
                {
                    float endTime = Time.time + duration;
                    // A one-and-done gnome session ignores endTime and runs until the target dies
                    // or the session check below fails. Every other case stops at endTime.
                    // Example: duration 8 with a bang director stops about 8 seconds after the
                    // startup frames.
                    bool maintainDirectorForOneAndDoneLifetime = isGnomeDirector && shouldClearDirectorWhenFinished;
                    int applyAttempts = 0;
                    int applySuccesses = 0;
                    string lastReport = "";
                    Vector3 lastDestination = targetAvatar.transform.position;

                    while (maintainDirectorForOneAndDoneLifetime || Time.time < endTime)
                    {
                        if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(targetAvatar))
                        {
                            break;
                        }

                        // The session check only applies to one-and-done sessions. For any other
                        // director the loop ends on time or on the target's death.
                        if (shouldClearDirectorWhenFinished && !IsOneAndDoneDirectorSessionStillActive(controllerKey))
                        {
                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    "Directed enemy director controller stopping because all one-and-done event enemies are gone:\n" +
                                    "  Event: " + eventName + "\n" +
                                    "  Director: " + directorTypeName + "\n" +
                                    "  Controller Key: " + controllerKey + "\n" +
                                    "  User: " + (result == null ? "" : result.User) + "\n" +
                                    "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                            }

                            break;
                        }

                        lastDestination = targetAvatar.transform.position;
                        applyAttempts++;

                        // The gnome branch writes no target on each tick: the registered lock does
                        // the work, and a tick counts as a success only while the lock is still
                        // registered. Other directors have their target reapplied at the player's
                        // current position on every tick.
                        if (isGnomeDirector)
                        {
                            if (RtiGnomestormGnomeDirectorTargetLock.IsRegistered(controllerKey))
                            {
                                applySuccesses++;
                                lastReport =
                                    "Gnomestorm native target lock is active for the lifetime of the one-and-done Gnome session. " +
                                    "EnemyGnomeDirector remains in AttackPlayer, refreshes the selected player's exact position before both director and unit updates, " +
                                    "and prevents valuable-target diversion while each Gnome uses its native notice, pursuit, attack, cooldown, obstacle, and stun-recovery states.";
                            }
                            else
                            {
                                lastReport = "Gnomestorm native target lock was no longer registered.";
                            }
                        }
                        else
                        {
                            StringBuilder report = new StringBuilder();
                            if (TryApplyDirectedEnemyDirectorTarget(
                                directorTypeName,
                                directorLabel,
                                validTarget,
                                lastDestination,
                                report))
                            {
                                applySuccesses++;
                            }

                            lastReport = report.ToString().Trim();
                        }

                        yield return new WaitForSeconds(DirectedEnemyDirectorUpdateIntervalSeconds);
                    }

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Directed enemy director controller finished:\n" +
                            "  Event: " + eventName + "\n" +
                            "  Director: " + directorTypeName + "\n" +
                            "  Object: " + (spawnedObject == null ? "destroyed/despawned" : spawnedObject.name) + "\n" +
                            "  Last destination: " + lastDestination.ToString() + "\n" +
                            "  Duration: " + duration.ToString() + "\n" +
                            "  Apply attempts: " + applyAttempts.ToString() + "\n" +
                            "  Apply successes: " + applySuccesses.ToString() + "\n" +
                            "  Last report: " + lastReport + "\n" +
                            "  User: " + (result == null ? "" : result.User) + "\n" +
                            "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                    }
                }
                finally
                {
                    // Cleanup runs whichever way the try block is left. The gnome lock is removed
                    // and the controller key is freed so a later controller with the same key can
                    // start. For one-and-done sessions the director's target is also cleared.
                    if (isGnomeDirector)
                    {
                        RtiGnomestormGnomeDirectorTargetLock.Unregister(
                            controllerKey,
                            "directed enemy director controller finished");
                    }

                    EndDirectedEnemyController(controllerKey);

                    if (shouldClearDirectorWhenFinished)
                    {
                        ClearDirectedEnemyDirectorTarget(
                            directorTypeName,
                            eventName,
                            result == null ? "" : result.SelectedCommand,
                            result,
                            "director controller finished");
                    }
                }

                yield break;
            }

            {
                // Fallback for spawns without a recognised director. It has no session lock, and
                // it stops at fallbackEndTime, when the object is destroyed, or when the avatar is
                // dead or invalid.
                float fallbackEndTime = Time.time + duration;
                int fallbackApplyAttempts = 0;
                int fallbackApplySuccesses = 0;
                string fallbackLastReport = "";
                Vector3 fallbackLastDestination = targetAvatar.transform.position;

                while (Time.time < fallbackEndTime)
                {
                    if (spawnedObject == null)
                    {
                        break;
                    }

                    if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(targetAvatar))
                    {
                        break;
                    }

                    fallbackLastDestination = targetAvatar.transform.position;
                    fallbackApplyAttempts++;

                    // fallbackLastReport is overwritten on every tick, so the final log shows only
                    // the most recent attempt.
                    if (TrySetDirectedEnemyDestination(
                        spawnedObject,
                        validTarget,
                        fallbackLastDestination,
                        out fallbackLastReport))
                    {
                        fallbackApplySuccesses++;
                    }

                    yield return new WaitForSeconds(DirectedEnemyFallbackUpdateIntervalSeconds);
                }

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Directed enemy fallback controller finished:\n" +
                        "  Event: " + eventName + "\n" +
                        "  Object: " + (spawnedObject == null ? "destroyed/despawned" : spawnedObject.name) + "\n" +
                        "  Last destination: " + fallbackLastDestination.ToString() + "\n" +
                        "  Duration: " + duration.ToString() + "\n" +
                        "  Apply attempts: " + fallbackApplyAttempts.ToString() + "\n" +
                        "  Apply successes: " + fallbackApplySuccesses.ToString() + "\n" +
                        "  Last report: " + fallbackLastReport + "\n" +
                        "  User: " + (result == null ? "" : result.User) + "\n" +
                        "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                }
            }
        }

        /// <summary>
        /// Finds the director by inspecting the spawned object and its child components, inactive
        /// ones included. Gnome is checked before Bang and Banger, so a spawn that matches both is
        /// treated as a gnome. An empty result means no known director and sends the coroutine to
        /// its fallback. It is also returned when the component lookup throws.
        /// </summary>
        private static string GetDirectedEnemyDirectorTypeNameForSpawn(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return "";
            }

            Component[] components;
            try
            {
                components = spawnedObject.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return "";
            }

            // Gnome spawns stay tied to the gnome's native EnemyGnomeDirector.
            if (DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Gnome"))
            {
                return "EnemyGnomeDirector";
            }

            if (DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Bang") ||
                DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Banger"))
            {
                return "EnemyBangDirector";
            }

            return "";
        }

        /// <summary>
        /// Maps the two known director types to short labels. Any other non-blank name is passed
        /// through unchanged, and a blank one becomes "Directed enemy".
        /// </summary>
        private static string GetDirectedEnemyDirectorLabel(string directorTypeName)
        {
            if (string.Equals(directorTypeName, "EnemyGnomeDirector", StringComparison.OrdinalIgnoreCase))
            {
                return "Gnome";
            }

            if (string.Equals(directorTypeName, "EnemyBangDirector", StringComparison.OrdinalIgnoreCase))
            {
                return "Bang";
            }

            return string.IsNullOrWhiteSpace(directorTypeName) ? "Directed enemy" : directorTypeName;
        }

        /// <summary>
        /// Joins event name, trigger ID, target actor number and director type with '|', trimming
        /// text and substituting placeholders for blanks. Example: event "Storm", trigger "t1",
        /// actor 3 and EnemyGnomeDirector give "Storm|t1|3|EnemyGnomeDirector". A null target gives
        /// actor 0. The object is not part of the key, so every enemy with the same event, trigger,
        /// player and director shares one key.
        /// </summary>
        private static string BuildDirectedEnemyControllerKey(
            string eventName,
            TriggerResult result,
            RtiTargetPlayerInfo target,
            string directorTypeName)
        {
            string safeEvent = string.IsNullOrWhiteSpace(eventName) ? "unknown-event" : eventName.Trim();
            string safeTriggerId = result != null && !string.IsNullOrWhiteSpace(result.TriggerId)
                ? result.TriggerId.Trim()
                : "unknown-trigger";
            string safeDirector = string.IsNullOrWhiteSpace(directorTypeName) ? "unknown-director" : directorTypeName.Trim();
            int actorNumber = target == null ? 0 : target.ActorNumber;

            return safeEvent + "|" + safeTriggerId + "|" + actorNumber.ToString() + "|" + safeDirector;
        }

        /// <summary>
        /// Returns true and records the key when it is free, and false when another controller
        /// holds it. A blank key is allowed without being recorded, so blank keys never block each
        /// other. The lock makes the contains check and the add a single step.
        /// </summary>
        private static bool TryBeginDirectedEnemyController(string controllerKey)
        {
            if (string.IsNullOrWhiteSpace(controllerKey))
            {
                return true;
            }

            lock (DirectedEnemyControllerLock)
            {
                if (ActiveDirectedEnemyControllerKeys.Contains(controllerKey))
                {
                    return false;
                }

                ActiveDirectedEnemyControllerKeys.Add(controllerKey);
                return true;
            }
        }

        /// <summary>
        /// Frees the key for reuse. Blank keys are ignored, matching
        /// TryBeginDirectedEnemyController, which never records them.
        /// </summary>
        private static void EndDirectedEnemyController(string controllerKey)
        {
            if (string.IsNullOrWhiteSpace(controllerKey))
            {
                return;
            }

            lock (DirectedEnemyControllerLock)
            {
                ActiveDirectedEnemyControllerKeys.Remove(controllerKey);
            }
        }

        /// <summary>
        /// Works in two stages: enemy-specific component fields first, and only if none of those
        /// applied, the generic Enemy component. On that component it sets the target avatar, the
        /// view ID, the position target and a target method. Each write is tried on its own, and
        /// the result is true if any one succeeded. The report collects the outcome of each step.
        /// </summary>
        private static bool TrySetDirectedEnemyDestination(
            GameObject spawnedObject,
            RtiTargetPlayerInfo target,
            Vector3 destination,
            out string report)
        {
            report = "";
            StringBuilder builder = new StringBuilder();
            bool anyApplied = false;

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            if (target == null || target.Avatar == null)
            {
                report = "Target player was null.";
                return false;
            }

            TrySetDirectedEnemySpecificComponentFields(
                spawnedObject,
                target,
                destination,
                ref anyApplied,
                builder);

            if (!anyApplied)
            {
                Component enemyComponent = FindComponentByTypeName(spawnedObject, "Enemy");
                if (enemyComponent != null)
                {
                    // The view ID is written only when it is positive. Otherwise the step is noted
                    // as skipped.
                    int viewId = ResolveDirectedEnemyTargetViewId(target);

                    if (TrySetEventMemberValue(enemyComponent, "TargetPlayerAvatar", target.Avatar, out string avatarReport))
                    {
                        anyApplied = true;
                        builder.Append("Enemy.TargetPlayerAvatar set. ");
                    }
                    else
                    {
                        builder.Append("Enemy.TargetPlayerAvatar failed: ");
                        builder.Append(avatarReport);
                        builder.Append(" ");
                    }

                    if (viewId > 0 &&
                        TrySetEventMemberValue(enemyComponent, "TargetPlayerViewID", viewId, out string viewReport))
                    {
                        anyApplied = true;
                        builder.Append("Enemy.TargetPlayerViewID set. ");
                    }
                    else
                    {
                        builder.Append("Enemy.TargetPlayerViewID skipped. ");
                    }

                    if (TrySetEventMemberValue(enemyComponent, "PositionTarget", destination, out string positionReport))
                    {
                        anyApplied = true;
                        builder.Append("Enemy.PositionTarget set. ");
                    }
                    else
                    {
                        builder.Append("Enemy.PositionTarget failed: ");
                        builder.Append(positionReport);
                        builder.Append(" ");
                    }

                    if (TryInvokeDirectedEnemyTargetMethod(enemyComponent, target, destination, out string enemyMethodReport))
                    {
                        anyApplied = true;
                        builder.Append("Enemy target method applied. ");
                    }
                    else
                    {
                        builder.Append("Enemy target method skipped: ");
                        builder.Append(enemyMethodReport);
                        builder.Append(" ");
                    }
                }
                else
                {
                    builder.Append("Enemy component not found. ");
                }
            }

            report = builder.ToString().Trim();
            return anyApplied;
        }

        /// <summary>
        /// Aims an EnemyShadow component at a player. It sets target and position members, then
        /// forces aggro or refreshes pursuit timers according to the current state. Returns true if
        /// any single write or call succeeded. The report starts with the current state name.
        /// </summary>
        private static bool TryApplyDirectedEnemyNativeTarget(
            GameObject spawnedObject,
            PlayerAvatar targetAvatar,
            Vector3 destination,
            out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            if (targetAvatar == null)
            {
                report = "Target PlayerAvatar was null.";
                return false;
            }

            Component shadow = FindComponentByTypeName(spawnedObject, "EnemyShadow");
            if (shadow == null)
            {
                report = "EnemyShadow component was not found.";
                return false;
            }

            // The three flags are all derived from the same state name read once here. The writes
            // below use this snapshot, not a fresh read.
            string stateName = GetHuntedEnemyShadowStateName(shadow);
            bool leaveStateAlone = ShouldLeaveDirectedEnemyStateAlone(stateName);
            bool forceAggroState = ShouldForceDirectedEnemyAggroState(stateName);
            bool refreshPursuitTimers = ShouldRefreshDirectedEnemyPursuitTimers(stateName);

            StringBuilder builder = new StringBuilder();
            bool anyApplied = false;

            builder.Append("currentState=");
            builder.Append(string.IsNullOrWhiteSpace(stateName) ? "unknown" : stateName);
            builder.Append(". ");

            if (TryInvokeEventMethod(shadow, "UpdatePlayerTarget", out string updateTargetReport, targetAvatar))
            {
                anyApplied = true;
                builder.Append("UpdatePlayerTarget invoked. ");
            }
            else
            {
                builder.Append("UpdatePlayerTarget failed: ");
                builder.Append(updateTargetReport);
                builder.Append(" ");
            }

            if (TrySetEventMemberValue(shadow, "playerTarget", targetAvatar, out string playerTargetReport))
            {
                anyApplied = true;
                builder.Append("playerTarget set. ");
            }
            else
            {
                builder.Append("playerTarget failed: ");
                builder.Append(playerTargetReport);
                builder.Append(" ");
            }

            if (TrySetEventMemberValue(shadow, "playerTargetPrevious", targetAvatar, out string playerTargetPreviousReport))
            {
                anyApplied = true;
                builder.Append("playerTargetPrevious set. ");
            }
            else
            {
                builder.Append("playerTargetPrevious failed: ");
                builder.Append(playerTargetPreviousReport);
                builder.Append(" ");
            }

            // Both spellings of the position member are tried. Failures here are not added to the
            // report.
            if (TrySetEventMemberValue(shadow, "positionTarget", destination, out string positionTargetReport))
            {
                anyApplied = true;
                builder.Append("positionTarget set. ");
            }

            if (TrySetEventMemberValue(shadow, "PositionTarget", destination, out string PositionTargetReport))
            {
                anyApplied = true;
                builder.Append("PositionTarget set. ");
            }

            // Leaving the state alone takes priority over forcing aggro, so a state that matches
            // both is never forced.
            if (leaveStateAlone)
            {
                builder.Append("attack/explosion/stun/death state left alone. ");
            }
            else if (forceAggroState)
            {
                if (TryForceDirectedEnemyAggroState(shadow, out string forceStateReport))
                {
                    anyApplied = true;
                    builder.Append("aggro state forced. ");
                    builder.Append(forceStateReport);
                    builder.Append(" ");
                }
                else
                {
                    builder.Append("aggro state force skipped: ");
                    builder.Append(forceStateReport);
                    builder.Append(" ");
                }
            }
            else
            {
                builder.Append("state not forced. ");
            }

            // Pursuit timers are refreshed only when the state calls for it and is not one to
            // leave alone. stateTimer and stateTimerClient are set to 5 and noSeeTimer to 1, and
            // the vision-block and annoyance members are cleared. The annoyance writes are
            // reported only on success.
            if (refreshPursuitTimers && !leaveStateAlone)
            {
                if (TrySetEventFloatMember(shadow, "stateTimer", 5f, out string stateTimerReport))
                {
                    anyApplied = true;
                    builder.Append("stateTimer refreshed. ");
                }
                else
                {
                    builder.Append("stateTimer skipped: ");
                    builder.Append(stateTimerReport);
                    builder.Append(" ");
                }

                if (TrySetEventFloatMember(shadow, "stateTimerClient", 5f, out string stateTimerClientReport))
                {
                    anyApplied = true;
                    builder.Append("stateTimerClient refreshed. ");
                }
                else
                {
                    builder.Append("stateTimerClient skipped: ");
                    builder.Append(stateTimerClientReport);
                    builder.Append(" ");
                }

                if (TrySetEventFloatMember(shadow, "noSeeTimer", 1f, out string noSeeReport))
                {
                    anyApplied = true;
                    builder.Append("noSeeTimer refreshed. ");
                }
                else
                {
                    builder.Append("noSeeTimer skipped: ");
                    builder.Append(noSeeReport);
                    builder.Append(" ");
                }

                if (TrySetEventMemberValue(shadow, "visionBlocked", false, out string visionBlockedReport))
                {
                    anyApplied = true;
                    builder.Append("visionBlocked cleared. ");
                }
                else
                {
                    builder.Append("visionBlocked skipped: ");
                    builder.Append(visionBlockedReport);
                    builder.Append(" ");
                }

                if (TrySetEventMemberValue(shadow, "annoyed", false, out string annoyedReport))
                {
                    anyApplied = true;
                    builder.Append("annoyed cleared. ");
                }

                if (TrySetEventFloatMember(shadow, "annoyedTimer", 0f, out string annoyedTimerReport))
                {
                    anyApplied = true;
                    builder.Append("annoyedTimer cleared. ");
                }

                if (TrySetEventFloatMember(shadow, "annoyedFollowTimer", 0f, out string annoyedFollowTimerReport))
                {
                    anyApplied = true;
                    builder.Append("annoyedFollowTimer cleared. ");
                }
            }
            else
            {
                builder.Append("pursuit timers not refreshed for this state. ");
            }

            report = builder.ToString().Trim();
            return anyApplied;
        }
    }
}
