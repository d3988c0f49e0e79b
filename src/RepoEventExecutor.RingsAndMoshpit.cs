/*
 * Spawns event objects in rings around targeted players, routes special event commands to their
 * handlers, and builds the Moshpit boombox event. Each executor follows the same sequence. It
 * checks CanExecuteEvents, resolves the asset by name and resolves targets through
 * ResolveEventTargets. For each target it derives a ring base angle from the target's yaw plus a
 * random offset. Each candidate position goes through placement resolution before REPOLib's Items
 * or Valuables module spawns the object. The object is then activated and handed to cleanup
 * scheduling. Magical Mishap ("eventstaff") slots with no safe placement are deferred to a
 * main-thread coroutine that retries up to three times. Its announcement runs once per
 * TriggerResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Spawns the resolved item in a ring around every event target, making SpawnAttempts tries
        /// per target. It returns false with a reason when events cannot run, the asset is unknown
        /// or no targets resolve. It also returns false when every SpawnItem call returned null.
        /// For example, 2 targets with SpawnAttempts 4 make 8 spawn calls, and the message reports
        /// how many succeeded, were skipped or used the fallback position.
        /// </summary>
        private static bool TryExecuteItemRingEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message)
        {
            // Assigned first so the out parameter has a value on every path; CanExecuteEvents
            // replaces it with its own reason when it refuses.
            message = "";

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            // The asset is resolved before targets, so an unknown AssetName fails fast without
            // touching any player.
            if (!RepoEventAssetResolver.TryGetItemByName(eventDefinition.AssetName, out Item itemToSpawn))
            {
                message = "Could not resolve item asset: " + eventDefinition.AssetName;
                return false;
            }

            List<RtiTargetPlayerInfo> radiusTargets = ResolveEventTargets(
                eventDefinition,
                result,
                out string itemEventTargetReason);

            if (radiusTargets.Count == 0)
            {
                message = "Could not execute item ring event because no event targets were found.";
                return false;
            }

            // A SpawnAttempts of 0 or less still yields one item per target, and a negative radius
            // is treated as 0.
            int spawnAttempts = Math.Max(1, eventDefinition.SpawnAttempts);
            float radius = Math.Max(0.0f, eventDefinition.Radius);

            int spawnedCount = 0;
            int skippedCount = 0;
            int fallbackCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;

            foreach (RtiTargetPlayerInfo target in radiusTargets)
            {
                Transform playerTransform = GetEventTargetTransform(target);
                // The ring's starting angle is the target's yaw plus a uniform random 0–360°, so
                // each target's ring is rotated independently on every trigger.
                float baseAngle = playerTransform.eulerAngles.y + UnityEngine.Random.Range(0.0f, 360.0f);

                for (int i = 0; i < spawnAttempts; i++)
                {
                    // When no ring position is found for slot i, the fallback position for the
                    // same slot is used instead and counted in fallbackCount for the message.
                    if (!TryGetRingSpawnPosition(playerTransform, i, spawnAttempts, radius, baseAngle, out Vector3 spawnPosition))
                    {
                        spawnPosition = GetFallbackRingSpawnPosition(playerTransform, i, spawnAttempts, radius, baseAngle);
                        fallbackCount++;
                    }

                    // Whether the position came from the ring or the fallback, it is then adjusted
                    // near the player for a small-item footprint, and the report is only logged
                    // when ExtendedLogging is on.
                    spawnPosition = RtiSpawnPlacementResolver.ResolveNearTransform(
                        playerTransform,
                        spawnPosition,
                        RtiSafeSpawnPlacementSize.SmallItem,
                        eventDefinition.Name + " item ring event",
                        out string itemSafePlacementReport);

                    GameObject itemObject = Items.SpawnItem(itemToSpawn, spawnPosition, UnityEngine.Random.rotation);

                    RtiSpawnPlacementResolver.StabilizeSpawnedObject(itemObject);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI safe spawn placement used for item ring event." + "\n" +
                            "  Event: " + eventDefinition.Name + "\n" +
                            "  " + itemSafePlacementReport);
                    }

                    // A null spawn is counted as skipped and gets no activation, cleanup or
                    // last-position update.
                    if (itemObject == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    spawnedCount++;
                    lastSpawnPosition = spawnPosition;

                    // Activation is given the TriggerResult so the spawned object is tied to the
                    // trigger that caused it.
                    ActivateSpawnedEventObject(eventDefinition, itemObject, result);

                    // Only the rubber duck command uses the plain cleanup schedule; every other
                    // item goes through the valuable-break cleanup, which also receives the
                    // TriggerResult.
                    if (string.Equals(eventDefinition.Command, "eventrubberduck", StringComparison.OrdinalIgnoreCase))
                    {
                        ScheduleCleanup(itemObject, eventDefinition);
                    }
                    else
                    {
                        ScheduleValuableBreakCleanup(itemObject, eventDefinition, result);
                    }
                }
            }

            // Reaching here with zero spawns means targets existed but all spawn calls returned
            // null, which is reported as a failure.
            if (spawnedCount <= 0)
            {
                message = "Item ring event completed but Items.SpawnItem returned null for every spawn attempt.";
                return false;
            }

            // The success message records spawn counts, targets, the reason they were chosen and
            // the last position that actually spawned, which stays Vector3.zero only if nothing
            // did.
            message =
                "Spawned targeted item ring event: " + eventDefinition.Name +
                ", asset: " + eventDefinition.AssetName +
                ", spawn attempts per target: " + spawnAttempts +
                ", spawned objects: " + spawnedCount +
                ", skipped spawns: " + skippedCount +
                ", fallback spawns: " + fallbackCount +
                ", target count: " + radiusTargets.Count +
                ", targets: " + FormatEventTargetsForLog(radiusTargets) +
                ", target reason: " + itemEventTargetReason +
                ", radius: " + radius +
                ", user: " + result.User +
                ", last position: " + lastSpawnPosition;

            return true;
        }



        /// <summary>
        /// Plays the trigger sound, broadcasts the sync, shows the message and runs the layered
        /// love effect for a Magical Mishap. The flag is set before any of those calls, so both the
        /// immediate spawn path and each retry coroutine can call this freely. Only the first
        /// successful staff spawn for a TriggerResult announces; later successes on other targets
        /// or slots return at once.
        /// </summary>
        private static void AnnounceSuccessfulStaffSpawn(TriggerResult result)
        {
            if (result.StaffSpawnAnnounced) return;
            result.StaffSpawnAnnounced = true;

            // Attach full sync only after native valuable.staff prefab creation succeeded.
            RtiTriggerSfxManager.PlayForTriggerResult(result);
            RtiNetworkManager.BroadcastTriggerResultSync(result);

            // When the result asks for individual messages to be suppressed, the sound and network
            // sync still happen but no on-screen trigger message is shown.
            if (!result.SuppressIndividualMessage)
            {
                RepoMessageManager.ShowTriggerMessage(result);
            }

            // Runs the layered love effect in the event category as part of the same one-time
            // announcement.
            RtiLoveManager.TryExecuteLayered(result, RtiTargetCategory.Event, null, out string loveMessage);
        }


        /// <summary>
        /// Re-evaluated after every retry delay, because seconds have passed since the trigger. The
        /// level must still be the same generation and this client must still hold execution
        /// authority for the trigger's actor. The global kill switch must be off, events must be
        /// allowed, the level must be playable on the main thread, and the target avatar must be
        /// alive and valid. Any failure ends the retry.
        /// </summary>
        private static bool CanRetryMagicalMishap(TriggerResult result, RtiTargetPlayerInfo target)
        {
            return RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(result.LevelGeneration)
                && RtiNetworkManager.HasExecutionAuthority(result.AuthorityActorNumber)
                && !TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()
                && CanExecuteEvents(out _)
                && RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out _, out _)
                && !RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(target.Avatar);
        }

        /// <summary>
        /// Wraps the retry coroutine in RtiConcurrentEventSlots.TrackOperation so the pending retry
        /// is tracked as an operation of this TriggerResult while it runs.
        /// </summary>
        private static IEnumerator RetryMagicalMishapSpawn(
            EventDefinition eventDefinition,
            TriggerResult result,
            PrefabRef valuableRef,
            RtiTargetPlayerInfo target,
            int index,
            int count,
            float radius)
        {
            return RtiConcurrentEventSlots.TrackOperation(
                result,
                RetryMagicalMishapSpawnCore(eventDefinition, result, valuableRef, target, index, count, radius));
        }

        /// <summary>
        /// Retries one Magical Mishap ring slot for one target, at most three times, waiting 2 real
        /// seconds before each attempt, so attempts land about 2, 4 and 6 seconds after the
        /// trigger. Attempts 1 and 2 only spawn if staff placement finds a safe spot. Attempt 3
        /// falls back to ring placement and always calls SpawnValuable. The first non-null spawn
        /// registers exposure, activates, schedules cleanup, announces and stops.
        /// </summary>
        private static IEnumerator RetryMagicalMishapSpawnCore(
            EventDefinition eventDefinition,
            TriggerResult result,
            PrefabRef valuableRef,
            RtiTargetPlayerInfo target,
            int index,
            int count,
            float radius)
        {
            for (int retry = 1; retry <= 3; retry++)
            {
                // Realtime waiting keeps the 2-second spacing even if Time.timeScale is changed.
                yield return new WaitForSecondsRealtime(2.0f);
                // Leaving with yield break skips the exhaustion warning at the end, so that
                // warning only appears when spawning itself kept failing.
                if (!CanRetryMagicalMishap(result, target)) yield break;

                PlayerAvatar avatar = target.Avatar;
                // Unity's null comparison also catches an avatar object that was destroyed during
                // the wait.
                if (avatar == null) yield break;
                Transform targetTransform = avatar.transform;
                // A fresh random base angle per retry means the same slot index is tried at a
                // different rotation of the ring each time.
                float baseAngle = targetTransform.eulerAngles.y + UnityEngine.Random.Range(0.0f, 360.0f);
                Quaternion preferredRotation = GetValuableSpawnRotation(eventDefinition);
                GameObject spawnedObject = null;
                bool usedLegacyPlacement = false;
                Vector3 spawnPosition;
                Quaternion spawnRotation;
                string placementReport;

                // The original index and count are reused, so the retry aims for the same ring
                // slot as the failed immediate attempt, measured from the new base angle.
                bool foundSafePlacement = RtiStaffSpawnPlacement.TryResolve(
                    valuableRef,
                    targetTransform,
                    index,
                    count,
                    radius,
                    baseAngle,
                    preferredRotation,
                    out spawnPosition,
                    out spawnRotation,
                    out placementReport);

                if (foundSafePlacement)
                {
                    // SpawnValuable is only called here when staff placement succeeded; otherwise
                    // the attempt falls through with spawnedObject still null.
                    spawnedObject = Valuables.SpawnValuable(valuableRef, spawnPosition, spawnRotation);
                }

                // Last retry only: always let the native GameObject exist somewhere.
                if (spawnedObject == null && retry == 3)
                {
                    // The gates are checked again right before the unconditional spawn, so the
                    // forced placement is never made once the trigger is no longer valid.
                    if (!CanRetryMagicalMishap(result, target)) yield break;
                    // The same sequence as the non-staff ring path runs here: ring position or its
                    // fallback, valuable position adjustments, then near-transform resolution with
                    // a valuable footprint.
                    if (!TryGetRingSpawnPosition(targetTransform, index, count, radius, baseAngle, out spawnPosition))
                    {
                        spawnPosition = GetFallbackRingSpawnPosition(targetTransform, index, count, radius, baseAngle);
                    }
                    spawnPosition = ApplyValuablePositionAdjustments(eventDefinition, spawnPosition);
                    spawnPosition = RtiSpawnPlacementResolver.ResolveNearTransform(
                        targetTransform,
                        spawnPosition,
                        RtiSafeSpawnPlacementSize.Valuable,
                        eventDefinition.Name + " valuable ring event",
                        out placementReport);
                    spawnRotation = GetValuableSpawnRotation(eventDefinition);
                    spawnedObject = Valuables.SpawnValuable(valuableRef, spawnPosition, spawnRotation);
                    // Unlike the staff-placement spawn above, the legacy spawn is stabilized like
                    // other ring valuables.
                    RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawnedObject);
                    usedLegacyPlacement = true;
                }

                if (spawnedObject != null)
                {
                    // Exposure covers only this one target and lasts Duration plus 5 seconds, so a
                    // Duration of 10 gives 15 seconds.
                    RegisterSoftEventExposureForTargets(
                        eventDefinition,
                        result,
                        new List<RtiTargetPlayerInfo> { target },
                        eventDefinition.Duration + 5.0f,
                        "delayed Magical Mishap");

                    ActivateSpawnedEventObject(eventDefinition, spawnedObject, result);
                    ScheduleValuableBreakCleanup(spawnedObject, eventDefinition, result);
                    // A retry can be the first successful staff spawn for this trigger, so it may
                    // be the call that triggers the announcement.
                    AnnounceSuccessfulStaffSpawn(result);
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("Magical Mishap spawned on retry " + retry + "/3. Legacy placement: " + usedLegacyPlacement + ". " + placementReport);
                    }
                    // One successful spawn fills the slot, so no further retries run.
                    yield break;
                }

                spawnedObject = null;
                placementReport = null;
            }

            // Reached only after all three attempts ran and none produced an object; the trigger
            // id is logged to match it with the original event.
            Plugin.Log.LogWarning("Magical Mishap exhausted retries and legacy placement, but native valuable spawning returned null. Trigger: " + result.TriggerId);
        }

        /// <summary>
        /// Spawns the resolved valuable in a ring around each target. The air conditioning command
        /// ("eventfan") adds an outer ring as a second pass. The Magical Mishap command
        /// ("eventstaff") uses staff-specific placement and defers failed slots to retry
        /// coroutines. It returns true when anything spawned or any retry is pending.
        /// </summary>
        private static bool TryExecuteValuableRingEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message)
        {
            message = "";

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            // Valuables resolve to a PrefabRef, which is also what the retry coroutine receives.
            if (!RepoEventAssetResolver.TryGetValuableByName(eventDefinition.AssetName, out PrefabRef valuableToSpawn))
            {
                message = "Could not resolve valuable asset: " + eventDefinition.AssetName;
                return false;
            }

            List<RtiTargetPlayerInfo> radiusTargets = ResolveEventTargets(
                eventDefinition,
                result,
                out string valuableEventTargetReason);

            if (radiusTargets.Count == 0)
            {
                message = "Could not execute valuable ring event because no event targets were found.";
                return false;
            }

            // Exposure is registered for every target before spawning begins, lasting Duration
            // plus 5 seconds, whether or not spawns succeed.
            RegisterSoftEventExposureForTargets(
                eventDefinition,
                result,
                radiusTargets,
                eventDefinition.Duration + 5.0f,
                "valuable ring event");

            // Both command checks ignore case; the two flags select the staff placement path and
            // the second ring pass.
            bool isMagicalMishap = string.Equals(eventDefinition.Command, "eventstaff", StringComparison.OrdinalIgnoreCase);
            bool isAirConditioningEvent = string.Equals(eventDefinition.Command, "eventfan", StringComparison.OrdinalIgnoreCase);
            int spawnAttempts = Math.Max(1, eventDefinition.SpawnAttempts);
            float radius = Math.Max(0.0f, eventDefinition.Radius);

            // Air conditioning keeps its existing native ring and adds one richer second ring.
            int secondaryAttempts = isAirConditioningEvent
                ? RtiAirConditioningEventOptions.OuterRingFanCount
                : 0;
            // Outer ring settings come from RtiAirConditioningEventOptions, not from the event
            // definition; every other command gets 0 outer fans and radius 0.
            float secondaryRadius = isAirConditioningEvent
                ? RtiAirConditioningEventOptions.OuterRingRadius
                : 0.0f;
            // The second pass only runs when the event is air conditioning and its outer fan count
            // is positive, so an outer count of 0 falls back to a single ring.
            int ringPassCount = isAirConditioningEvent && secondaryAttempts > 0 ? 2 : 1;

            int spawnedCount = 0;
            int pendingMagicalMishapSpawns = 0;
            int skippedCount = 0;
            int fallbackCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;

            foreach (RtiTargetPlayerInfo target in radiusTargets)
            {
                Transform playerTransform = GetEventTargetTransform(target);
                // One base angle per target is shared by both passes, so the outer ring is placed
                // relative to the same random rotation as the inner ring.
                float baseAngle = playerTransform.eulerAngles.y + UnityEngine.Random.Range(0.0f, 360.0f);

                for (int pass = 0; pass < ringPassCount; pass++)
                {
                    // Pass 0 uses the definition's clamped attempts and radius, and pass 1 uses
                    // the outer-ring settings.
                    int currentSpawnAttempts = pass == 0 ? spawnAttempts : secondaryAttempts;
                    float currentRadius = pass == 0 ? radius : secondaryRadius;
                    // The outer ring's base angle is rotated by 180 / outer count degrees, so 8
                    // outer fans shift it by 22.5°. The count check avoids dividing by zero.
                    float currentBaseAngle = pass == 0 || currentSpawnAttempts <= 0
                        ? baseAngle
                        : baseAngle + (180.0f / currentSpawnAttempts);

                    for (int i = 0; i < currentSpawnAttempts; i++)
                    {
                        Vector3 spawnPosition;
                        Quaternion spawnRotation;
                        string valuableSafePlacementReport;

                        // Staff spawns take their position and rotation from
                        // RtiStaffSpawnPlacement, starting from the rotation the event definition
                        // selects.
                        if (isMagicalMishap)
                        {
                            Quaternion selectedSpawnRotation = GetValuableSpawnRotation(eventDefinition);

                            bool foundSafeLegacyPlacement = RtiStaffSpawnPlacement.TryResolve(
                                valuableToSpawn,
                                playerTransform,
                                i,
                                currentSpawnAttempts,
                                currentRadius,
                                currentBaseAngle,
                                selectedSpawnRotation,
                                out spawnPosition,
                                out spawnRotation,
                                out valuableSafePlacementReport);

                            // With no safe staff position, nothing is spawned now: a retry
                            // coroutine takes over the slot and is counted as pending, not as
                            // skipped or fallback.
                            if (!foundSafeLegacyPlacement)
                            {
                                MainThreadDispatcher.StartRoutine(RetryMagicalMishapSpawn(
                                    eventDefinition, result, valuableToSpawn, target, i, currentSpawnAttempts, currentRadius));
                                pendingMagicalMishapSpawns++;
                                continue;
                            }
                        }
                        else
                        {
                            // Non-staff valuables follow the same ring-then-fallback pattern as
                            // the item ring, counting fallbacks for the message.
                            if (!TryGetRingSpawnPosition(
                                    playerTransform,
                                    i,
                                    currentSpawnAttempts,
                                    currentRadius,
                                    currentBaseAngle,
                                    out spawnPosition))
                            {
                                spawnPosition = GetFallbackRingSpawnPosition(
                                    playerTransform,
                                    i,
                                    currentSpawnAttempts,
                                    currentRadius,
                                    currentBaseAngle);
                                fallbackCount++;
                            }

                            // Event-specific position adjustments are applied before
                            // near-transform resolution, so the final safe placement check sees
                            // the adjusted point.
                            spawnPosition = ApplyValuablePositionAdjustments(eventDefinition, spawnPosition);
                            spawnPosition = RtiSpawnPlacementResolver.ResolveNearTransform(
                                playerTransform,
                                spawnPosition,
                                RtiSafeSpawnPlacementSize.Valuable,
                                eventDefinition.Name + " valuable ring event",
                                out valuableSafePlacementReport);
                            // Non-staff rotation comes directly from the event definition.
                            spawnRotation = GetValuableSpawnRotation(eventDefinition);
                        }

                        GameObject valuableObject = isMagicalMishap
                            ? Valuables.SpawnValuable(
                                valuableToSpawn,
                                spawnPosition,
                                spawnRotation)
                            : Valuables.SpawnValuable(valuableToSpawn, spawnPosition, spawnRotation);

                        // Only non-staff valuables are stabilized right after spawning; staff
                        // spawns skip this step.
                        if (!isMagicalMishap)
                        {
                            RtiSpawnPlacementResolver.StabilizeSpawnedObject(valuableObject);
                        }

                        if (Plugin.ExtendedLogging.Value)
                        {
                            // The log names the ring pass, so inner and outer placements of air
                            // conditioning can be told apart.
                            Plugin.Log.LogInfo(
                                "RTI safe spawn placement used for valuable ring event." + "\n" +
                                "  Event: " + eventDefinition.Name + "\n" +
                                "  Ring: " + (pass == 0 ? "inner" : "outer") + "\n" +
                                "  " + valuableSafePlacementReport);
                        }

                        // A null staff spawn also hands the slot to a retry coroutine, while a
                        // null non-staff spawn is only counted as skipped.
                        if (valuableObject == null)
                        {
                            if (isMagicalMishap)
                            {
                                MainThreadDispatcher.StartRoutine(RetryMagicalMishapSpawn(
                                    eventDefinition, result, valuableToSpawn, target, i, currentSpawnAttempts, currentRadius));
                                pendingMagicalMishapSpawns++;
                            }
                            else
                            {
                                skippedCount++;
                            }

                            continue;
                        }

                        spawnedCount++;
                        lastSpawnPosition = spawnPosition;

                        ActivateSpawnedEventObject(eventDefinition, valuableObject, result);
                        ScheduleValuableBreakCleanup(valuableObject, eventDefinition, result);
                        // The first immediate staff success announces the trigger; later staff
                        // successes for the same result do nothing more there.
                        if (isMagicalMishap)
                        {
                            AnnounceSuccessfulStaffSpawn(result);
                        }
                    }
                }
            }

            // Pending retries count as progress. With 0 immediate spawns but 2 pending staff
            // retries, this returns true and the retries decide what actually appears.
            if (spawnedCount <= 0 && pendingMagicalMishapSpawns == 0)
            {
                message = isMagicalMishap
                    ? "Magical Mishap spawned no staff: no safe placement was available or native spawning failed."
                    : "Valuable ring event completed but Valuables.SpawnValuable returned null for every spawn attempt.";
                return false;
            }

            // The air conditioning report lists both rings; every other event reports its single
            // ring's attempts and radius.
            string spawnShapeReport = isAirConditioningEvent
                ? ", inner ring count per target: " + spawnAttempts +
                  ", inner ring radius: " + radius +
                  ", outer ring count per target: " + secondaryAttempts +
                  ", outer ring radius: " + secondaryRadius
                : ", spawn attempts per target: " + spawnAttempts +
                  ", radius: " + radius;

            message =
                "Processed targeted valuable ring event: " + eventDefinition.Name +
                ", asset: " + eventDefinition.AssetName +
                spawnShapeReport +
                ", spawned objects: " + spawnedCount +
                ", pending staff retries: " + pendingMagicalMishapSpawns +
                ", skipped spawns: " + skippedCount +
                ", fallback spawns: " + fallbackCount +
                ", target count: " + radiusTargets.Count +
                ", targets: " + FormatEventTargetsForLog(radiusTargets) +
                ", target reason: " + valuableEventTargetReason +
                ", user: " + result.User +
                ", last position: " + lastSpawnPosition;

            return true;
        }




        /// <summary>
        /// Routes a special event by comparing Command case-insensitively against each known
        /// command in turn; the first match decides the handler. Only the mimic handler fills
        /// resolvedBoonRecipients; every other path returns the empty list created here. An unknown
        /// command returns false with an "Unsupported special event" message.
        /// </summary>
        private static bool TryExecuteSpecialEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message,
            out List<RtiTargetPlayerInfo> resolvedBoonRecipients)
        {
            message = "";
            // Created before any routing so callers always get a non-null list, even on the
            // unsupported-command path.
            resolvedBoonRecipients = new List<RtiTargetPlayerInfo>();

            if (string.Equals(eventDefinition.Command, "eventgrenadepoop", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteGrenadePoopEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventhypnosis", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteGumballMachineEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventmoshpit", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteMoshpitEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventtether", StringComparison.OrdinalIgnoreCase))
            {
                return RtiTetherManager.TryExecute(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventchronoshifters", StringComparison.OrdinalIgnoreCase))
            {
                return RtiTimezonesManager.TryExecute(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventteleport", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteTeleportEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventgnomestorm", StringComparison.OrdinalIgnoreCase))
            {
                // The gnome storm reuses the directed enemy handler with the enemy name passed in.
                return TryExecuteDirectedEnemyEvent(eventDefinition, result, "Gnome", out message);
            }

            if (string.Equals(eventDefinition.Command, "eventhunted", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteHuntedEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventmimic", StringComparison.OrdinalIgnoreCase))
            {
                return RepoBoonExecutor.TryExecuteMimicDonationEvent(eventDefinition, result, out message, out resolvedBoonRecipients);
            }

            if (string.Equals(eventDefinition.Command, "eventspiderjar", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteSpiderPotionEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventvortex", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteVortexEvent(eventDefinition, result, out message);
            }

            if (string.Equals(eventDefinition.Command, "eventzerogravity", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteZeroGravityOrbEvent(eventDefinition, result, out message);
            }

            message = "Unsupported special event: " + eventDefinition.Command;
            return false;
        }


        /// <summary>
        /// Spawns one boombox valuable per event target. It scans ring candidates around the target
        /// and spawns at the first position that passes gumball-style safety validation. Each spawn
        /// is prepared, activated and scheduled for cleanup slightly after the zone duration. It
        /// fails when events cannot run, no boombox prefab resolves, no targets exist or no target
        /// received a boombox.
        /// </summary>
        private static bool TryExecuteMoshpitEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message)
        {
            message = "";

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            if (!TryGetMoshpitBoomboxValuableRef(out PrefabRef boomboxRef, out string boomboxResolveReport))
            {
                message = "Could not resolve Moshpit Boombox valuable asset. " + boomboxResolveReport;
                return false;
            }

            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(
                eventDefinition,
                result,
                out string moshpitTargetReason);

            if (targets.Count == 0)
            {
                message = "Could not execute Moshpit because no event targets were found.";
                return false;
            }

            // Duration is at least 1 second, and a non-positive Radius defaults the effect radius
            // to 12. Here effectRadius only appears in logs and in the message.
            float zoneDuration = Math.Max(1.0f, eventDefinition.Duration);
            float effectRadius = eventDefinition.Radius > 0.0f
                ? eventDefinition.Radius
                : 12.0f;
            // Try at least the minimum safe number of candidate positions per target.
            int spawnAttempts = Math.Max(1, eventDefinition.SpawnAttempts);
            // The loop tries the larger of the definition's attempts and the gumball minimum safe
            // count, so a low SpawnAttempts cannot shrink the search.
            int maxSafeSpawnAttempts = Math.Max(spawnAttempts, GumballMachineMinimumSafeSpawnAttempts);

            // Radius of the candidate ring searched around each target.
            float spawnSearchRadius = Math.Max(GumballMachineMinimumRingRadius, GumballMachineDefaultRingRadius);

            int spawnedCount = 0;
            int skippedCount = 0;
            int rejectedSpawnPositionCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;

            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Null targets and targets without a transform are counted as skipped and never
                // searched.
                if (target == null)
                {
                    skippedCount++;
                    continue;
                }

                Transform targetTransform = GetEventTargetTransform(target);
                if (targetTransform == null)
                {
                    skippedCount++;
                    continue;
                }

                bool spawnedForTarget = false;
                // Each target gets its own random ring rotation, the same way as the ring events.
                float ringBaseAngle = targetTransform.eulerAngles.y + UnityEngine.Random.Range(0.0f, 360.0f);

                for (int spawnIndex = 0; spawnIndex < maxSafeSpawnAttempts; spawnIndex++)
                {
                    // Every candidate is validated on the ground first; rejected ones are counted
                    // across all targets and logged only with ExtendedLogging.
                    if (!TryGetGumballSafeRingSpawnPosition(
                            targetTransform,
                            spawnIndex,
                            maxSafeSpawnAttempts,
                            spawnSearchRadius,
                            ringBaseAngle,
                            out Vector3 groundSafeSpawnPosition,
                            out string spawnValidationReport))
                    {
                        rejectedSpawnPositionCount++;

                        if (Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "Rejected Moshpit Boombox spawn candidate:" + "\n" +
                                "  User: " + result.User + "\n" +
                                "  Target: " + FormatEventTargetForLog(target) + "\n" +
                                "  Attempt: " + (spawnIndex + 1) + "/" + maxSafeSpawnAttempts + "\n" +
                                "  Report: " + spawnValidationReport);
                        }

                        continue;
                    }

                    // The validated ground point is raised with the gumball air offset before
                    // spawning, and both points are logged for comparison.
                    Vector3 spawnPosition = ApplyGumballMachineAirOffset(groundSafeSpawnPosition);
                    Quaternion spawnRotation = GetRandomGumballMachineSpawnRotation();
                    GameObject spawnedObject = Valuables.SpawnValuable(boomboxRef, spawnPosition, spawnRotation);

                    // A null spawn moves on to the next candidate slot and is neither counted as
                    // rejected nor as skipped for now.
                    if (spawnedObject == null)
                    {
                        continue;
                    }

                    // Orientation is applied to the object itself after spawning, using the same
                    // random rotation passed to SpawnValuable.
                    ApplyGumballMachineSpawnOrientation(spawnedObject, spawnRotation);
                    PrepareMoshpitBoomboxObject(spawnedObject, zoneDuration);
                    ActivateSpawnedEventObject(eventDefinition, spawnedObject, result);
                    // Cleanup is scheduled 1.5 seconds past the zone duration, so a 20-second zone
                    // is cleaned up after 21.5 seconds.
                    ScheduleValuableBreakCleanup(spawnedObject, eventDefinition, result, zoneDuration + 1.5f);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Moshpit Boombox spawned:" + "\n" +
                            "  User: " + result.User + "\n" +
                            "  Object: " + spawnedObject.name + "\n" +
                            "  Target: " + FormatEventTargetForLog(target) + "\n" +
                            "  Ground position: " + groundSafeSpawnPosition + "\n" +
                            "  Air position: " + spawnPosition + "\n" +
                            "  Spawn rotation: " + spawnRotation.eulerAngles + "\n" +
                            "  Spawn search radius: " + spawnSearchRadius.ToString("0.###") + "\n" +
                            "  Effect radius: " + effectRadius.ToString("0.###") + "\n" +
                            "  Spawn validation: " + spawnValidationReport + "\n" +
                            "  Rejected spawn positions: " + rejectedSpawnPositionCount);
                    }

                    spawnedCount++;
                    spawnedForTarget = true;
                    lastSpawnPosition = spawnPosition;
                    // One boombox per target: the first successful candidate ends that target's
                    // search.
                    break;
                }

                // A target whose candidates were all rejected or returned null counts once as
                // skipped.
                if (!spawnedForTarget)
                {
                    skippedCount++;
                }
            }

            if (spawnedCount <= 0)
            {
                message = "Moshpit completed but no boomboxes were spawned. Resolver report: " + boomboxResolveReport;
                return false;
            }

            // The status icon mode is reported as zone-controlled, and the resolver report shows
            // whether a confirmed boombox prefab or the fallback was used.
            message =
                "Spawned Moshpit boombox zone event: " + eventDefinition.Name +
                ", spawned boomboxes: " + spawnedCount +
                ", skipped spawns: " + skippedCount +
                ", rejected spawn positions: " + rejectedSpawnPositionCount +
                ", spawn attempts per target: " + maxSafeSpawnAttempts +
                ", target count: " + targets.Count +
                ", targets: " + FormatEventTargetsForLog(targets) +
                ", target reason: " + moshpitTargetReason +
                ", spawn search radius: " + spawnSearchRadius.ToString("0.###") +
                ", effect radius: " + effectRadius.ToString("0.###") +
                ", duration: " + zoneDuration.ToString("0.###") +
                ", resolver report: " + boomboxResolveReport +
                ", user: " + result.User +
                ", last position: " + lastSpawnPosition +
                ", status icon mode: zone-controlled";

            return true;
        }

        /// <summary>
        /// Finds a boombox valuable by trying candidate names in order. The first candidate whose
        /// prefab carries a component named ValuableBoombox wins outright. Otherwise the first
        /// candidate that resolved with a non-null prefab is returned, and the report lists every
        /// attempt. The method returns false only when no candidate resolved to a prefab.
        /// </summary>
        private static bool TryGetMoshpitBoomboxValuableRef(out PrefabRef boomboxRef, out string report)
        {
            boomboxRef = null;
            report = "";

            // Candidate valuable names. A prefab carrying the native boombox component is
            // preferred; otherwise the first resolved candidate is used as a fallback.
            string[] candidates =
            {
                "Valuable Museum Boombox",
                "Valuable Boombox",
                "Boombox"
            };

            // Collects one line per failed or unconfirmed candidate so the report explains why a
            // later or fallback choice was made.
            StringBuilder attempts = new StringBuilder();
            PrefabRef firstResolvedRef = null;
            string firstResolvedName = "";

            foreach (string candidate in candidates)
            {
                if (!RepoEventAssetResolver.TryGetValuableByName(candidate, out PrefabRef candidateRef))
                {
                    attempts.AppendLine("Could not resolve valuable: " + candidate);
                    continue;
                }

                // A resolved reference without a prefab is treated like an unresolved name, since
                // the component search needs the prefab.
                if (candidateRef == null || candidateRef.Prefab == null)
                {
                    attempts.AppendLine("Resolved " + candidate + " but PrefabRef.Prefab was null.");
                    continue;
                }

                // Only the first usable candidate is remembered, so candidate order decides the
                // fallback as well as the preferred match.
                if (firstResolvedRef == null)
                {
                    firstResolvedRef = candidateRef;
                    firstResolvedName = candidate;
                }

                // The component is looked up by type name, so the prefab is matched without
                // referencing the boombox type directly.
                Component boomboxComponent = FindComponentByTypeName(candidateRef.Prefab, "ValuableBoombox");
                if (boomboxComponent != null)
                {
                    boomboxRef = candidateRef;
                    report = "Resolved native Boombox prefab from valuable: " + candidate;
                    return true;
                }

                attempts.AppendLine("Resolved " + candidate + " but ValuableBoombox was not present on prefab " + candidateRef.Prefab.name + ".");
            }

            if (firstResolvedRef != null)
            {
                boomboxRef = firstResolvedRef;
                // TrimEnd removes the trailing newline left by the last AppendLine.
                report = "Using resolved Boombox fallback valuable without confirmed ValuableBoombox component: " + firstResolvedName + ". Attempts: " + attempts.ToString().TrimEnd();
                return true;
            }

            report = attempts.ToString().TrimEnd();
            if (string.IsNullOrWhiteSpace(report))
            {
                report = "No native Boombox prefab candidates were available.";
            }

            return false;
        }

        /// <summary>
        /// Places a point 2 units in front of the target on the horizontal plane and 1.35 units up.
        /// The forward vector is flattened so pitch does not move the point vertically. If the
        /// target faces almost straight up or down, its flattened forward length falls below 0.1
        /// and world forward is used instead. A null target gives a point 1.35 above the world
        /// origin.
        /// </summary>
        private static Vector3 GetMoshpitBoomboxSpawnPosition(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return Vector3.up * 1.35f;
            }

            Vector3 forward = targetTransform.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            return targetTransform.position + forward * 2.0f + Vector3.up * 1.35f;
        }

        /// <summary>
        /// Keeps only the target's yaw and turns it by 180°, so a target facing 30° gives a boombox
        /// yaw of 210°; a null target gets identity rotation.
        /// </summary>
        private static Quaternion GetMoshpitBoomboxSpawnRotation(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return Quaternion.identity;
            }

            // Upright, facing back toward the target.
            return Quaternion.Euler(0.0f, targetTransform.eulerAngles.y + 180.0f, 0.0f);
        }

        /// <summary>
        /// Prepares a spawned boombox for its zone. For a 20-second duration it is equippable but
        /// not grabbable for 22 seconds, which is protection plus 0.5. All renderers are enabled,
        /// including those on inactive children, and physics polish is applied for the 21.5-second
        /// protection time. Any exception is swallowed, so a failed preparation never aborts the
        /// spawn that called it.
        /// </summary>
        private static void PrepareMoshpitBoomboxObject(GameObject spawnedObject, float duration)
        {
            if (spawnedObject == null)
            {
                return;
            }

            try
            {
                // Protection lasts 1.5 seconds past the duration, matching the cleanup delay used
                // by the Moshpit spawn loop, and is never below 1 second.
                float protectionSeconds = Math.Max(1.0f, duration + 1.5f);

                EnforceEventItemInteractionOptions(
                    spawnedObject,
                    grabbable: false,
                    equippable: true,
                    duration: protectionSeconds + 0.5f,
                    nativeToggleReady: true);

                // Passing true includes inactive children, so renderers on disabled parts are
                // enabled too.
                Renderer[] renderers = spawnedObject.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer rendererEntry in renderers)
                {
                    if (rendererEntry != null)
                    {
                        rendererEntry.enabled = true;
                    }
                }

                ApplyGumballMachinePhysicsPolish(spawnedObject, protectionSeconds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Coroutine that waits one frame, then prepares the boombox again and attaches the Moshpit
        /// zone through RtiPlayerEffectManager. The zone uses the same duration and radius defaults
        /// as TryExecuteMoshpitEvent and carries the trigger's user, id and source. It ends quietly
        /// if the definition, object or result is missing after the wait.
        /// </summary>
        private static IEnumerator ActivateMoshpitBoomboxAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject,
            TriggerResult result)
        {
            // Wait one frame so the spawned object finishes initializing.
            yield return null;

            // The check runs after the wait, so Unity's null comparison also catches an object
            // destroyed during that frame.
            if (eventDefinition == null || spawnedObject == null || result == null)
            {
                yield break;
            }

            // These defaults must stay in step with TryExecuteMoshpitEvent so the zone and the
            // cleanup timing agree.
            float zoneDuration = Math.Max(1.0f, eventDefinition.Duration);
            float effectRadius = eventDefinition.Radius > 0.0f
                ? eventDefinition.Radius
                : 12.0f;

            PrepareMoshpitBoomboxObject(spawnedObject, zoneDuration);

            // The zone is attached to the spawned object itself, so it follows the boombox and
            // ends with its duration or its destruction.
            RtiPlayerEffectManager.AttachMoshpitBoomboxZone(
                spawnedObject,
                effectRadius,
                zoneDuration,
                result.User,
                result.TriggerId,
                result.Source);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Moshpit boombox zone activated." + "\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Radius: " + effectRadius.ToString("0.###") + "\n" +
                    "  Duration: " + zoneDuration.ToString("0.###") + "\n" +
                    "  User: " + result.User + "\n" +
                    "  Trigger ID: " + result.TriggerId);
            }
        }

    }
}
