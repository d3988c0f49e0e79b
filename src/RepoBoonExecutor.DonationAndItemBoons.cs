/*
 * Spawns the objects for the Donation boon, the Mimic event, and the configured valuable and item
 * boons. It also checks whether Mimic can run, based on the Donation boon's value settings and
 * three cached surplus-valuable lookups. Mimic reuses the Donation path: it resolves targets with
 * Donation's multiplayer handling, spawns bags through TrySpawnDonationBags, then attaches an
 * RtiMimicBagController to each bag. Each entry point checks CanExecuteBoons, then loops over
 * targets and a per-target count: it places each object with RtiSpawnPlacementResolver, plays VFX,
 * spawns, and returns a multi-line report through its message out parameter. In Permanent cleanup
 * mode, configured items skip anything already purchased or present in the level, using a key set
 * built from StatsManager purchases and a live-object cache that is rebuilt on level change or
 * after half a second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    // ============================================================
    // BOON EXECUTOR MODULE
    // ============================================================

    // Handles boon target resolution, value/item picking, spawning, VFX, and completion logs.
    public static partial class RepoBoonExecutor
    {
        /// <summary>
        /// Builds a snapshot saying whether Mimic can run: the Donation boon must exist, its value
        /// configuration must parse, and all three surplus valuables must resolve. The surplus
        /// lookups live in static fields keyed by level, so repeat calls in one level reuse them
        /// unless forceAssetRefresh is true. The report string collects every intermediate result,
        /// so a failed snapshot can be diagnosed from the log alone.
        /// </summary>
        internal static RtiMimicSelectionAvailabilitySnapshot EvaluateMimicSelectionAvailabilityOnMainThread(string levelKey, bool forceAssetRefresh)
        {
            // Mimic depends entirely on the Donation boon's configuration, so a null lookup
            // returns an unavailable snapshot before any cache is touched.
            BoonDefinition donationBoon = BoonRegistry.GetBoonByCommand("boondonation");
            if (donationBoon == null)
            {
                return RtiMimicSelectionAvailabilitySnapshot.Unavailable("Boon - Donation is disabled or unavailable.");
            }

            // These locals start in a "nothing established" state; each branch below overwrites
            // the ones it can establish, and the final report prints them as they end up.
            DonationValueMethod donationMethod = donationBoon.DonationMethod;
            bool valueConfigurationAvailable = false;
            bool hasDynamicCalculationBase = false;
            bool usedStaticFallback = false;
            float calculationBaseValue = 0f;
            string calculationBaseLabel = "";
            string valueReport = "";

            // Static mode uses the midpoint of the configured range as its base; for example, a
            // range parsed as 2000 to 4000 gives a base of 3000. If parsing fails,
            // valueConfigurationAvailable stays false and the midpoint comes from whatever minimum
            // and maximum the parser wrote.
            if (donationMethod == DonationValueMethod.Static)
            {
                valueConfigurationAvailable = TryParseFloatConfigRange(donationBoon.DonationStaticValue, 3000f, out float minimum, out float maximum, out string staticDonationReport);
                calculationBaseValue = (minimum + maximum) / 2f;
                calculationBaseLabel = "Static configured value range";
                valueReport = staticDonationReport;
            }
            else
            {
                // ScalingExtract reads its own range string and scales against the current
                // extraction requirement. Any other non-static method reads the total-value string
                // and scales against the level's total money. The second argument given to the
                // range parser also differs between the two: 0.2 versus 0.05.
                string configuredValue = donationMethod == DonationValueMethod.ScalingExtract
                    ? donationBoon.DonationScalingExtractValue
                    : donationBoon.DonationScalingTotalValue;
                float minimumScaling = donationMethod == DonationValueMethod.ScalingExtract
                    ? 0.2f
                    : 0.05f;
                bool hasScalingConfiguration = TryParseFloatConfigRange(configuredValue, minimumScaling, out float scalingMinimum, out float scalingMaximum, out string donationScalingReport);
                bool collectedDynamicCalculationBase;
                string calculationBaseReport;
                if (donationMethod == DonationValueMethod.ScalingExtract)
                {
                    // Each helper reports whether it could read a live base value; the value is
                    // written straight into calculationBaseValue, which the fallback branch may
                    // later overwrite with the static midpoint.
                    collectedDynamicCalculationBase = TryGetCurrentExtractionRequirement(out calculationBaseValue, out calculationBaseReport);
                    calculationBaseLabel = "Current extraction requirement";
                }
                else
                {
                    collectedDynamicCalculationBase = TryGetTotalMoneyAvailableInLevel(out calculationBaseValue, out calculationBaseReport);
                    calculationBaseLabel = "TotalMoneyAvailableInLevel";
                }

                // Scaling is used only when the range parsed, the live base was read, and that
                // base is above 0.001. A base of 0 therefore drops to the static fallback instead
                // of producing a zero donation.
                if (hasScalingConfiguration && collectedDynamicCalculationBase && calculationBaseValue > 0.001f)
                {
                    valueConfigurationAvailable = true;
                    hasDynamicCalculationBase = true;
                    valueReport = donationScalingReport + " Dynamic base: " + calculationBaseReport;
                }
                else
                {
                    // The fallback reuses the static range and its midpoint exactly as Static mode
                    // does, and usedStaticFallback is set only when that static range parsed. The
                    // report records why scaling was rejected, listing every input flag and
                    // sub-report.
                    valueConfigurationAvailable = TryParseFloatConfigRange(donationBoon.DonationStaticValue, 3000f, out float fallbackMinimum, out float fallbackMaximum, out string staticFallbackReport);
                    usedStaticFallback = valueConfigurationAvailable;
                    hasDynamicCalculationBase = false;
                    calculationBaseValue = (fallbackMinimum + fallbackMaximum) / 2f;
                    calculationBaseLabel = "Static fallback value range";
                    valueReport =
                        "Scaling configuration available: " + hasScalingConfiguration +
                        ". Dynamic base available: " + collectedDynamicCalculationBase +
                        ". Scaling report: " + donationScalingReport +
                        ". Dynamic base report: " + calculationBaseReport +
                        ". Static fallback report: " + staticFallbackReport;
                }
            }

            // The surplus lookups are refreshed when the caller forces it, when the level key
            // differs case-insensitively from the cached key, or on first use. A null levelKey is
            // stored as an empty string, and string.Equals of "" with null is false, so calls with
            // a null key refresh every time.
            bool valueAssetCacheNeedsRefresh = !string.Equals(mimicSelectionAssetCacheLevelKey, levelKey, StringComparison.OrdinalIgnoreCase);
            if (forceAssetRefresh || valueAssetCacheNeedsRefresh || !mimicSelectionAssetCacheInitialized)
            {
                mimicSelectionAssetCacheLevelKey = levelKey ?? "";
                mimicSelectionAssetCacheInitialized = true;
                // Only each lookup's success flag and report are kept; the resolved prefab and
                // name are discarded here, and TrySpawnDonationBags resolves its chosen tier again
                // when it spawns.
                mimicSelectionSmallSurplusAvailable = TryResolveDonationSurplusValuable(DonationSmallSurplusValuableName, out _, out _, out mimicSelectionSmallSurplusReport);
                mimicSelectionMediumSurplusAvailable = TryResolveDonationSurplusValuable(DonationMediumSurplusValuableName, out _, out _, out mimicSelectionMediumSurplusReport);
                mimicSelectionLargeSurplusAvailable = TryResolveDonationSurplusValuable(DonationLargeSurplusValuableName, out _, out _, out mimicSelectionLargeSurplusReport);
            }

            // All three tiers must resolve even though one spawn uses only one of them. The tier
            // is chosen by SelectDonationSurplusName only after the donation value is calculated
            // at execution time.
            bool surplusAvailable = mimicSelectionSmallSurplusAvailable
                && mimicSelectionMediumSurplusAvailable
                && mimicSelectionLargeSurplusAvailable;
            bool available = valueConfigurationAvailable && surplusAvailable;

            // The base value is formatted with the invariant culture, so this report reads the
            // same under any system locale.
            string report =
                "Mimic main-thread selection availability evaluated. Level key: " + levelKey +
                "; Donation method: " + donationMethod +
                "; value configuration available: " + valueConfigurationAvailable +
                "; dynamic calculation base: " + hasDynamicCalculationBase +
                "; calculation base label: " + calculationBaseLabel +
                "; calculation base value: " + calculationBaseValue.ToString("0.###", CultureInfo.InvariantCulture) +
                "; static fallback: " + usedStaticFallback +
                "; small surplus available: " + mimicSelectionSmallSurplusAvailable +
                "; medium surplus available: " + mimicSelectionMediumSurplusAvailable +
                "; large surplus available: " + mimicSelectionLargeSurplusAvailable +
                "; value report: " + valueReport +
                "; small report: " + mimicSelectionSmallSurplusReport +
                "; medium report: " + mimicSelectionMediumSurplusReport +
                "; large report: " + mimicSelectionLargeSurplusReport;

            // The snapshot copies the cached surplus flags as plain bools, so a later cache
            // refresh does not change a snapshot already returned.
            return new RtiMimicSelectionAvailabilitySnapshot
            {
                Available = available,
                DonationMethod = donationMethod,
                HasDynamicCalculationBase = hasDynamicCalculationBase,
                CalculationBaseValue = calculationBaseValue,
                CalculationBaseLabel = calculationBaseLabel,
                UsedStaticFallback = usedStaticFallback,
                SmallSurplusAvailable = mimicSelectionSmallSurplusAvailable,
                MediumSurplusAvailable = mimicSelectionMediumSurplusAvailable,
                LargeSurplusAvailable = mimicSelectionLargeSurplusAvailable,
                Report = report
            };
        }

        /// <summary>
        /// Overload for callers that do not need the resolved recipients; it discards that list.
        /// </summary>
        public static bool TryExecuteMimicDonationEvent(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            return TryExecuteMimicDonationEvent(eventDefinition, result, out message, out _);
        }

        /// <summary>
        /// Runs the Mimic event by spawning ordinary Donation bags and attaching a Mimic controller
        /// to each one. The result is then labelled as a Donation boon for display. The steps run
        /// in order: execution gate, fresh availability snapshot, Donation lookup, target
        /// resolution, bag spawn, controller attachment. resolvedRecipients is filled as soon as
        /// targets are known, so callers receive it even when spawning fails afterwards.
        /// </summary>
        public static bool TryExecuteMimicDonationEvent(
            EventDefinition eventDefinition,
            TriggerResult result,
            out string message,
            out List<RtiTargetPlayerInfo> resolvedRecipients)
        {
            // Both outputs are assigned first so every early return leaves them non-null.
            message = "";
            resolvedRecipients = new List<RtiTargetPlayerInfo>();

            if (!CanExecuteBoons(out message))
            {
                return false;
            }

            // Refreshing right before the check stops an outdated snapshot from allowing or
            // blocking this run.
            RtiEventSelectionSnapshotManager.RefreshNowForExecution();
            if (!RtiEventSelectionSnapshotManager.IsMimicAvailable(out string availabilityReport))
            {
                message = "Mimic cannot run because its main-thread availability snapshot is unavailable.\n  Availability report: " + availabilityReport;
                return false;
            }

            // The definition is fetched again because target resolution and spawning need the
            // definition object itself, not just the snapshot's flags.
            BoonDefinition donationDefinition = BoonRegistry.GetBoonByCommand("boondonation");
            if (donationDefinition == null)
            {
                message = "Mimic cannot run because Boon - Donation is disabled or unavailable.";
                return false;
            }

            // An empty target list stops the event here, before anything spawns or any VFX plays.
            List<RtiTargetPlayerInfo> targets = ResolveDonationTargetsForMimic(result, donationDefinition, out string targetReason);
            // A separate copy is handed to the caller, so changes the caller makes to it do not
            // reach the targets list used below.
            resolvedRecipients = new List<RtiTargetPlayerInfo>(targets);
            if (targets.Count == 0)
            {
                message = "Could not execute Mimic because Donation target resolution found no valid targets.\n  Target reason: " + targetReason;
                return false;
            }

            // The plain Donation label is passed as the VFX and placement context, so Mimic bags
            // log and look like a normal Donation.
            if (!TrySpawnDonationBags(donationDefinition, result, targets, targetReason, "Donation boon", out List<DonationSpawnedBag> spawnedBags, out string spawnMessage))
            {
                message = "Mimic could not spawn its Donation bag.\n  Donation spawn report: " + spawnMessage;
                return false;
            }

            int attached = 0;
            // Null bags, or bags without a spawned object, are skipped and not counted, so
            // attached can end up below spawnedBags.Count.
            foreach (DonationSpawnedBag bag in spawnedBags)
            {
                if (bag == null || bag.SpawnedObject == null)
                {
                    continue;
                }

                // Each bag is attributed to the Mimic event and the triggering result before its
                // controller is set up.
                TriggerAttributionManager.RegisterSpawnedObject(
                    bag.SpawnedObject,
                    result,
                    "Mimic",
                    "eventmimic",
                    "event");

                // An existing controller is reused rather than adding a second one; Initialize
                // runs either way with the current result and the configured fuse type.
                RtiMimicBagController controller = bag.SpawnedObject.GetComponent<RtiMimicBagController>();
                if (controller == null)
                {
                    controller = bag.SpawnedObject.AddComponent<RtiMimicBagController>();
                }

                controller.Initialize(result, RtiMimicEventOptions.FuseType);
                attached++;
            }

            // These overrides make the displayed result show a Donation boon instead of the Mimic
            // event.
            result.DisplayResultTypeOverride = "boon";
            result.DisplaySelectedNameOverride = "Donation";
            message =
                "Executed Mimic event as Donation presentation:\n" +
                "  User: " + result.User + "\n" +
                "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Spawned mimic bags: " + spawnedBags.Count + "\n" +
                "  Attached mimic controllers: " + attached + "\n" +
                "  Fuse type: " + RtiMimicEventOptions.FuseType + "\n" +
                "  Fuse timer range: " + RtiMimicEventOptions.FuseTimerRange + "\n" +
                "  Donation spawn report:\n" + spawnMessage;
            // Success needs at least one attached controller; bags that spawned without one remain
            // in the world even when this returns false.
            return attached > 0;
        }

        /// <summary>
        /// Resolves Mimic recipients using Donation's multiplayer handling, defaulting to
        /// AllPlayers when the definition is null. The fourth resolver argument is true, which the
        /// reason text calls protected AllPlayers handling. If the resolver finds nobody, it builds
        /// a single local-player entry from PlayerAvatar.instance; if that is also missing, it
        /// returns an empty list.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolveDonationTargetsForMimic(
            TriggerResult result,
            BoonDefinition donationDefinition,
            out string reason)
        {
            reason = "";
            // A null result is treated as actor number 0.
            int triggeringActorNumber = result != null ? result.OriginActorNumber : 0;
            MultiplayerHandlingOption multiplayerHandling = donationDefinition != null
                ? donationDefinition.MultiplayerHandling
                : MultiplayerHandlingOption.AllPlayers;

            // Purposefully use Donation's normal resolver path with its existing
            // PlayerAvatar.instance fallback instead of duplicating target selection.
            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Boon,
                multiplayerHandling,
                triggeringActorNumber,
                true,
                out reason);

            // The resolver's own reason is appended after the Mimic prefix, so the log shows both
            // the inherited handling and how targets were chosen.
            if (targets.Count > 0)
            {
                reason =
                    "Mimic inherited Donation Multiplayer Handling as " + multiplayerHandling +
                    ". Protected AllPlayers Handling forced true. " + reason;
                return targets;
            }

            // This entry is built by hand: ViewId is fixed at 0, the name falls back to "Local
            // Player" when the avatar's object name is blank, and IsDead is set to false without
            // checking.
            if (PlayerAvatar.instance != null)
            {
                reason = "No Donation resolver targets were found for Mimic. Falling back to PlayerAvatar.instance.";
                return new List<RtiTargetPlayerInfo>
                {
                    new RtiTargetPlayerInfo
                    {
                        Avatar = PlayerAvatar.instance,
                        ActorNumber = RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics(),
                        ViewId = 0,
                        PlayerName = string.IsNullOrWhiteSpace(PlayerAvatar.instance.name) ? "Local Player" : PlayerAvatar.instance.name,
                        Position = PlayerAvatar.instance.transform.position,
                        IsLocal = true,
                        IsHost = SemiFunc.IsMasterClientOrSingleplayer(),
                        IsDead = false
                    }
                };
            }

            reason = "No valid Mimic/Donation targets were found.";
            return new List<RtiTargetPlayerInfo>();
        }

        /// <summary>
        /// Shared by the Donation boon and the Mimic event. It calculates one target value and
        /// picks one surplus valuable for the whole call, then spawns DonationSpawnCountPerTarget
        /// copies in front of each target. Each copy gets the value once immediately and again
        /// through a delayed coroutine. It returns false when nothing spawned; spawnedBags holds
        /// only objects that actually spawned, and message carries a report on every path.
        /// </summary>
        private static bool TrySpawnDonationBags(BoonDefinition boonDefinition, TriggerResult result, List<RtiTargetPlayerInfo> targets, string targetReason, string vfxContext,out List<DonationSpawnedBag> spawnedBags,out string message)
        {
            spawnedBags = new List<DonationSpawnedBag>();
            message = "";

            if (boonDefinition == null)
            {
                message = "Donation boon definition was null.";
                return false;
            }

            // A missing or empty target list fails before any value is calculated, so no
            // configuration lookup runs for an empty call.
            if (targets == null || targets.Count == 0)
            {
                message =
                    "Could not spawn Donation bags because no targets were provided.\n" +
                    "  Boon: " + boonDefinition.Name;
                return false;
            }

            // Every bag spawned in one call shares this single targetValue; nothing is
            // recalculated per target.
            if (!TryCalculateDonationTargetValue(boonDefinition,out int targetValue,out float selectedRawValue,out float calculationBaseValue,out string calculationBaseLabel,out string valueReport))
            {
                message =
                    "Could not calculate Donation value.\n" +
                    "  Boon: " + boonDefinition.Name + "\n" +
                    "  Report: " + valueReport;
                return false;
            }

            // The tier comes from the rounded value and the calculation base, and is resolved to a
            // prefab once. A failed resolve aborts before any spawn, and the report lists
            // similarly named valuables.
            string requestedSurplusName = SelectDonationSurplusName(
                boonDefinition,
                targetValue,
                calculationBaseValue,
                calculationBaseLabel,
                out string tierName,
                out string surplusTierReport);
            bool resolvedSurplus = TryResolveDonationSurplusValuable(
                requestedSurplusName,
                out PrefabRef surplusPrefab,
                out string resolvedSurplusName,
                out string surplusResolveReport);

            if (!resolvedSurplus)
            {
                message =
                    "Could not resolve Donation surplus valuable.\n" +
                    "  Requested valuable: " + requestedSurplusName + "\n" +
                    "  Tier: " + tierName + "\n" +
                    "  Resolve report: " + surplusResolveReport + "\n" +
                    "  Available matching valuable names: " + BuildSimilarValuableNameListForLog(requestedSurplusName);
                return false;
            }

            // The per-target count comes from DonationSpawnCountPerTarget, not from the boon's
            // Amount setting.
            int spawnCountPerTarget = DonationSpawnCountPerTarget;
            int spawnedCount = 0;
            int skippedCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;
            string valueApplyReport = "";

            // A null target counts as skipped for its whole share of spawns, and a null spawn adds
            // one skip, so spawnedCount plus skippedCount equals the number of targets times the
            // per-target count. For example, 3 targets with one null and a per-target count of 2
            // give at most 4 spawns and at least 2 skips.
            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                RtiTargetPlayerInfo target = targets[targetIndex];
                if (target == null)
                {
                    skippedCount += spawnCountPerTarget;
                    continue;
                }

                for (int i = 0; i < spawnCountPerTarget; i++)
                {
                    // A blank VFX context falls back to "Donation boon" for both placement and VFX
                    // labelling.
                    string placementContext = string.IsNullOrWhiteSpace(vfxContext) ? "Donation boon" : vfxContext;
                    // Placement starts from a point in front of the target, which the resolver
                    // then adjusts; the resolver's report is logged only when extended logging is
                    // on.
                    Vector3 preferredSpawnPosition = GetBoonSpawnPositionInFrontOfTarget(target);
                    Vector3 spawnPosition = RtiSpawnPlacementResolver.ResolveNearTarget(
                        target,
                        preferredSpawnPosition,
                        RtiSafeSpawnPlacementSize.Valuable,
                        placementContext,
                        out string placementReport);

                    // VFX plays at the resolved position before spawning, so it still runs when
                    // SpawnValuable returns null.
                    PlayAndSyncBoonObjectVfx(boonDefinition, result, spawnPosition, placementContext);

                    GameObject spawned = Valuables.SpawnValuable(
                        surplusPrefab,
                        spawnPosition,
                        GetBoonObjectSpawnRotation(target));

                    RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawned);
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("RTI safe spawn placement used for donation valuable boon.\n  " + placementReport);
                    }

                    // A null spawn counts as one skip and leaves no bag record.
                    if (spawned == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    // The value is applied immediately and again after a delay through a coroutine
                    // started on MainThreadDispatcher. Only the immediate pass's report is kept
                    // for the log.
                    TryApplyDonationValueToSpawnedValuable(spawned, targetValue, out string localValueApplyReport);
                    MainThreadDispatcher.StartRoutine(ApplyDonationValueAfterSpawnDelay(spawned, targetValue));

                    spawnedBags.Add(new DonationSpawnedBag
                    {
                        SpawnedObject = spawned,
                        SpawnPosition = spawnPosition,
                        Target = target,
                        TargetValue = targetValue,
                        RequestedValuableName = requestedSurplusName,
                        ResolvedValuableName = resolvedSurplusName,
                        SurplusTier = tierName
                    });

                    spawnedCount++;
                    lastSpawnPosition = spawnPosition;
                    // Only the last successful spawn's position and value-apply report reach the
                    // final message.
                    valueApplyReport = localValueApplyReport;
                }
            }

            // Zero spawns here means every target was null or every SpawnValuable call returned
            // null.
            if (spawnedCount <= 0)
            {
                message =
                    "Donation bag spawn attempted to spawn surplus valuables but no valuables were spawned.\n" +
                    "  Requested valuable: " + requestedSurplusName + "\n" +
                    "  Resolved valuable: " + resolvedSurplusName + "\n" +
                    "  Target value: " + targetValue;
                return false;
            }

            // No culture is passed to these ToString calls, so the raw value (up to three
            // decimals) and the base (up to two) follow the current culture, unlike the invariant
            // formatting in the availability report.
            message =
                "Executed Donation bag spawn:\n" +
                "  User: " + result.User + "\n" +
                "  Method: " + boonDefinition.DonationMethod + "\n" +
                "  Selected raw value: " + selectedRawValue.ToString("0.###") + "\n" +
                "  Calculation base label: " + calculationBaseLabel + "\n" +
                "  Calculation base value: " + calculationBaseValue.ToString("0.##") + "\n" +
                "  Target rounded value: " + targetValue + "\n" +
                "  Surplus tier: " + tierName + "\n" +
                "  Surplus tier report: " + surplusTierReport + "\n" +
                "  Requested valuable: " + requestedSurplusName + "\n" +
                "  Resolved valuable: " + resolvedSurplusName + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                "  Spawn count per target: " + spawnCountPerTarget + "\n" +
                "  Spawned objects: " + spawnedCount + "\n" +
                "  Skipped spawns: " + skippedCount + "\n" +
                "  Play VFX: " + boonDefinition.PlayVfx + "\n" +
                "  Last spawn position: " + lastSpawnPosition + "\n" +
                "  Value report: " + valueReport + "\n" +
                "  Value apply report: " + valueApplyReport + "\n" +
                "  Config:" +
                boonDefinition.BuildConfigSummaryForLog();
            return true;
        }

        /// <summary>
        /// Spawns Amount valuables per target, each picked independently from the configured asset
        /// names and resolved to a prefab. A pick that cannot be resolved is logged and skipped
        /// without stopping the loop. Each spawned valuable is offered to the Gold visual
        /// replacement, and each successful replacement is broadcast with the object's Photon view
        /// id.
        /// </summary>
        private static bool TryExecuteConfiguredValuableBoon(BoonDefinition boonDefinition,TriggerResult result,List<RtiTargetPlayerInfo> targets,string targetReason,out string message)
        {
            message = "";

            // The execution gate runs before the null-definition check, so a blocked gate reports
            // its own message even when the definition is also missing.
            if (!CanExecuteBoons(out message))
            {
                return false;
            }

            if (boonDefinition == null)
            {
                message = "Boon definition was null.";
                return false;
            }

            if (targets == null || targets.Count == 0)
            {
                message =
                    "Could not execute configured valuable boon because no targets were provided.\n" +
                    "  Boon: " + boonDefinition.Name;
                return false;
            }

            // Math.Max clamps the count: Amount 0 or a negative Amount still gives 1 spawn per
            // target, and Amount 3 gives 3.
            int spawnCountPerTarget = Math.Max(1, boonDefinition.Amount);

            int spawnedCount = 0;
            int skippedCount = 0;
            int goldVisualReplacementCount = 0;
            int goldVisualNetworkSyncCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;
            string lastRequestedAssetName = "";
            string lastResolvedAssetName = "";
            string lastGoldReplacementReport = "";

            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                RtiTargetPlayerInfo target = targets[targetIndex];
                if (target == null)
                {
                    skippedCount += spawnCountPerTarget;
                    continue;
                }

                for (int spawnIndex = 0; spawnIndex < spawnCountPerTarget; spawnIndex++)
                {
                    // A fresh pick is made for each spawn, so one call can produce different
                    // valuables; lastRequestedAssetName is updated even when the resolve below
                    // then fails.
                    string assetName = PickConfiguredAssetName(boonDefinition, out string localPickReport);
                    lastRequestedAssetName = assetName;

                    // A failed resolve is logged as a warning with both the pick and resolve
                    // reports, counts as one skip, and moves on to the next spawn for the same
                    // target.
                    if (!TryResolveConfiguredValuable(assetName, out PrefabRef prefabRef, out string resolvedName, out string resolveReport))
                    {
                        skippedCount++;
                        Plugin.Log.LogWarning(
                            "RTI configured valuable boon could not resolve a valuable.\n" +
                            "  Boon: " + boonDefinition.Name + "\n" +
                            "  Requested valuable: " + assetName + "\n" +
                            "  Pick report: " + localPickReport + "\n" +
                            "  Resolve report: " + resolveReport);
                        continue;
                    }

                    Vector3 preferredSpawnPosition = GetBoonSpawnPositionInFrontOfTarget(target);
                    Vector3 spawnPosition = RtiSpawnPlacementResolver.ResolveNearTarget(
                        target,
                        preferredSpawnPosition,
                        RtiSafeSpawnPlacementSize.Valuable,
                        boonDefinition.Name + " boon",
                        out string placementReport);

                    PlayAndSyncBoonObjectVfx(boonDefinition, result, spawnPosition, boonDefinition.Name + " boon");

                    GameObject spawned = Valuables.SpawnValuable(
                        prefabRef,
                        spawnPosition,
                        GetBoonObjectSpawnRotation(target));

                    RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawned);
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI safe spawn placement used for configured valuable boon.\n" +
                            "  Boon: " + boonDefinition.Name + "\n" +
                            "  " + placementReport);
                    }

                    if (spawned == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    spawnedCount++;
                    lastSpawnPosition = spawnPosition;
                    lastResolvedAssetName = resolvedName;

                    // The replacement is attempted on every spawned valuable; whether it applies
                    // is decided by RtiGoldVisualReplacement from the boon and the Banana Mode
                    // flag. A network sync is counted only when the broadcast reports success.
                    if (RtiGoldVisualReplacement.TryApplyToSpawnedObject(
                        spawned,
                        boonDefinition,
                        RtiGoldBoonOptions.BananaModeEnabled,
                        out string localGoldReplacementReport))
                    {
                        goldVisualReplacementCount++;

                        int goldVisualViewId = RtiGoldVisualReplacement.TryGetPhotonViewId(spawned);

                        if (RtiNetworkManager.BroadcastGoldValuableVisualSync(
                            result,
                            goldVisualViewId,
                            resolvedName,
                            localGoldReplacementReport,
                            RtiGoldBoonOptions.BananaModeEnabled))
                        {
                            goldVisualNetworkSyncCount++;
                        }
                    }

                    // The replacement report is kept whenever it is non-blank, whether or not the
                    // replacement applied, so the last one seen reaches the log.
                    if (!string.IsNullOrWhiteSpace(localGoldReplacementReport))
                    {
                        lastGoldReplacementReport = localGoldReplacementReport;
                    }
                }
            }

            // Zero spawns means every pick failed to resolve, every target was null, or every
            // spawn returned null. The message lists likely valuable names to help correct the
            // configuration.
            if (spawnedCount <= 0)
            {
                message =
                    "Configured valuable boon attempted to spawn valuables but no valuables were spawned.\n" +
                    "  Boon: " + boonDefinition.Name + "\n" +
                    "  Asset names: " + boonDefinition.AssetNames + "\n" +
                    "  Available matching valuable names: " + BuildLikelyConfiguredValuableListForLog(boonDefinition);
                return false;
            }

            message =
                "Executed configured valuable boon:\n" +
                "  Boon: " + boonDefinition.Name + "\n" +
                "  Command: " + boonDefinition.Command + "\n" +
                "  User: " + result.User + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                "  Spawn count per target: " + spawnCountPerTarget + "\n" +
                "  Requested last valuable: " + lastRequestedAssetName + "\n" +
                "  Resolved last valuable: " + lastResolvedAssetName + "\n" +
                "  Spawned objects: " + spawnedCount + "\n" +
                "  Skipped spawns: " + skippedCount + "\n" +
                "  Play VFX: " + boonDefinition.PlayVfx + "\n" +
                "  Last spawn position: " + lastSpawnPosition +
                BuildGoldVisualReplacementLog(
                    boonDefinition,
                    goldVisualReplacementCount,
                    goldVisualNetworkSyncCount,
                    lastGoldReplacementReport) +
                "\n  Config:" +
                boonDefinition.BuildConfigSummaryForLog();
            return true;
        }

        /// <summary>
        /// Adds Gold-specific lines to the valuable boon log. It adds nothing for non-Gold boons
        /// and a single "disabled" line when Banana Mode is off. Otherwise it adds both counts and
        /// the last report, showing "none" for a blank report.
        /// </summary>
        private static string BuildGoldVisualReplacementLog(
            BoonDefinition boonDefinition,
            int visualReplacementCount,
            int networkSyncCount,
            string lastReplacementReport)
        {
            if (!RtiGoldVisualReplacement.IsGoldBoon(boonDefinition))
            {
                return "";
            }

            if (!RtiGoldBoonOptions.BananaModeEnabled)
            {
                return "\n  Gold visual replacement: disabled because Boon - Gold Banana Mode is OFF";
            }

            return
                "\n  Gold visual replacements: " + visualReplacementCount +
                "\n  Gold visual network syncs: " + networkSyncCount +
                "\n  Last Gold visual replacement report: " + (string.IsNullOrWhiteSpace(lastReplacementReport) ? "none" : lastReplacementReport);
        }

        /// <summary>
        /// Wrapper over TrySpawnDonationBags for the Donation boon itself. It relabels the report's
        /// heading and appends the bag record count. Unlike the Mimic path, it does not refresh
        /// availability or attach controllers.
        /// </summary>
        private static bool TryExecuteDonationBoon(BoonDefinition boonDefinition,TriggerResult result,List<RtiTargetPlayerInfo> targets,string targetReason,out string message)
        {
            if (!CanExecuteBoons(out message))
            {
                return false;
            }

            if (!TrySpawnDonationBags(boonDefinition, result, targets, targetReason, "Donation boon", out List<DonationSpawnedBag> spawnedBags, out string spawnMessage))
            {
                message = spawnMessage;
                return false;
            }

            // Replace matches only the exact heading text that TrySpawnDonationBags writes; any
            // other heading passes through unchanged.
            message =
                spawnMessage.Replace("Executed Donation bag spawn:", "Executed Donation boon:") +
                "\n  Spawned bag records: " + spawnedBags.Count;
            return true;
        }

        /// <summary>
        /// Spawns Amount items per target, at least one. In Permanent cleanup mode it first builds
        /// a set of identity keys for items that already exist, as purchases or live objects, and
        /// picks only items outside that set. It adds each newly spawned item to the set, so later
        /// spawns in the same call skip it. Other modes pick and resolve freely. Spawned items may
        /// be registered with native persistence, and every spawned item is passed to
        /// ScheduleConfiguredItemCleanup.
        /// </summary>
        private static bool TryExecuteConfiguredItemBoon(BoonDefinition boonDefinition,TriggerResult result,List<RtiTargetPlayerInfo> targets,string targetReason,out string message)
        {
            message = "";

            if (!CanExecuteBoons(out message))
            {
                return false;
            }

            if (boonDefinition == null)
            {
                message = "Boon definition was null.";
                return false;
            }

            if (targets == null || targets.Count == 0)
            {
                message =
                    "Could not execute configured item boon because no targets were provided.\n" +
                    "  Boon: " + boonDefinition.Name;
                return false;
            }

            int spawnCountPerTarget = Math.Max(1,boonDefinition.Amount);
            // Both flags are computed once per call; duplicate protection needs cleanup scheduling
            // to be active and the cleanup mode to be Permanent.
            bool registerAsPersistent = ShouldRegisterConfiguredItemAsPersistent(boonDefinition);
            bool usePermanentDuplicateProtection = ShouldUsePermanentConfiguredItemDuplicateProtection(boonDefinition);
            string unavailableItemScanReport;
            HashSet<string> permanentlyUnavailableItemKeys;
            // The unavailable-key set is built once before the loop. In other modes an empty
            // case-insensitive set is used, so the variable is never null.
            if (usePermanentDuplicateProtection)
            {
                permanentlyUnavailableItemKeys = BuildPermanentUnavailableItemKeySet(out unavailableItemScanReport);
            }
            else
            {
                permanentlyUnavailableItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                unavailableItemScanReport = "Permanent duplicate protection was not active.";
            }

            int spawnedCount = 0;
            int skippedCount = 0;
            int skippedDuplicateProtectionCount = 0;
            int overflowFallbackCount = 0;
            int registrationSucceededCount = 0;
            int registrationFailedCount = 0;
            Vector3 lastSpawnPosition = Vector3.zero;
            string lastRequestedAssetName = "";
            string lastResolvedName = "";
            string lastSelectionReport = "";

            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                RtiTargetPlayerInfo target = targets[targetIndex];

                if (target == null)
                {
                    skippedCount += spawnCountPerTarget;
                    continue;
                }

                for (int spawnIndex = 0; spawnIndex < spawnCountPerTarget; spawnIndex++)
                {
                    Item item;
                    string assetName;
                    string resolvedName;
                    string pickReport;
                    string resolveReport;
                    bool usedOverflowFallback = false;

                    if (usePermanentDuplicateProtection)
                    {
                        // In permanent mode one call both picks and resolves an item while
                        // avoiding keys in the set, and may choose an overflow fallback. A
                        // fallback is counted only later, once its spawn succeeds. A failure here
                        // counts both as a skip and as a duplicate-protection skip.
                        if (!TryPickPermanentConfiguredItem(
                            boonDefinition,
                            permanentlyUnavailableItemKeys,
                            out item,
                            out assetName,
                            out resolvedName,
                            out usedOverflowFallback,
                            out lastSelectionReport))
                        {
                            skippedCount++;
                            skippedDuplicateProtectionCount++;
                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    "RTI permanent configured item spawn skipped to avoid a duplicate.\n" +
                                    "  Boon: " + boonDefinition.Name + "\n" +
                                    "  Target: " + target.PlayerName + "\n" +
                                    "  Spawn index: " + spawnIndex + "\n" +
                                    "  Reason: " + lastSelectionReport);
                            }

                            continue;
                        }

                        pickReport = lastSelectionReport;
                        resolveReport = "Resolved while selecting a unique permanent item.";
                    }
                    else
                    {
                        // Outside permanent mode the name is picked first and then resolved, with
                        // exact-name matching decided by the definition.
                        assetName = PickConfiguredItemAssetName(boonDefinition, out pickReport);
                        if (!TryResolveConfiguredItem(assetName, out item, out resolvedName, out resolveReport, UsesExactConfiguredItemNames(boonDefinition)))
                        {
                            skippedCount++;
                            Plugin.Log.LogWarning(
                                "RTI configured item boon could not resolve an item.\n" +
                                "  Boon: " + boonDefinition.Name + "\n" +
                                "  Requested item: " + assetName + "\n" +
                                "  Pick report: " + pickReport + "\n" +
                                "  Resolve report: " + resolveReport);
                            continue;
                        }
                    }

                    // Set only after a successful pick and resolve, so failed attempts do not
                    // overwrite the last requested name.
                    lastRequestedAssetName = assetName;

                    // Items use their own front-of-target position and the MediumItem placement
                    // size, and get a lift applied after spawning and before stabilisation.
                    Vector3 preferredSpawnPosition = GetBoonItemSpawnPositionInFrontOfTarget(target);
                    Vector3 spawnPosition = RtiSpawnPlacementResolver.ResolveNearTarget(
                        target,
                        preferredSpawnPosition,
                        RtiSafeSpawnPlacementSize.MediumItem,
                        boonDefinition.Name + " boon",
                        out string placementReport);

                    PlayAndSyncBoonObjectVfx(boonDefinition, result, spawnPosition, boonDefinition.Name + " boon");

                    GameObject spawned = Items.SpawnItem(
                        item,
                        spawnPosition,
                        GetBoonObjectSpawnRotation(target));

                    ApplyBoonSpawnedItemLift(spawned, spawnPosition);
                    RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawned);
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI safe spawn placement used for configured item boon.\n" +
                            "  Boon: " + boonDefinition.Name + "\n" +
                            "  Pick report: " + pickReport + "\n" +
                            "  Resolve report: " + resolveReport + "\n" +
                            "  " + placementReport);
                    }

                    if (spawned == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    // Keys are added only after a successful spawn, so a failed spawn leaves that
                    // item available to the next iteration. The local set blocks repeats within
                    // this call, and the item and its object are also passed to
                    // RegisterPermanentLiveItemIdentityKeys.
                    if (usePermanentDuplicateProtection)
                    {
                        AddPermanentItemIdentityKeys(permanentlyUnavailableItemKeys, item, assetName, resolvedName);
                        RegisterPermanentLiveItemIdentityKeys(item, spawned, assetName, resolvedName);
                        if (usedOverflowFallback)
                        {
                            overflowFallbackCount++;
                        }
                    }

                    // A persistence failure only logs a warning; the item stays in the world and
                    // is still counted as spawned.
                    if (registerAsPersistent)
                    {
                        if (TryRegisterSpawnedItemAsPersistent(item, boonDefinition.Name, resolvedName, result, out string persistenceReport))
                        {
                            registrationSucceededCount++;
                        }
                        else
                        {
                            registrationFailedCount++;
                            Plugin.Log.LogWarning(
                                "RTI spawned a configured boon item, but native item persistence registration failed.\n" +
                                "  Boon: " + boonDefinition.Name + "\n" +
                                "  Item: " + resolvedName + "\n" +
                                "  Object: " + spawned.name + "\n" +
                                "  Reason: " + persistenceReport);
                        }
                    }

                    spawnedCount++;
                    lastSpawnPosition = spawnPosition;
                    lastResolvedName = resolvedName;
                    // Cleanup is scheduled for every spawned item, whatever the persistence
                    // outcome, with the definition and result passed along.
                    ScheduleConfiguredItemCleanup(spawned, boonDefinition, result, resolvedName);
                }
            }

            // With zero spawns the message includes the permanent scan and selection reports,
            // since duplicate protection can skip every spawn even when all names are valid.
            if (spawnedCount <= 0)
            {
                message =
                    "Configured item boon attempted to spawn items but no items were spawned.\n" +
                    "  Boon: " + boonDefinition.Name + "\n" +
                    "  Configured item lists:" + boonDefinition.BuildItemListSummaryForLog() + "\n" +
                    "  Permanent duplicate protection: " + usePermanentDuplicateProtection + "\n" +
                    "  Permanent mode overflow fallback: " + boonDefinition.PermanentModeOverflowFallback + "\n" +
                    "  Permanent scan report: " + unavailableItemScanReport + "\n" +
                    "  Last permanent selection report: " + lastSelectionReport + "\n" +
                    "  Available matching item names: " + BuildLikelyConfiguredItemListForLog(boonDefinition);
                return false;
            }

            message =
                "Executed configured item boon:\n" +
                "  Boon: " + boonDefinition.Name + "\n" +
                "  Command: " + boonDefinition.Command + "\n" +
                "  User: " + result.User + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                "  Spawn count per target: " + spawnCountPerTarget + "\n" +
                "  Requested last item: " + lastRequestedAssetName + "\n" +
                "  Resolved last item: " + lastResolvedName + "\n" +
                "  Spawned objects: " + spawnedCount + "\n" +
                "  Skipped spawns: " + skippedCount + "\n" +
                "  Permanent duplicate protection: " + usePermanentDuplicateProtection + "\n" +
                "  Permanent duplicate-protected skips: " + skippedDuplicateProtectionCount + "\n" +
                "  Permanent overflow fallback spawns: " + overflowFallbackCount + "\n" +
                "  Permanent mode overflow fallback: " + boonDefinition.PermanentModeOverflowFallback + "\n" +
                "  Permanent scan report: " + unavailableItemScanReport + "\n" +
                "  Last permanent selection report: " + lastSelectionReport + "\n" +
                "  Persistent registration enabled: " + registerAsPersistent + "\n" +
                "  Persistent registrations: " + registrationSucceededCount + "\n" +
                "  Persistent registration failures: " + registrationFailedCount + "\n" +
                "  Play VFX: " + boonDefinition.PlayVfx + "\n" +
                "  Last spawn position: " + lastSpawnPosition + "\n" +
                "  Config:" +
                boonDefinition.BuildConfigSummaryForLog();
            return true;
        }

        /// <summary>
        /// True only for a non-null definition whose cleanup is scheduled and whose cleanup mode is
        /// Permanent.
        /// </summary>
        private static bool ShouldUsePermanentConfiguredItemDuplicateProtection(BoonDefinition boonDefinition)
        {
            return boonDefinition != null &&
                ShouldScheduleConfiguredItemCleanup(boonDefinition) &&
                boonDefinition.CleanupMode == BoonSpawnedItemCleanupMode.Permanent;
        }

        /// <summary>
        /// Collects identity keys for items the StatsManager records as purchased with a positive
        /// count, then merges in keys from the live-item cache. When the item dictionary has the
        /// purchased key, that item's own keys and display name are added as well. A missing
        /// StatsManager or purchase table leaves only the live keys.
        /// </summary>
        private static HashSet<string> BuildPermanentUnavailableItemKeySet(out string report)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ownedRecordCount = 0;
            int scannedLiveObjectCount;

            StatsManager statsManager = StatsManager.instance;
            if (statsManager != null && statsManager.itemsPurchased != null)
            {
                foreach (KeyValuePair<string, int> entry in statsManager.itemsPurchased)
                {
                    // Entries with a count of 0 or below, or a blank key, are ignored and not
                    // counted as owned records.
                    if (entry.Value <= 0 || string.IsNullOrWhiteSpace(entry.Key))
                    {
                        continue;
                    }

                    AddPermanentItemIdentityKey(keys, entry.Key);
                    ownedRecordCount++;

                    if (statsManager.itemDictionary != null &&
                        statsManager.itemDictionary.TryGetValue(entry.Key, out Item ownedItem) &&
                        ownedItem != null)
                    {
                        AddPermanentItemIdentityKeys(keys, ownedItem, entry.Key, ownedItem.itemName);
                    }
                }
            }

            // The cache returns a copy, so UnionWith here never changes the cached set.
            HashSet<string> cachedLiveKeys = GetCachedPermanentLiveItemIdentityKeys(out scannedLiveObjectCount, out string cacheReport);
            keys.UnionWith(cachedLiveKeys);

            report =
                "Owned item records: " + ownedRecordCount +
                "; live item objects: " + scannedLiveObjectCount +
                "; identity keys: " + keys.Count +
                "; live item cache: " + cacheReport + ".";
            return keys;
        }

        /// <summary>
        /// Returns identity keys for every ItemAttributes object in the scene, inactive ones
        /// included, through a static cache. The cache is rebuilt when the level key from
        /// RtiPlayableLevelGate differs from the cached key, or once half a second of real time has
        /// passed; a rebuild at 10.0 s serves calls until 10.5 s. A scan that throws keeps the keys
        /// gathered before the exception and records its message.
        /// </summary>
        private static HashSet<string> GetCachedPermanentLiveItemIdentityKeys(out int liveItemObjectCount, out string report)
        {
            RtiPlayableLevelGate.TryGetSnapshot(out string levelKey, out _);
            float now = Time.realtimeSinceStartup;
            // This comparison is ordinal and case-sensitive, unlike the case-insensitive level
            // comparison used for the Mimic surplus cache.
            bool sameLevel = string.Equals(cachedPermanentLiveItemLevelKey, levelKey ?? "", StringComparison.Ordinal);

            if (!sameLevel || now >= nextPermanentLiveItemRefreshRealtime)
            {
                // The cache is cleared before scanning, so keys from a previous level never
                // survive a rebuild.
                CachedPermanentLiveItemIdentityKeys.Clear();
                cachedPermanentLiveItemObjectCount = 0;

                try
                {
                    // The scan includes inactive objects, so disabled items in the scene still
                    // count as present.
                    ItemAttributes[] liveItems = UnityEngine.Object.FindObjectsByType<ItemAttributes>(
                        FindObjectsInactive.Include,
                        FindObjectsSortMode.InstanceID);

                    foreach (ItemAttributes liveItem in liveItems)
                    {
                        if (liveItem == null)
                        {
                            continue;
                        }

                        Item item = liveItem.item;
                        if (item == null)
                        {
                            continue;
                        }

                        // Each live item contributes keys from its Item, its GameObject name and
                        // its item name, the same inputs used for newly spawned items.
                        AddPermanentItemIdentityKeys(
                            CachedPermanentLiveItemIdentityKeys,
                            item,
                            liveItem.gameObject.name,
                            item.itemName);
                        cachedPermanentLiveItemObjectCount++;
                    }

                    cachedPermanentLiveItemReport =
                        "refreshed for level " + (string.IsNullOrWhiteSpace(levelKey) ? "unknown" : levelKey) +
                        "; objects " + cachedPermanentLiveItemObjectCount +
                        "; keys " + CachedPermanentLiveItemIdentityKeys.Count;
                }
                catch (Exception ex)
                {
                    cachedPermanentLiveItemReport = "refresh failed: " + ex.Message;
                }

                // The level key and timer are updated even after a failed scan, so a failing scan
                // retries at most every half second instead of on every call.
                cachedPermanentLiveItemLevelKey = levelKey ?? "";
                nextPermanentLiveItemRefreshRealtime = now + 0.5f;
            }

            liveItemObjectCount = cachedPermanentLiveItemObjectCount;
            report = cachedPermanentLiveItemReport;
            // A new case-insensitive copy is returned, so callers can add keys to their set
            // without touching the cache.
            return new HashSet<string>(CachedPermanentLiveItemIdentityKeys, StringComparer.OrdinalIgnoreCase);
        }
    }
}
