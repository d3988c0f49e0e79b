/*
 * Queues Gnome reinforcements for raids and spawns them in groups of four from a single coroutine,
 * and watches enemies spawned by events so they are removed when they despawn instead of coming
 * back. TryQueueRaidGnomes adds a pending entry, counts it against a shared limit of 20 groups,
 * and starts RunRaidGnomeReinforcements if none is running. Every half second that coroutine drops
 * expired or invalid entries and forgets destroyed Gnomes. It spawns at most one group every five
 * seconds, and only when the living count leaves room for four more. A generation counter lets
 * CancelRaidGnomes retire a running coroutine. Registered event enemies have their respawn timers
 * and flags overwritten by member name, then WatchOneAndDoneEventEnemy polls their spawned state
 * and destroys the enemy root. It uses PhotonNetwork.Destroy when it can and a local Destroy
 * otherwise.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Cached Gnome setup that has passed the four-Gnome check. Only TryPrepareRaidGnomeSetup
        /// sets it, after that check succeeds, and CancelRaidGnomes clears it so the next raid
        /// validates again.
        /// </summary>
        private static EnemySetup raidGnomeSetup;
        /// <summary>
        /// Running total of RemainingGroups across PendingRaidGroups, kept at or below 20. Queueing
        /// adds to it, and pruning, consuming a group or a spawn fault take it back down.
        /// </summary>
        private static int pendingRaidGroupCount;
        /// <summary>
        /// Generation token. The reinforcement coroutine captures it at start and keeps looping
        /// only while it still matches, so incrementing it ends an older coroutine at its next loop
        /// check.
        /// </summary>
        private static int raidRuntimeGeneration;
        /// <summary>
        /// True while a reinforcement coroutine is meant to be running. TryQueueRaidGnomes checks
        /// it so that at most one coroutine is started.
        /// </summary>
        private static bool raidRuntimeRunning;
        /// <summary>
        /// Set when a spawn throws. While set, TryQueueRaidGnomes refuses new raids, and only
        /// CancelRaidGnomes clears it.
        /// </summary>
        private static bool raidSpawnFaulted;
        /// <summary>
        /// Unscaled time before which no further group is dequeued. It is pushed five seconds ahead
        /// on every spawn attempt, whether the attempt succeeds or fails.
        /// </summary>
        private static float nextRaidGroupTime;

        private const float EventBrokenValuableCleanupDelaySeconds = 10f;
        private const float EventNetworkCleanupGraceSeconds = 0.50f;
        private const int RingSpawnCandidateAttempts = 4;
        private const float GroundRayStartHeight = 2.00f;
        private const float GroundRayDistance = 6.00f;
        private const float RingSpawnHeightOffset = 0.25f;
        private const float SpawnClearanceRadius = 0.45f;
        private const float SpawnClearanceHeight = 0.75f;
        private const float MaxVerticalDifferenceFromPlayer = 4.00f;
        private const float MaxSpawnHeightAbovePlayer = 0.35f;
        private const float MinimumGroundNormalY = 0.50f;

        private const float GridItemSearchRadius = 20f;
        private const float StaffActivationDelaySeconds = 1.5f;
        private const float RubberDuckTorque = 40f;
        private const float RubberDuckEffectTickSeconds = 0.40f;
        private const float RubberDuckEffectTickStaggerSeconds = 0.08f;
        private const int RubberDuckEffectMaximumUpdatesPerFrame = 1;
        private const float EventObjectInteractionEnforcerRefreshSeconds = 0.25f;
        private const float EventObjectInteractionEnforcerStaggerSeconds = 0.04f;

        private static GameObject rubberDuckEffectRuntimeObject;
        private static RtiRubberDuckEffectRuntime rubberDuckEffectRuntime;
        private static int rubberDuckEffectRoundRobinIndex;
        private static int rubberDuckEffectStaggerIndex;
        private static int eventObjectInteractionEnforcerStaggerIndex;

        private const float PlayerSpeedEffectiveBonus = 5f;

        private const float ZeroGravityOrbDefaultRadius = 10f;
        private const float ZeroGravityOrbTumbleTime = 2f;

        private const float GrenadePoopIntervalSeconds = 2f;
        private const float GrenadePoopSpawnHeightOffset = 0.35f;

        private const float GumballMachineUpOffset = 2.15f;

        private const float GumballMachineDefaultRingRadius = 3.25f;

        private const float GumballMachineMinimumRingRadius = 1.5f;

        private const float GumballLineOfSightCheckInterval = 0.15f;

        // A one-frame miss can happen while a duck animates, a raycast starts inside
        // the viewer's collider, or EmojiBlast briefly obstructs the camera ray.
        // Require a sustained loss of sight before blocking, and require a short
        // sustained readiness before resuming so the power-up cannot blink.
        private const float GumballCameraLineOfSightBlockedGraceSeconds = 0.35f;

        private const float GumballCameraLineOfSightRestoredGraceSeconds = 0.10f;

        // The first ray starts this far along the viewer camera's forward axis.
        // If a wall is effectively against the near plane, the target still counts
        // as visible when the ray has already passed that nearby wall.
        private const float GumballCameraRayOriginForwardOffset = 0.05f;

        private const float GumballCameraNearOriginIgnoreDistance = 0.10f;

        private const int GumballMachineMinimumSafeSpawnAttempts = 16;

        private const float GumballMachineSpawnPathHeight = 1.10f;

        private const float GumballMachineSpawnPathSphereRadius = 0.18f;

        private const float GumballMachineSpawnPathNearOriginIgnoreDistance = 0.35f;

        private const float GumballMachineSpawnPathNearTargetIgnoreDistance = 0.20f;

        private const float GumballMachineAirClearanceRadius = 0.45f;

        private const float GumballMachineMinimumSafeDistanceFromPlayer = 1.25f;

        private const float SpiderPotionActivationRadius = 8f;

        private const float SpiderPotionBreakDelaySeconds = 1f;
        private const float DirectedEnemyDirectorUpdateIntervalSeconds = 0.75f;
        private const float DirectedEnemyFallbackUpdateIntervalSeconds = 0.75f;
        private const string VortexNativeResourcePath = "Slow Walker Attack Void Staff Edition";

        /// <summary>
        /// Turns raid viewers into Gnome groups. Under 4 gives 0. From 4 to 20 it is integer
        /// division by 4, so 19 gives 4 and 20 gives 5. Above 20 it adds one group per full 20
        /// extra viewers, so 39 gives 5, 60 gives 7, and 400 would give 24 but is capped at 20.
        /// </summary>
        internal static int CalculateRaidGnomeGroups(int viewers)
        {
            if (viewers < 4) return 0;
            if (viewers <= 20) return viewers / 4;
            return Math.Min(20, 5 + ((viewers - 20) / 20));
        }

        /// <summary>
        /// Queues a raid entry only; spawning happens later in the coroutine. The report is filled
        /// in on both success and refusal, and a false return means nothing was queued and no
        /// counters changed.
        /// </summary>
        public static bool TryQueueRaidGnomes(TriggerResult result, out string report)
        {
            report = "Raid reinforcements were not queued.";
            if (!CanContinueRaid(result) || raidSpawnFaulted) return false;
            // Pruning first stops expired or no-longer-valid entries from holding capacity that
            // this raid could use.
            PrunePendingRaids();
            int requestedGroups = CalculateRaidGnomeGroups(result.RaidViewers);
            // Clamps to the shared capacity. With 18 groups already pending and 7 requested, only
            // 2 are queued.
            int groups = Math.Min(requestedGroups, 20 - pendingRaidGroupCount);
            if (groups <= 0) { report = "Raid reinforcements skipped: the shared pending-group limit is full."; return false; }
            // The expiry uses unscaled time, so changes to the game's time scale do not stretch or
            // shrink the raid window.
            PendingRaidGroups.Enqueue(new PendingRaidGnomes { Result = result, RemainingGroups = groups, ExpiresAt = Time.unscaledTime + RepoTwitchTriggerOptions.RaidDuration });
            pendingRaidGroupCount += groups;
            // Records the upper bound of groups times four right away, before any Gnome exists.
            // Fewer may actually arrive if the entry expires or spawns keep failing.
            result.RaidSummonedCount = groups * 4;
            report = $"Raid of {result.RaidViewers}: up to {groups * 4} Gnomes will arrive in groups of four as space becomes available.";
            // The coroutine is started with the current generation so that a later
            // CancelRaidGnomes can retire it.
            if (!raidRuntimeRunning)
            {
                raidRuntimeRunning = true;
                MainThreadDispatcher.StartRoutine(RunRaidGnomeReinforcements(raidRuntimeGeneration));
            }
            return true;
        }

        /// <summary>
        /// Resets all raid state and bumps the generation so a running coroutine exits at its next
        /// check. Clearing LivingRaidGnomes only forgets the references; Gnomes already spawned are
        /// not destroyed here.
        /// </summary>
        public static void CancelRaidGnomes()
        {
            raidRuntimeGeneration++;
            PendingRaidGroups.Clear();
            LivingRaidGnomes.Clear();
            pendingRaidGroupCount = 0;
            raidRuntimeRunning = false;
            raidSpawnFaulted = false;
            nextRaidGroupTime = 0f;
            raidGnomeSetup = null;
        }

        /// <summary>
        /// Every condition must hold for a raid to continue. The level gate's out strings are
        /// discarded. This is evaluated for each pending entry while pruning, and again just before
        /// spawning.
        /// </summary>
        private static bool CanContinueRaid(TriggerResult result)
        {
            return SemiFunc.IsMasterClientOrSingleplayer() && RepoTwitchTriggerOptions.RaidEnabled && !TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()
                && RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(result.LevelGeneration)
                && RtiNetworkManager.HasExecutionAuthority(result.AuthorityActorNumber)
                && RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out string levelReason, out string levelRequirement)
                && RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent.HasEnemies;
        }

        /// <summary>
        /// Rotates the queue exactly its starting Count times, so each entry is inspected once and
        /// the survivors keep their order. Each dropped entry subtracts its remaining groups from
        /// the shared total.
        /// </summary>
        private static void PrunePendingRaids()
        {
            int count = PendingRaidGroups.Count;
            for (int i = 0; i < count; i++)
            {
                PendingRaidGnomes raid = PendingRaidGroups.Dequeue();
                if (Time.unscaledTime >= raid.ExpiresAt || !CanContinueRaid(raid.Result)) pendingRaidGroupCount -= raid.RemainingGroups;
                else PendingRaidGroups.Enqueue(raid);
            }
        }

        /// <summary>
        /// Polls every half second until the generation changes, or until nothing is pending and no
        /// tracked Gnome is alive. It keeps running while spawned Gnomes live even after the queue
        /// empties, so they keep using up the living limit.
        /// </summary>
        private static IEnumerator RunRaidGnomeReinforcements(int generation)
        {
            // A single realtime wait object is reused for every loop pass, and it ignores the
            // game's time scale.
            var wait = new WaitForSecondsRealtime(0.50f);
            try
            {
                while (generation == raidRuntimeGeneration)
                {
                    PrunePendingRaids();
                    // Destroyed Unity objects compare equal to null, so killed or removed Gnomes
                    // drop out here, which frees living capacity for the next group.
                    for (int i = LivingRaidGnomes.Count - 1; i >= 0; i--) if (LivingRaidGnomes[i] == null) LivingRaidGnomes.RemoveAt(i);
                    // The finally block then clears raidRuntimeRunning because the generation
                    // still matches, which lets the next queued raid start a fresh coroutine.
                    if (PendingRaidGroups.Count == 0 && LivingRaidGnomes.Count == 0) yield break;
                    // Needs room for a whole group. With a maximum of 10 and 7 living, 7 + 4 = 11
                    // is over the limit, so the group waits for deaths.
                    if (PendingRaidGroups.Count > 0 && Time.unscaledTime >= nextRaidGroupTime && LivingRaidGnomes.Count + 4 <= RepoTwitchTriggerOptions.RaidMaximumLivingGnomes)
                    {
                        PendingRaidGnomes raid = PendingRaidGroups.Dequeue();
                        // The cooldown is set before the attempt, so a raid whose spawn keeps
                        // failing retries no more often than every five seconds.
                        nextRaidGroupTime = Time.unscaledTime + 5f;
                        bool consumed = false;
                        try
                        {
                            consumed = TrySpawnRaidGnomeGroup(raid.Result, out string spawnReport);
                            // A failed attempt is logged once per queue entry, which keeps
                            // repeated retries from filling the log.
                            if (!consumed && !raid.ReportedSpawnFailure)
                            {
                                raid.ReportedSpawnFailure = true;
                                Plugin.Log.LogInfo($"Raid Gnome group waiting: {spawnReport}");
                            }
                        }
                        catch (Exception exception)
                        {
                            // A native REPOLib boundary can throw on active servers if the run/level changes between validation and spawn.
                            // Stop only this queue safely; the plugin, other triggers, and later levels remain available.
                            raidSpawnFaulted = true;
                            Plugin.Log.LogError($"Raid reinforcements stopped for this level after a native spawn failure: {exception}");
                        }

                        // After a fault all pending raids are dropped, and only a CancelRaidGnomes
                        // call reopens queueing.
                        if (raidSpawnFaulted)
                        {
                            PendingRaidGroups.Clear();
                            pendingRaidGroupCount = 0;
                        }
                        else
                        {
                            if (consumed)
                            {
                                raid.RemainingGroups--;
                                pendingRaidGroupCount--;
                            }
                            // The entry goes back at the tail of the queue, so several queued
                            // raids take turns spawning one group each.
                            if (raid.RemainingGroups > 0) PendingRaidGroups.Enqueue(raid);
                        }
                    }
                    yield return wait;
                }
            }
            finally { if (generation == raidRuntimeGeneration) raidRuntimeRunning = false; }
        }

        /// <summary>
        /// Validates the Gnome setup once and caches it. Entries without an EnemyParent are skipped
        /// and not counted. Any null prefab, or any EnemyParent entry without an EnemyGnome, fails
        /// the whole setup.
        /// </summary>
        private static bool TryPrepareRaidGnomeSetup(out string report)
        {
            report = "";

            // Validate the native setup and access its enemy-prefab collection. Do not assign
            // PrefabRef.Prefab here. Doing so can permanently replace the native vanilla
            // reference and leave the shared EnemySetup in a failed state for every later
            // spawn attempt this session.
            if (raidGnomeSetup != null)
            {
                return true;
            }

            // resolveReport is discarded, and the caller sees only the generic message.
            if (!RepoEnemyResolver.TryGetEnemySetupByName("Gnome", out EnemySetup setup, out string resolveReport))
            {
                report = "Native Gnome setup is unavailable.";
                return false;
            }

            int gnomeCount = 0;
            foreach (PrefabRef enemyReference in setup.spawnObjects)
            {
                GameObject prefab = enemyReference.Prefab;
                if (prefab == null)
                {
                    report = "Native Gnome group contains an unavailable prefab.";
                    return false;
                }

                // A spawnObject here is the complete enemy root (for example Enemy - Gnome A),
                // or another top-level enemy entry. A direct EnemyParent check rejects the
                // valid four-entry vanilla Gnome setup as a false three-enemy group.
                EnemyParent enemyParent = prefab.GetComponent<EnemyParent>();
                if (enemyParent == null)
                {
                    continue;
                }

                if (prefab.GetComponentInChildren<EnemyGnome>(true) == null)
                {
                    report = "Native Gnome group includes an unexpected enemy type.";
                    return false;
                }

                gnomeCount++;
            }

            // Exactly four is required because the rest of the raid code assumes it: reported
            // counts use groups times four, and capacity checks add four.
            if (gnomeCount != 4)
            {
                report = $"Native Gnome group must contain exactly four enemies; found {gnomeCount}.";
                return false;
            }

            // The setup is cached only on success, so a failed validation is retried on the next
            // spawn attempt.
            raidGnomeSetup = setup;
            return true;
        }

        /// <summary>
        /// Spawns one group near the first living target player. A false return leaves the queue
        /// entry in place for a later retry, while exceptions, including the over-size check below,
        /// reach the coroutine's catch and fault the raid.
        /// </summary>
        private static bool TrySpawnRaidGnomeGroup(TriggerResult result, out string report)
        {
            report = "Raid or level state no longer allows spawning.";
            // The capacity check is repeated here so that this method is also correct when called
            // on its own.
            if (!CanContinueRaid(result) || LivingRaidGnomes.Count + 4 > RepoTwitchTriggerOptions.RaidMaximumLivingGnomes) return false;
            if (!TryPrepareRaidGnomeSetup(out report)) return false;
            EnemySetup setup = raidGnomeSetup;
            if (setup == null) return false;
            var targets = RtiTargetPlayerResolver.ResolveTargets(RtiTargetCategory.Event, MultiplayerHandlingOption.TargetPlayer, result.OriginActorNumber, false, out report);
            RtiTargetPlayerInfo target = null;
            // Takes the first candidate with a non-null avatar that is not dead or invalid. Later
            // candidates are ignored even if the first is far from any level point.
            foreach (var candidate in targets) { if (candidate != null && candidate.Avatar != null && !RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(candidate.Avatar)) { target = candidate; break; } }
            if (target == null || target.Avatar == null) { report = "The raid recipient has no living target player."; return false; }

            float minimumDistance = RepoTwitchTriggerOptions.RaidEnemyMinSpawnDistance;
            float maximumDistance = RepoTwitchTriggerOptions.RaidEnemyMaxSpawnDistance;
            // Non-finite distances are rejected before they can reach the level point lookup or
            // the range comparison.
            if (float.IsNaN(minimumDistance) || float.IsInfinity(minimumDistance) || float.IsNaN(maximumDistance) || float.IsInfinity(maximumDistance)) { report = "Raid spawn distances must be finite."; return false; }
            // A reversed configuration is repaired instead of rejected: a minimum of 30 and a
            // maximum of 10 becomes the range 10 to 30.
            if (maximumDistance < minimumDistance) { float swap = minimumDistance; minimumDistance = maximumDistance; maximumDistance = swap; }
            Vector3 center = target.Avatar.transform.position;
            LevelPoint point = SemiFunc.LevelPointGet(center, minimumDistance, maximumDistance);
            if (point == null) { report = "No native level point within the configured spawn distances."; return false; }
            Vector3 spawnPosition = point.transform.position;
            float distance = Vector3.Distance(center, spawnPosition);
            // The returned point is measured again, and it is rejected if it falls outside the
            // configured range.
            if (distance < minimumDistance || distance > maximumDistance) { report = "The native level point was outside the configured distance range."; return false; }
            // One last check of raid state and target health right before the native spawn call.
            if (!CanContinueRaid(result) || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(target.Avatar)) return false;

            List<EnemyParent> spawnedEnemyParents = Enemies.SpawnEnemy(setup, spawnPosition, Quaternion.identity, false);
            if (spawnedEnemyParents == null || spawnedEnemyParents.Count == 0) { report = "Native spawning returned no Gnomes."; return false; }
            foreach (EnemyParent enemyParent in spawnedEnemyParents)
            {
                if (enemyParent == null) continue;
                GameObject spawnedEnemy = enemyParent.gameObject;
                // Each spawned Gnome is tracked immediately, so it counts toward the living limit
                // from the next loop pass.
                LivingRaidGnomes.Add(spawnedEnemy);
                TriggerAttributionManager.RegisterSpawnedObject(spawnedEnemy, result, "Gnome", "raidgnomes", "enemy");
                string directorControllerTypeName = GetDirectedEnemyDirectorTypeNameForSpawn(spawnedEnemy);
                string raidDirectorControllerKey = BuildDirectedEnemyControllerKey(RaidGnomeDefinition.Name, result, target, directorControllerTypeName);
                RegisterOneAndDoneEventEnemy(spawnedEnemy, RaidGnomeDefinition, result, "raid reinforcement", raidDirectorControllerKey);
                // Each Gnome gets its own MaintainDirectedEnemyDestination routine, tied to this
                // target and trigger.
                MainThreadDispatcher.StartRoutine(MaintainDirectedEnemyDestination(spawnedEnemy, target, 8f, RaidGnomeDefinition.Name, result));
            }
            // This check runs after all spawned Gnomes have been registered, so they stay tracked
            // even though the exception then faults the raid.
            if (spawnedEnemyParents.Count > 4) throw new InvalidOperationException("Native Gnome spawning exceeded its validated group size.");
            report = "Spawned native raid Gnome group.";
            return true;
        }

        /// <summary>
        /// Writes 999 to each despawn timer name and false to each respawn flag name that the
        /// helpers accept. It tries both capitalisations because member casing is not fixed. It
        /// succeeds if any single write landed, and the report lists them, for example
        /// "despawnedTimer=999; respawn=false;", with the trailing space trimmed.
        /// </summary>
        private static bool TrySuppressDirectedEnemyRespawn(GameObject spawnedObject, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            Component enemyParent = FindComponentByTypeName(spawnedObject, "EnemyParent");

            if (enemyParent == null)
            {
                report = "EnemyParent was not found.";
                return false;
            }

            bool wroteAtLeastOneMember = false;
            StringBuilder writes = new StringBuilder();

            string[] timerMemberNames = new string[]
            {
                "DespawnedTimeMax",
                "DespawnedTimeMin",
                "DespawnedTime",
                "despawnedTimeMax",
                "despawnedTimeMin",
                "despawnedTime",
                "DespawnedTimerMax",
                "DespawnedTimerMin",
                "DespawnedTimer",
                "despawnedTimerMax",
                "despawnedTimerMin",
                "despawnedTimer"
            };

            foreach (string timerMemberName in timerMemberNames)
            {
                if (!TrySetEventFloatMember(enemyParent, timerMemberName, 999f, out _))
                {
                    continue;
                }

                wroteAtLeastOneMember = true;
                writes.Append(timerMemberName);
                writes.Append("=999; ");
            }

            string[] respawnFlagMemberNames = new string[]
            {
                "Respawn",
                "respawn",
                "CanRespawn",
                "canRespawn",
                "Respawning",
                "respawning",
                "RespawnEnemy",
                "respawnEnemy"
            };

            foreach (string respawnFlagMemberName in respawnFlagMemberNames)
            {
                if (!TrySetEventMemberValue(enemyParent, respawnFlagMemberName, false, out _))
                {
                    continue;
                }

                wroteAtLeastOneMember = true;
                writes.Append(respawnFlagMemberName);
                writes.Append("=false; ");
            }

            if (!wroteAtLeastOneMember)
            {
                report = "EnemyParent was found, but no known respawn timer/flag members were writable.";
                return false;
            }

            report = writes.ToString().Trim();
            return true;
        }

        /// <summary>
        /// The overload with an empty controller key skips director session counting.
        /// </summary>
        private static void RegisterOneAndDoneEventEnemy(GameObject spawnedObject, EventDefinition eventDefinition, TriggerResult result, string context)
        {
            RegisterOneAndDoneEventEnemy(spawnedObject, eventDefinition, result, context, "");
        }

        /// <summary>
        /// Acts only for the commands listed in ShouldDestroyEventEnemyInsteadOfRespawn. The
        /// director session count is incremented here and decremented in the watcher's finally
        /// block, so each increment needs the watcher started below.
        /// </summary>
        private static void RegisterOneAndDoneEventEnemy(GameObject spawnedObject, EventDefinition eventDefinition, TriggerResult result, string context, string directorControllerKey)
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            if (!ShouldDestroyEventEnemyInsteadOfRespawn(eventDefinition.Command))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(directorControllerKey))
            {
                IncrementOneAndDoneDirectorSessionCount(directorControllerKey);
            }


            // The suppression result is used only for logging, and the watcher starts even if no
            // member could be written.
            TrySuppressDirectedEnemyRespawn(spawnedObject, out string setupReport);

            MainThreadDispatcher.StartRoutine(
                WatchOneAndDoneEventEnemy(
                    spawnedObject,
                    eventDefinition.Name,
                    eventDefinition.Command,
                    result,
                    directorControllerKey));

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"RTI one-and-done event enemy registered:\n" +
                    $"  Event: {eventDefinition.Name}\n" +
                    $"  Command: {eventDefinition.Command}\n" +
                    $"  Object: {spawnedObject.name}\n" +
                    $"  Context: {context}\n" +
                    $"  Director Controller Key: {directorControllerKey}\n" +
                    $"  Respawn suppression safety report: {setupReport}\n" +
                    $"  User: {result?.User}\n" +
                    $"  Trigger ID: {result?.TriggerId}");
            }
        }

        /// <summary>
        /// Case-insensitive match against four fixed commands. Null, empty or whitespace commands
        /// return false.
        /// </summary>
        private static bool ShouldDestroyEventEnemyInsteadOfRespawn(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            return string.Equals(command, "eventhunted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "eventgnomestorm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "raidgnomes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "eventrubberduck", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the master client or in singleplayer only. It looks for EnemyParent up the
        /// hierarchy first, then among children including inactive ones. It needs an EnemyHealth
        /// under that parent and an available death-only patch, and otherwise leaves the enemy to
        /// the normal game lifecycle.
        /// </summary>
        internal static void RegisterDeathOnlyEnemyCleanup(
            GameObject spawnedObject,
            string displayName,
            string command,
            TriggerResult result,
            string context)
        {
            if (spawnedObject == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnemyParent enemyParent = spawnedObject.GetComponentInParent<EnemyParent>();
            if (enemyParent == null) enemyParent = spawnedObject.GetComponentInChildren<EnemyParent>(true);
            EnemyHealth health = enemyParent == null ? null : enemyParent.GetComponentInChildren<EnemyHealth>(true);
            if (enemyParent == null || health == null || !RtiEnemyDeathOnlyCleanupPatch.IsAvailable)
            {
                Plugin.Log.LogWarning(
                    $"RTI death-only cleanup unavailable for {displayName}: native EnemyParent/EnemyHealth could not be resolved. Normal game lifecycle retained.");
                return;
            }

            // An existing marker is reused, so registering the same enemy again overwrites its
            // fields instead of stacking components.
            RtiEnemyDeathOnlyMarker marker = enemyParent.GetComponent<RtiEnemyDeathOnlyMarker>();
            if (marker == null) marker = enemyParent.gameObject.AddComponent<RtiEnemyDeathOnlyMarker>();
            marker.Health = health;
            marker.DisplayName = displayName;
            marker.Command = command;
        }

        /// <summary>
        /// Unlike the event version, this applies to any command and does no director counting.
        /// Blank names fall back to "Enemy" and "enemy" so the watcher and logs always get usable
        /// text.
        /// </summary>
        internal static void RegisterOneAndDoneEnemyCleanup(
            GameObject spawnedObject,
            string displayName,
            string command,
            TriggerResult result,
            string context)
        {
            if (spawnedObject == null)
            {
                return;
            }

            string normalizedDisplayName = string.IsNullOrWhiteSpace(displayName)
                ? "Enemy"
                : displayName;

            string normalizedCommand = string.IsNullOrWhiteSpace(command)
                ? "enemy"
                : command;
            TrySuppressDirectedEnemyRespawn(spawnedObject, out string setupReport);
            MainThreadDispatcher.StartRoutine(
                WatchOneAndDoneEventEnemy(
                    spawnedObject,
                    normalizedDisplayName,
                    normalizedCommand,
                    result,
                    ""));

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"RTI one-and-done enemy cleanup registered:\n" +
                    $"  Display Name: {normalizedDisplayName}\n" +
                    $"  Command: {normalizedCommand}\n" +
                    $"  Object: {spawnedObject.name}\n" +
                    $"  Context: {context}\n" +
                    $"  Respawn suppression safety report: {setupReport}\n" +
                    $"  User: {result?.User}\n" +
                    $"  Trigger ID: {result?.TriggerId}");
            }
        }

        /// <summary>
        /// Waits a frame and then one second before polling every half second. It destroys the
        /// enemy after it is seen spawned and then reads despawned twice in a row, or when its
        /// state is unreadable and the object stays inactive. With no EnemyParent found, ten misses
        /// plus an inactive object also end it.
        /// </summary>
        private static IEnumerator WatchOneAndDoneEventEnemy(
            GameObject spawnedObject,
            string eventName,
            string command,
            TriggerResult result,
            string directorControllerKey)
        {
            string releaseReason = "watcher ended";

            try
            {
                yield return null;

                // Gnome's native EnemyParent starts SpawnedTimer in Awake.
                yield return new WaitForSeconds(1f);

                if (spawnedObject == null)
                {
                    releaseReason = "spawned object was already null when watcher started";
                    yield break;
                }

                Component enemyParent = null;
                bool hasSeenSpawned = false;
                // consecutiveDespawnedReads is shared by the readable-state path and the
                // inactive-object fallback.
                int consecutiveDespawnedReads = 0;
                int missingEnemyParentReads = 0;

                WaitForSeconds wait = new WaitForSeconds(0.50f);

                while (spawnedObject != null)
                {
                    // The component lookup repeats only until it is found, and then it is cached
                    // for the rest of the watch.
                    if (enemyParent == null)
                    {
                        enemyParent = FindComponentByTypeName(
                            spawnedObject,
                            "EnemyParent");
                    }

                    if (enemyParent == null)
                    {
                        missingEnemyParentReads++;

                        // Ten misses at half-second intervals is about five seconds without an
                        // EnemyParent, and the object must also be inactive before it is
                        // destroyed.
                        if (
                            missingEnemyParentReads >= 10 &&
                            spawnedObject != null &&
                            !spawnedObject.activeInHierarchy)
                        {
                            releaseReason = "EnemyParent missing and object inactive";

                            string destroyReport;
                            DestroyOneAndDoneEventEnemyNow(
                                spawnedObject,
                                eventName,
                                command,
                                releaseReason,
                                out destroyReport);

                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    $"RTI one-and-done event enemy watcher destroyed despawned enemy:\n" +
                                    $"  Event: {eventName}\n" +
                                    $"  Command: {command}\n" +
                                    $"  Report: {destroyReport}\n" +
                                    $"  User: {result?.User}\n" +
                                    $"  Trigger ID: {result?.TriggerId}");
                            }

                            yield break;
                        }

                        yield return wait;
                        continue;
                    }

                    missingEnemyParentReads = 0;

                    if (TryReadEnemyParentSpawnedState(enemyParent, out bool isSpawned))
                    {
                        // A false read before any true read is ignored, so an enemy still waiting
                        // for its first spawn is never destroyed.
                        if (isSpawned)
                        {
                            hasSeenSpawned = true;
                            consecutiveDespawnedReads = 0;
                        }
                        else if (hasSeenSpawned)
                        {
                            consecutiveDespawnedReads++;

                            // Two consecutive reads prevent a single frame from causing an incorrect cleanup.
                            if (consecutiveDespawnedReads >= 2)
                            {
                                releaseReason = "EnemyParent.Spawned became false";

                                string destroyReport;
                                DestroyOneAndDoneEventEnemyNow(
                                    spawnedObject,
                                    eventName,
                                    command,
                                    releaseReason,
                                    out destroyReport);

                                if (Plugin.ExtendedLogging.Value)
                                {
                                    Plugin.Log.LogInfo(
                                        $"RTI one-and-done event enemy watcher destroyed despawned enemy:\n" +
                                        $"  Event: {eventName}\n" +
                                        $"  Command: {command}\n" +
                                        $"  Report: {destroyReport}\n" +
                                        $"  User: {result?.User}\n" +
                                        $"  Trigger ID: {result?.TriggerId}");
                                }

                                yield break;
                            }
                        }
                    }
                    else if (spawnedObject != null && !spawnedObject.activeInHierarchy)
                    {
                        consecutiveDespawnedReads++;

                        if (consecutiveDespawnedReads >= 2)
                        {
                            releaseReason = "Object became inactive and Spawned state could not be read";

                            string destroyReport;
                            DestroyOneAndDoneEventEnemyNow(
                                spawnedObject,
                                eventName,
                                command,
                                releaseReason,
                                out destroyReport);

                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    $"RTI one-and-done event enemy watcher destroyed inactive enemy:\n" +
                                    $"  Event: {eventName}\n" +
                                    $"  Command: {command}\n" +
                                    $"  Report: {destroyReport}\n" +
                                    $"  User: {result?.User}\n" +
                                    $"  Trigger ID: {result?.TriggerId}");
                            }

                            yield break;
                        }
                    }

                    yield return wait;
                }

                // Reached when something else destroyed the object, which ends the loop without
                // any destroy call here.
                releaseReason = "spawned object became null";
            }
            finally
            {
                // Runs on every yield break and on normal loop exit, keeping the director count
                // paired with the increment done at registration.
                DecrementOneAndDoneDirectorSessionCount(
                    directorControllerKey,
                    eventName,
                    command,
                    result,
                    releaseReason);
            }
        }

        /// <summary>
        /// Tries the member names in order, and the first one readable as a bool wins, whether it
        /// holds a bool or a string such as "True" that parses. Values that are null or do not
        /// parse move on to the next name, and if none match it returns false with isSpawned false.
        /// </summary>
        private static bool TryReadEnemyParentSpawnedState(
            Component enemyParent,
            out bool isSpawned)
        {
            isSpawned = false;

            if (enemyParent == null)
            {
                return false;
            }

            string[] spawnedMemberNames =
            {
                "Spawned",
                "spawned",
                "IsSpawned",
                "isSpawned",
                "enemySpawned",
                "EnemySpawned"
            };

            foreach (string memberName in spawnedMemberNames)
            {
                if (!TryReadHuntedEventMemberValue(
                        enemyParent,
                        memberName,
                        out object rawValue))
                {
                    continue;
                }

                if (rawValue is bool directBool)
                {
                    isSpawned = directBool;
                    return true;
                }

                if (rawValue != null &&
                    bool.TryParse(rawValue.ToString(), out bool parsedBool))
                {
                    isSpawned = parsedBool;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Destroys the best enemy root rather than the passed object. It takes the networked path
        /// when in a room with a positive view ID that this client owns or is master for, and
        /// otherwise destroys locally. It returns false only for a null input.
        /// </summary>
        internal static bool DestroyOneAndDoneEventEnemyNow(
            GameObject spawnedObject,
            string eventName,
            string command,
            string reason,
            out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was already null.";
                return false;
            }

            GameObject cleanupRoot = GetBestOneAndDoneEnemyCleanupRoot(spawnedObject);

            if (cleanupRoot == null)
            {
                cleanupRoot = spawnedObject;
            }

            string rootName = cleanupRoot.name;

            PhotonView rootPhotonView = null;

            try
            {
                // Wrapped in a try so a failed lookup simply counts as no PhotonView and falls
                // through to the local destroy.
                rootPhotonView = cleanupRoot.GetComponent<PhotonView>();
            }
            catch
            {
                rootPhotonView = null;
            }

            // Preferred networked path:
            // Destroy the enemy root itself, not a child container.
            // This avoids "Destroying non-master child container" on other clients.
            try
            {
                if (
                    PhotonNetwork.InRoom &&
                    rootPhotonView != null &&
                    rootPhotonView.ViewID > 0 &&
                    (
                        rootPhotonView.IsMine ||
                        PhotonNetwork.IsMasterClient))
                {
                    // After the network destroy the root is also deactivated locally. The inner
                    // catch swallows any error, because the destroy has already been issued at
                    // that point.
                    PhotonNetwork.Destroy(cleanupRoot);

                    // Local visibility belt for the Master Client/current level instance.
                    try
                    {
                        if (cleanupRoot != null)
                        {
                            cleanupRoot.SetActive(false);
                        }
                    }
                    catch
                    {
                    }

                    report = $"PhotonNetwork.Destroy invoked on enemy root. Reason: {reason}. Root: {rootName}";
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        $"RTI one-and-done Photon root destroy failed; falling back to local root destroy.\n" +
                        $"  Event: {eventName}\n" +
                        $"  Command: {command}\n" +
                        $"  Object: {rootName}\n" +
                        $"  Reason: {reason}\n" +
                        $"  Error: {exception.Message}");
                }
            }

            // Local-only fallback:
            // If this root is not networked, normal local cleanup is acceptable.
            PrepareOneAndDoneEnemyRootForRemoval(cleanupRoot);
            // Also reached when the Photon path threw, or when its ownership or ID conditions
            // failed. Unity defers Destroy to the end of the frame, so the deactivation done in
            // the preparation call hides the root immediately.
            UnityEngine.Object.Destroy(cleanupRoot);

            report = $"UnityEngine.Object.Destroy invoked on enemy root. Reason: {reason}. Root: {rootName}";
            return true;
        }
        /// <summary>
        /// Picks the object to destroy, in this order of preference: the object holding
        /// EnemyParent, then the nearest self-or-ancestor whose name starts with "Enemy - ", then
        /// the event cleanup root, and finally the object itself.
        /// </summary>
        private static GameObject GetBestOneAndDoneEnemyCleanupRoot(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            Component enemyParent = FindComponentByTypeName(
                spawnedObject,
                "EnemyParent");

            if (enemyParent != null && enemyParent.gameObject != null)
            {
                return enemyParent.gameObject;
            }

            Transform current = spawnedObject.transform;

            while (current != null)
            {
                string name = current.name;

                // The walk starts at the object itself, so a spawned object that is already named
                // "Enemy - ..." returns itself.
                if (!string.IsNullOrWhiteSpace(name) &&
                    name.StartsWith("Enemy - ", StringComparison.OrdinalIgnoreCase))
                {
                    return current.gameObject;
                }

                current = current.parent;
            }

            GameObject eventRoot = GetBestEventObjectCleanupRoot(spawnedObject);

            if (eventRoot != null)
            {
                    return eventRoot;
            }

            return spawnedObject;
        }
        /// <summary>
        /// Before a local destroy it marks the enemy as not spawned, zeroes its spawned timer,
        /// pushes its despawn timers to 999, and then deactivates it. Every step swallows its own
        /// errors so the destroy always proceeds.
        /// </summary>
        private static void PrepareOneAndDoneEnemyRootForRemoval(GameObject cleanupRoot)
        {
            if (cleanupRoot == null)
            {
                return;
            }

            try
            {
                Component enemyParent = FindComponentByTypeName(
                    cleanupRoot,
                    "EnemyParent");

                if (enemyParent != null)
                {
                    TrySetEventMemberValue(enemyParent, "Spawned", false, out _);
                    TrySetEventMemberValue(enemyParent, "spawned", false, out _);

                    TrySetEventFloatMember(enemyParent, "SpawnedTimer", 0f, out _);

                    TrySetEventFloatMember(enemyParent, "DespawnedTimer", 999f, out _);
                    TrySetEventFloatMember(enemyParent, "DespawnedTime", 999f, out _);
                }
            }
            catch
            {
            }

            try
            {
                cleanupRoot.SetActive(false);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Convenience overload that discards the third out value from the full TryExecuteEvent.
        /// </summary>
        public static bool TryExecuteEvent(TriggerResult result, out string message)
        {
            return TryExecuteEvent(result, out message, out _);
        }
    }
}
