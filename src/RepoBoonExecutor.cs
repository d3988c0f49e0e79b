/*
 * Executes boon trigger results by checking the result, looking up its boon definition, resolving
 * target players and then handing off to an executor chosen first by command and then by execution
 * and asset kind. Exact item-name lookups are cached, and that cache is discarded when the
 * invalidation flag is set, when the REPOLib item registry reference or count changes, or when the
 * active scene changes. The Easy Mode starting weapon path removes weapons the party already owns
 * from the Soldier boon's common and rare lists, rolls a rarity, spawns one weapon near a random
 * target and registers it for level cleanup. Donation surplus valuables are found through a chain
 * of four lookups that ends with a scene-object fallback used only in single-player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    public static partial class RepoBoonExecutor
    {
        /// <summary>
        /// Registry collection seen at the last refresh, compared by reference so that a replaced
        /// collection clears the caches.
        /// </summary>
        private static object configuredBoonItemRegistry;

        private const float BoonForwardSpawnMinDistance = 0.65f;
        private const float BoonForwardSpawnMaxDistance = 1.25f;
        private const float BoonForwardLateralStep = 0.35f;
        private const float BoonGroundRayStartHeight = 2.5f;
        private const float BoonGroundRayDistance = 6.0f;
        private const float BoonGroundClearanceHeightOffset = 0.25f;
        private const float BoonAdditionalObjectSpawnVerticalOffset = 0.25f;
        private const float BoonSpawnHeightOffset = 0.5f;
        private const float BoonSpawnedItemExtraLift = 0.35f;
        private const float BoonSpawnClearanceRadius = 0.35f;
        private const float BoonSpawnClearanceHeight = 0.8f;
        private const float MinimumGroundNormalY = 0.5f;
        private const int DonationSpawnCountPerTarget = 1;

        private const string DonationSmallSurplusValuableName = "Surplus Valuable - Small";
        private const string DonationMediumSurplusValuableName = "Surplus Valuable - Medium";
        private const string DonationLargeSurplusValuableName = "Surplus Valuable - Big";

        private static bool mimicSelectionAssetCacheInitialized;
        private static bool mimicSelectionSmallSurplusAvailable;
        private static bool mimicSelectionMediumSurplusAvailable;
        private static bool mimicSelectionLargeSurplusAvailable;
        private static MonoBehaviour cachedDonationMoneyBehaviour;
        private static MonoBehaviour cachedVanEnergyBehaviour;
        private static float nextPermanentLiveItemRefreshRealtime;
        private static int cachedPermanentLiveItemObjectCount;

        /// <summary>
        /// Sets the dirty flag atomically, so any thread can call this; the next refresh then
        /// clears both caches even if the registry and scene are unchanged.
        /// </summary>
        internal static void InvalidateConfiguredBoonItemCache()
        {
            Interlocked.Exchange(ref configuredBoonItemCacheDirty, 1);
        }

        /// <summary>
        /// Must run before any cache read. The caches stay valid while the dirty flag is clear and
        /// the registry reference, its count and the active scene handle all match the values
        /// stored at the last clear; any difference empties both caches.
        /// </summary>
        private static void RefreshConfiguredBoonItemCache()
        {
            var allItems = REPOLib.Modules.Items.AllItems;
            // The count is captured as well as the reference because the same list can grow in
            // place, for example when another mod registers items later, and a grown list must
            // drop cached misses.
            int registryCount = REPOLib.Modules.Items.AllItems == null ? 0 : REPOLib.Modules.Items.AllItems.Count;
            // A new scene handle after a scene load forces one rebuild per scene.
            int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // Exchange reads and resets the flag in one step, so the flag is consumed even when
            // another condition already forces the clear.
            bool dirty = Interlocked.Exchange(ref configuredBoonItemCacheDirty, 0) != 0;
            if (!dirty && object.ReferenceEquals(allItems, configuredBoonItemRegistry) && registryCount == configuredBoonItemRegistryCount && scene == configuredBoonItemScene)
            {
                return;
            }

            // Clearing also removes cached misses (null entries), so names that failed earlier are
            // scanned again after a registry change.
            ConfiguredBoonItemCache.Clear();
            ConfiguredBoonViableLists.Clear();
            configuredBoonItemRegistry = allItems;
            configuredBoonItemRegistryCount = registryCount;
            configuredBoonItemScene = scene;
        }

        /// <summary>
        /// Finds the first registry item whose itemName equals the requested name exactly (ordinal,
        /// case-sensitive). Hits and misses are both cached, so a missing name is scanned and
        /// warned about once per cache generation, not on every call.
        /// </summary>
        private static bool TryResolveExactConfiguredBoonItem(string requestedName, out Item item, out string resolvedName, out string report)
        {
            RefreshConfiguredBoonItemCache();
            item = null;
            resolvedName = "";
            // These defaults are returned unchanged on every failure path.
            report = "No exact Item.itemName match was found.";

            // Blank names and an absent registry return false before touching the cache, so
            // neither is ever stored.
            if (string.IsNullOrWhiteSpace(requestedName) || REPOLib.Modules.Items.AllItems == null)
            {
                return false;
            }

            Item exactMatch;
            if (!ConfiguredBoonItemCache.TryGetValue(requestedName, out exactMatch))
            {
                foreach (Item candidate in REPOLib.Modules.Items.AllItems)
                {
                    if (candidate != null && string.Equals(candidate.itemName, requestedName, StringComparison.Ordinal))
                    {
                        exactMatch = candidate;
                        break;
                    }
                }

                // A null stored here records a miss; for example, a second request for an
                // uninstalled item name finds null in the cache and returns false without scanning
                // or logging again.
                ConfiguredBoonItemCache[requestedName] = exactMatch;
                if (exactMatch == null)
                {
                    Plugin.Log.LogWarning("RTI configured boon item excluded: no exact Item.itemName match for '" + requestedName + "'. Check the configured name and whether its mod is installed.");
                }
            }

            if (exactMatch == null)
            {
                return false;
            }

            item = exactMatch;
            resolvedName = exactMatch.itemName;
            report = "Resolved exact configured Item.itemName.";
            return true;
        }

        /// <summary>
        /// Filters a configured name list to the names that resolve exactly, keeping the configured
        /// spelling and order. The result is cached under the names joined with ';', and later
        /// calls get the same array instance back, so callers must not modify it.
        /// </summary>
        private static string[] GetViableConfiguredBoonItemNames(string[] configuredNames)
        {
            RefreshConfiguredBoonItemCache();
            string cacheKey = string.Join(";", configuredNames);
            string[] cached;
            // An empty array is a valid cached result, so lists in which nothing resolved are not
            // rescanned until the next refresh.
            if (ConfiguredBoonViableLists.TryGetValue(cacheKey, out cached) && cached != null)
            {
                return cached;
            }

            List<string> viable = new List<string>();
            foreach (string configuredName in configuredNames)
            {
                Item item;
                string resolvedName;
                string report;
                if (TryResolveExactConfiguredBoonItem(configuredName, out item, out resolvedName, out report))
                {
                    viable.Add(configuredName);
                }
            }

            cached = viable.ToArray();
            ConfiguredBoonViableLists[cacheKey] = cached;
            return cached;
        }

        /// <summary>
        /// These comparisons are ordinal and case-sensitive, unlike the case-insensitive command
        /// checks used elsewhere here.
        /// </summary>
        private static bool UsesExactConfiguredItemNames(BoonDefinition boonDefinition)
        {
            return string.Equals(boonDefinition.Command, "boonsoldier", StringComparison.Ordinal)
                || string.Equals(boonDefinition.Command, "boonwizard", StringComparison.Ordinal)
                || string.Equals(boonDefinition.Command, "boonsapper", StringComparison.Ordinal);
        }

        /// <summary>
        /// Convenience overload for callers that do not need the recipient list; the recipients are
        /// still resolved and then discarded.
        /// </summary>
        public static bool TryExecuteBoon(TriggerResult result, out string message)
        {
            List<RtiTargetPlayerInfo> ignoredRecipients;
            return TryExecuteBoon(result, out message, out ignoredRecipients);
        }

        /// <summary>
        /// Main entry point. It validates the result type, looks up the enabled boon, resolves
        /// targets and dispatches. The order of the checks matters: medkit and donation are matched
        /// by command before any kind-based branch, so they take their own path whatever kinds
        /// their definitions declare.
        /// </summary>
        public static bool TryExecuteBoon(TriggerResult result, out string message, out List<RtiTargetPlayerInfo> resolvedRecipients)
        {
            message = "";
            // Both outputs are set before any check, so callers always get a non-null recipient
            // list, even on failure.
            resolvedRecipients = new List<RtiTargetPlayerInfo>();

            if (result == null)
            {
                message = "TriggerResult was null.";
                return false;
            }

            // The result type match ignores case, so "Boon" and "BOON" are accepted.
            if (!string.Equals(result.ResultType, "boon", StringComparison.OrdinalIgnoreCase))
            {
                message = "Result type was not boon.";
                return false;
            }

            BoonDefinition boon = BoonRegistry.GetBoonByCommand(result.SelectedCommand);
            if (boon == null)
            {
                message = "Could not resolve enabled boon definition for command: " + result.SelectedCommand;
                return false;
            }

            string targetReason;
            List<RtiTargetPlayerInfo> targets = ResolveBoonTargets(result, boon, out targetReason);
            // Recipients are a separate copy, so the caller's list is unaffected by anything an
            // executor does to the list passed to it.
            resolvedRecipients = new List<RtiTargetPlayerInfo>(targets);

            // Van energy boons do not act on a player, so they are the one kind allowed to
            // continue with zero targets.
            if (targets.Count == 0 && boon.ExecutionKind != BoonExecutionKind.VanEnergy)
            {
                message = "No valid boon targets were found.\n" +
                          "  Boon: " + boon.Name + "\n" +
                          "  Reason: " + targetReason;
                return false;
            }

            if (string.Equals(boon.Command, "boonmedkit", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteMedkitBoon(boon, result, targets, targetReason, out message);
            }

            if (string.Equals(boon.Command, "boondonation", StringComparison.OrdinalIgnoreCase))
            {
                return TryExecuteDonationBoon(boon, result, targets, targetReason, out message);
            }

            // Execution kind and asset kind must both match; a definition with a mismatched pair
            // skips this branch and is tested against the later ones.
            if (boon.ExecutionKind == BoonExecutionKind.VanEnergy && boon.AssetKind == BoonAssetKind.VanEnergy)
            {
                return TryExecuteVanEnergyBoon(boon, result, targetReason, out message);
            }

            if (boon.ExecutionKind == BoonExecutionKind.SpawnItem && boon.AssetKind == BoonAssetKind.Item)
            {
                return TryExecuteConfiguredItemBoon(boon, result, targets, targetReason, out message);
            }

            if (boon.ExecutionKind == BoonExecutionKind.Valuable && boon.AssetKind == BoonAssetKind.Valuable)
            {
                return TryExecuteConfiguredValuableBoon(boon, result, targets, targetReason, out message);
            }

            // Player-effect boons are recognised by command name alone, after every kind-based
            // branch has been ruled out.
            if (IsPlayerEffectBoon(boon.Command))
            {
                return TryExecutePlayerEffectBoon(boon, result, targets, targetReason, out message);
            }

            message = "Resolved boon framework execution:\n" +
                      "  Boon: " + boon.Name + "\n" +
                      "  Command: " + boon.Command + "\n" +
                      "  Kind: " + boon.ExecutionKind + "\n" +
                      "  User: " + result.User + "\n" +
                      "  Target reason: " + targetReason + "\n" +
                      "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                      "  Config:" + boon.BuildConfigSummaryForLog() + "\n" +
                      "  Note: This boon does not apply its actual effect yet.";

            return true;
        }

        /// <summary>
        /// Spawns one unowned Soldier weapon for Easy Mode. shouldRetry is true only for transient
        /// states (runtime, stats, registry or target not ready, a null candidate or a null spawn).
        /// Non-host callers, a missing definition and an empty eligible pool return false with
        /// shouldRetry left false, so those outcomes are final.
        /// </summary>
        internal static bool TrySpawnEasyModeStartingWeapon(out bool shouldRetry, out string report)
        {
            shouldRetry = false;
            report = "";

            string unavailableReason;
            if (!CanExecuteBoons(out unavailableReason))
            {
                shouldRetry = true;
                report = "The boon item spawn runtime was not ready yet. " + unavailableReason;
                return false;
            }

            // Spawning is limited to the host or a single-player game.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                report = "Only the host/singleplayer instance can spawn the Easy Mode starting weapon.";
                return false;
            }

            // The Soldier boon's configured common and rare lists double as the Easy Mode weapon
            // pools.
            BoonDefinition boonDefinition = BoonRegistry.GetConfiguredBoonByCommand("boonsoldier");
            if (boonDefinition == null)
            {
                report = "The Soldier boon definition could not be resolved.";
                return false;
            }

            StatsManager statsManager = StatsManager.instance;
            // Ownership filtering depends on itemsPurchased, so the call waits for it rather than
            // risk handing out a weapon the party already owns.
            if (statsManager == null || statsManager.itemsPurchased == null)
            {
                shouldRetry = true;
                report = "StatsManager persistent ownership data was not ready yet.";
                return false;
            }

            int ownedItemRecordCount;
            HashSet<string> ownedItemKeys = BuildEasyModeOwnedItemKeySet(statsManager, out ownedItemRecordCount);
            StringBuilder reportBuilder = new StringBuilder();
            int commonResolved;
            int commonOwnedExcluded;
            int commonUnresolved;
            // Both pools write into one report builder, so the final report holds the per-item
            // notes from both lists in order.
            List<PermanentItemCandidate> commonCandidates = BuildEasyModeWeaponCandidates(
                boonDefinition.GetCommonAssetNameList(),
                ownedItemKeys,
                "Common Weapon List",
                reportBuilder,
                out commonResolved,
                out commonOwnedExcluded,
                out commonUnresolved);

            int rareResolved;
            int rareOwnedExcluded;
            int rareUnresolved;
            List<PermanentItemCandidate> rareCandidates = BuildEasyModeWeaponCandidates(
                boonDefinition.GetRareAssetNameList(),
                ownedItemKeys,
                "Rare Weapon List",
                reportBuilder,
                out rareResolved,
                out rareOwnedExcluded,
                out rareUnresolved);

            int resolvedWeapons = commonResolved + rareResolved;
            int ownedWeapons = commonOwnedExcluded + rareOwnedExcluded;
            int unresolvedWeapons = commonUnresolved + rareUnresolved;

            if (commonCandidates.Count == 0 && rareCandidates.Count == 0)
            {
                // A retry is requested only when nothing resolved and the item registry itself is
                // missing; with the registry present, an empty pool means every weapon is owned or
                // unknown, and that result stands.
                if (resolvedWeapons == 0 && unresolvedWeapons > 0 && REPOLib.Modules.Items.AllItems == null)
                {
                    shouldRetry = true;
                    report = "The configured Soldier weapon lists could not be resolved because the item registry was not ready yet." + FormatPermanentCandidateReport(reportBuilder);
                    return false;
                }

                report = "No unowned eligible Soldier weapon remained, so Easy Mode intentionally spawned nothing.\n" +
                         "  Persistent owned-item records: " + ownedItemRecordCount + "\n" +
                         "  Resolved configured Soldier weapons: " + resolvedWeapons + "\n" +
                         "  Owned Soldier weapons excluded: " + ownedWeapons + "\n" +
                         "  Unresolved configured Soldier weapons: " + unresolvedWeapons +
                         FormatPermanentCandidateReport(reportBuilder);
                return false;
            }

            int rareChancePercent = boonDefinition.RareChancePercent;
            // Random.Range with int bounds excludes the maximum, so roll is 0 to 99. With a rare
            // chance of 25, a roll of 24 gives rare and 25 gives common; 0 never gives rare and
            // 100 always does.
            int roll = Random.Range(0, 100);
            bool rareRolled = rareChancePercent > 0 && roll < rareChancePercent;
            PermanentItemCandidate selectedCandidate = null;
            string selectionReason;

            // If the rolled pool is empty, selection falls back to the other pool; the final
            // branch is reached only when the common pool is empty, and the earlier check
            // guarantees the rare pool is not.
            if (rareRolled && rareCandidates.Count > 0)
            {
                selectedCandidate = PickRandomPermanentItemCandidate(rareCandidates);
                selectionReason = "Rare roll succeeded and an unowned rare weapon was available.";
            }
            else if (!rareRolled && commonCandidates.Count > 0)
            {
                selectedCandidate = PickRandomPermanentItemCandidate(commonCandidates);
                selectionReason = "Rare roll failed and an unowned common weapon was available.";
            }
            else if (commonCandidates.Count > 0)
            {
                selectedCandidate = PickRandomPermanentItemCandidate(commonCandidates);
                selectionReason = "The rolled rarity pool had no eligible weapon, so Easy Mode fell back to the Common Weapon List.";
            }
            else
            {
                selectedCandidate = PickRandomPermanentItemCandidate(rareCandidates);
                selectionReason = "The rolled rarity pool had no eligible weapon, so Easy Mode fell back to the Rare Weapon List.";
            }

            if (selectedCandidate == null || selectedCandidate.Item == null)
            {
                shouldRetry = true;
                report = "Easy Mode selected no usable Soldier weapon candidate.";
                return false;
            }

            string resolveReport;
            // One random living player is chosen as the recipient; the local actor number is
            // passed only for diagnostics in the resolver report.
            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Boon,
                MultiplayerHandlingOption.RandomPlayer,
                RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics(),
                false,
                out resolveReport);
            // The avatar is needed because the spawn position is measured from the target's body.
            if (targets.Count == 0 || targets[0] == null || targets[0].Avatar == null)
            {
                shouldRetry = true;
                report = "No living target player was ready for the Easy Mode starting weapon.\n" +
                         "  Target resolver: " + resolveReport;
                return false;
            }

            RtiTargetPlayerInfo target = targets[0];
            // A raw point in front of the target is computed first, then adjusted by the placement
            // resolver for a medium-item footprint; its report is kept for the final message.
            Vector3 rawSpawnPosition = GetBoonItemSpawnPositionInFrontOfTarget(target);
            Vector3 spawnPosition = RtiSpawnPlacementResolver.ResolveNearTarget(
                target,
                rawSpawnPosition,
                RtiSafeSpawnPlacementSize.MediumItem,
                "Easy Mode starting weapon",
                out string spawnPlacementReport);

            // The item is spawned through REPOLib, lifted relative to the chosen position and then
            // stabilized.
            GameObject spawnedObject = REPOLib.Modules.Items.SpawnItem(selectedCandidate.Item, spawnPosition, GetBoonObjectSpawnRotation(target));
            ApplyBoonSpawnedItemLift(spawnedObject, spawnPosition);
            RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawnedObject);

            if (spawnedObject == null)
            {
                shouldRetry = true;
                report = "Items.SpawnItem returned null for the selected Easy Mode weapon.\n" +
                         "  Requested weapon: " + selectedCandidate.RequestedName + "\n" +
                         "  Resolved weapon: " + selectedCandidate.ResolvedName;
                return false;
            }

            // The "N" format gives 32 hex digits with no hyphens, so each spawn gets a distinct
            // cleanup ID with a fixed prefix.
            string cleanupId = "easy-mode-" + Guid.NewGuid().ToString("N");
            // The weapon is registered with level-scoped cleanup under the Easy Mode label, so it
            // is tied to the current level.
            RtiLevelBoundItemCleanupManager.Register(spawnedObject, "Easy Mode", selectedCandidate.ResolvedName, "", cleanupId);
            report = "Weapon: " + selectedCandidate.ResolvedName + "\n" +
                     "  Requested weapon: " + selectedCandidate.RequestedName + "\n" +
                     "  Source: " + selectedCandidate.SourceList + "\n" +
                     "  Selection: " + selectionReason + "\n" +
                     "  Rare roll: " + roll + "/100\n" +
                     "  Rare chance: " + rareChancePercent + "%\n" +
                     "  Eligible common weapons: " + commonCandidates.Count + "\n" +
                     "  Eligible rare weapons: " + rareCandidates.Count + "\n" +
                     "  Owned Soldier weapons excluded: " + ownedWeapons + "\n" +
                     "  Persistent owned-item records: " + ownedItemRecordCount + "\n" +
                     "  Target: " + target.PlayerName + "\n" +
                     "  Target resolver: " + resolveReport + "\n" +
                     "  Spawn position: " + spawnPosition + "\n" +
                     "  Cleanup mode: Level\n" +
                     "  Cleanup ID: " + cleanupId + "\n" +
                     "  Spawn placement: " + spawnPlacementReport;
            return true;
        }

        /// <summary>
        /// Builds a case-insensitive set of identity keys for every purchased item with a positive
        /// count. Each purchase key is added as-is, and when itemDictionary resolves the key, the
        /// item's own identity keys are added too, so a weapon is caught under either its stats key
        /// or its display name.
        /// </summary>
        private static HashSet<string> BuildEasyModeOwnedItemKeySet(StatsManager statsManager, out int ownedItemRecordCount)
        {
            HashSet<string> ownedItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ownedItemRecordCount = 0;
            if (statsManager == null || statsManager.itemsPurchased == null)
            {
                return ownedItemKeys;
            }

            foreach (KeyValuePair<string, int> purchased in statsManager.itemsPurchased)
            {
                // Records with a count of zero or less, or a blank key, are not counted as owned;
                // for example, a key whose count is 0 adds nothing and leaves ownedItemRecordCount
                // unchanged.
                if (purchased.Value <= 0 || string.IsNullOrWhiteSpace(purchased.Key))
                {
                    continue;
                }

                ownedItemRecordCount++;
                AddPermanentItemIdentityKey(ownedItemKeys, purchased.Key);
                Item resolvedItem;
                if (statsManager.itemDictionary != null && statsManager.itemDictionary.TryGetValue(purchased.Key, out resolvedItem) && resolvedItem != null)
                {
                    AddPermanentItemIdentityKeys(ownedItemKeys, resolvedItem, purchased.Key, resolvedItem.itemName);
                }
            }

            return ownedItemKeys;
        }

        /// <summary>
        /// Turns one configured weapon list into spawn candidates. Blank names are skipped without
        /// being counted. resolvedCount includes owned and duplicate entries, so for ["A","A","B"]
        /// with B owned the counts are 3 resolved and 1 owned, and only one candidate (A) is
        /// returned.
        /// </summary>
        private static List<PermanentItemCandidate> BuildEasyModeWeaponCandidates(
            string[] configuredNames,
            HashSet<string> ownedItemKeys,
            string sourceList,
            StringBuilder reportBuilder,
            out int resolvedCount,
            out int ownedExcludedCount,
            out int unresolvedCount)
        {
            List<PermanentItemCandidate> candidates = new List<PermanentItemCandidate>();
            // Duplicate detection is local to one list, so a weapon named in both the common and
            // rare lists can be a candidate in each.
            HashSet<string> seenItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            resolvedCount = 0;
            ownedExcludedCount = 0;
            unresolvedCount = 0;

            // A null or empty list returns no candidates with all counts at zero and one report
            // line.
            if (configuredNames == null || configuredNames.Length == 0)
            {
                AppendPermanentCandidateReport(reportBuilder, sourceList + " was empty.");
                return candidates;
            }

            foreach (string configuredName in configuredNames)
            {
                if (string.IsNullOrWhiteSpace(configuredName))
                {
                    continue;
                }

                Item item;
                string resolvedName;
                string resolveReport;
                // The trailing true is passed on to the shared configured-item resolver; each
                // failure is counted and its resolver report is appended.
                if (!TryResolveConfiguredItem(configuredName, out item, out resolvedName, out resolveReport, true))
                {
                    unresolvedCount++;
                    AppendPermanentCandidateReport(reportBuilder, sourceList + " item '" + configuredName + "' was unresolved: " + resolveReport);
                    continue;
                }

                resolvedCount++;
                // Ownership is checked against the item and both its configured and resolved
                // names, so a match on any one of them excludes the weapon.
                if (IsPermanentItemUnavailable(ownedItemKeys, item, configuredName, resolvedName))
                {
                    ownedExcludedCount++;
                    AppendPermanentCandidateReport(reportBuilder, sourceList + " item '" + configuredName + "' was excluded because the party already owns it.");
                    continue;
                }

                string primaryKey = GetPrimaryPermanentItemIdentityKey(item, resolvedName, configuredName);
                // A blank primary key is handled like a duplicate, because such an item cannot be
                // checked for duplicates.
                if (string.IsNullOrWhiteSpace(primaryKey) || !seenItemKeys.Add(primaryKey))
                {
                    AppendPermanentCandidateReport(reportBuilder, sourceList + " item '" + configuredName + "' resolved to a duplicate configured weapon.");
                    continue;
                }

                candidates.Add(new PermanentItemCandidate(configuredName, item, resolvedName, 1, sourceList));
            }

            return candidates;
        }

        /// <summary>
        /// Player-effect boons are the union of the upgrade-threshold, fairy and invisibility
        /// groups; the command checks in these helpers ignore case.
        /// </summary>
        private static bool IsPlayerEffectBoon(string command)
        {
            return IsTemporaryUpgradeThresholdBoon(command) || IsFairyBoon(command) || IsInvisibilityBoon(command);
        }

        private static bool IsFairyBoon(string command)
        {
            return string.Equals(command, "boonfairy", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(command, "boonfairymode", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInvisibilityBoon(string command)
        {
            return string.Equals(command, "booninvisibility", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTemporaryUpgradeThresholdBoon(string command)
        {
            return string.Equals(command, "boonprotein", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(command, "booncelerity", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(command, "booncloudstrider", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies a timed player effect in three ways: host-authoritative application (fairy and
        /// threshold boons only), local application when this client is targeted, and a network
        /// broadcast. It returns true once those calls are made, whatever each one reports; the
        /// individual outcomes appear only in the message.
        /// </summary>
        private static bool TryExecutePlayerEffectBoon(BoonDefinition boonDefinition, TriggerResult result, List<RtiTargetPlayerInfo> targets, string targetReason, out string message)
        {
            message = "";

            // CanExecuteBoons fills the message with its own reason when it fails, and that reason
            // is returned unchanged.
            if (!CanExecuteBoons(out message))
            {
                return false;
            }

            if (boonDefinition == null)
            {
                message = "Boon definition was null.";
                return false;
            }

            bool temporaryUpgradeThresholdBoon = IsTemporaryUpgradeThresholdBoon(boonDefinition.Command);
            bool fairyBoon = IsFairyBoon(boonDefinition.Command);
            string upgradeThresholdPayload = temporaryUpgradeThresholdBoon ? boonDefinition.BuildUpgradeThresholdPayload() : "";
            // Threshold boons cannot run without at least one enabled threshold in their payload;
            // other player effects skip this check and carry an empty payload.
            if (temporaryUpgradeThresholdBoon && string.IsNullOrWhiteSpace(upgradeThresholdPayload))
            {
                message = "Player-effect boon had no enabled upgrade thresholds.\n" +
                          "  Boon: " + boonDefinition.Name + "\n" +
                          "  Command: " + boonDefinition.Command + "\n" +
                          "  Config:" + boonDefinition.BuildConfigSummaryForLog();
                return false;
            }

            // Duration has a floor of one second, so a configured 0 runs for 1 second.
            float durationSeconds = Math.Max(1.0f, boonDefinition.DurationSeconds);
            // A negative default strength fixes strength at 1.0 and ignores the configured value;
            // otherwise strength is at least 0.1, so a configured 0.05 becomes 0.1.
            float strength = boonDefinition.DefaultStrength < 0.0f ? 1.0f : Math.Max(0.1f, boonDefinition.Strength);
            bool fairyEligible = false;
            string fairyEligibilityReason = "";

            if (fairyBoon)
            {
                // The fairy effect is first applied authoritatively on the host; the payload is
                // then replaced with presentation-only data, and that replaced payload is what the
                // local apply and the broadcast below receive.
                fairyEligible = RtiFairyManager.ApplyAuthoritativeToTargets(targets, durationSeconds, strength, result.User, result.TriggerId, "host/master execution", out fairyEligibilityReason);
                upgradeThresholdPayload = RtiFairyManager.BuildPresentationOnlyEffectData(upgradeThresholdPayload);
            }

            bool authoritativeEligible = false;
            string authoritativeReason = "";
            if (temporaryUpgradeThresholdBoon)
            {
                // Threshold boons have their temporary upgrade runtime applied by the host to
                // remote targets before the local apply and the broadcast.
                authoritativeEligible = RtiPlayerEffectManager.ApplyAuthoritativeTemporaryUpgradeRuntimeToRemoteTargets(
                    boonDefinition.Command,
                    boonDefinition.Name,
                    durationSeconds,
                    upgradeThresholdPayload,
                    targets,
                    result.User,
                    result.TriggerId,
                    "host/master execution",
                    out authoritativeReason);
            }

            bool appliedLocally;
            string localReason;
            // Applies the effect on this client only when it is among the targets; the reason
            // explains either outcome.
            appliedLocally = RtiPlayerEffectManager.ApplyLocalIfTargeted(boonDefinition.Command, boonDefinition.Name, durationSeconds, strength, targets, result.User, result.TriggerId, out localReason, upgradeThresholdPayload);

            // Broadcasts the same command, duration, strength, targets and payload used locally,
            // so remote clients receive the values computed here.
            bool syncSent = RtiNetworkManager.BroadcastPlayerEffectSync(result, boonDefinition.Command, boonDefinition.Name, durationSeconds, strength, targets, upgradeThresholdPayload);

            message = "Player-effect boon executed:\n" +
                      "  Boon: " + boonDefinition.Name + "\n" +
                      "  Command: " + boonDefinition.Command + "\n" +
                      "  User: " + result.User + "\n" +
                      "  Duration: " + durationSeconds + "\n" +
                      "  Strength: " + strength + "\n" +
                      "  Target reason: " + targetReason + "\n" +
                      "  Targets: " + FormatBoonTargetsForLog(targets) + "\n" +
                      "  Applied locally: " + appliedLocally + "\n" +
                      "  Local apply reason: " + localReason + "\n" +
                      "  Network sync sent: " + syncSent + "\n" +
                      "  Effect data: " + upgradeThresholdPayload +
                      (fairyBoon ? ("\n  Fairy host authoritative applied: " + fairyEligible + "\n  Fairy host authoritative report: " + fairyEligibilityReason) : "") +
                      (temporaryUpgradeThresholdBoon ? ("\n  Host authoritative runtime applied: " + authoritativeEligible + "\n  Host authoritative runtime report: " + authoritativeReason) : "") +
                      "\n  Config:" + boonDefinition.BuildConfigSummaryForLog();

            return true;
        }

        /// <summary>
        /// Every stage overwrites the out parameters, so on success they hold the values from the
        /// stage that succeeded. The first stage's report is kept separately so that later
        /// successes and the final failure can include it.
        /// </summary>
        private static bool TryResolveDonationSurplusValuable(string requestedValuableName, out PrefabRef valuableRef, out string resolvedValuableName, out string resolveReport)
        {
            valuableRef = null;
            resolvedValuableName = "";
            resolveReport = "";

            // First preference: the configured valuable lookup.
            if (TryResolveConfiguredValuable(requestedValuableName, out valuableRef, out resolvedValuableName, out resolveReport))
            {
                return true;
            }

            string configuredResolveReport = resolveReport;

            // Second preference: a prefab already present in REPOLib's network prefab registry.
            string registeredNetworkPrefabReport;
            if (TryResolveDonationSurplusFromRegisteredNetworkPrefab(requestedValuableName, out valuableRef, out resolvedValuableName, out registeredNetworkPrefabReport))
            {
                resolveReport = "Donation surplus resolved from already registered network prefab.\n" +
                                "  Previous configured valuable report: " + configuredResolveReport + "\n" +
                                "  Network prefab report: " + registeredNetworkPrefabReport;
                return true;
            }

            // Third preference: load a Resources prefab and register it as a network prefab.
            string resourcesReport;
            if (TryRegisterDonationSurplusFromResources(requestedValuableName, out valuableRef, out resolvedValuableName, out resourcesReport))
            {
                resolveReport = "Donation surplus resolved by loading and registering a Resources network prefab.\n" +
                                "  Previous configured valuable report: " + configuredResolveReport + "\n" +
                                "  Resources report: " + resourcesReport;
                return true;
            }

            // Final fallback, single-player only: register a matching object from the current scene.
            // It is disabled in multiplayer because a scene object may not network-spawn correctly.
            string sceneFallbackReport;
            if (!IsCurrentSessionMultiplayer() && TryRegisterDonationSurplusFromSceneForSingleplayer(requestedValuableName, out valuableRef, out resolvedValuableName, out sceneFallbackReport))
            {
                resolveReport = "Donation surplus resolved by registering an existing scene object as a single-player network-prefab fallback.\n" +
                                "  Previous configured valuable report: " + configuredResolveReport + "\n" +
                                "  Scene fallback report: " + sceneFallbackReport;
                return true;
            }

            // On total failure the report combines each stage's report with diagnostics on
            // matching scene objects.
            resolveReport = "Donation surplus could not be resolved through existing valuables, registered network prefabs, Resources network-prefab registration, or single-player scene fallback.\n" +
                            "  Configured valuable report: " + configuredResolveReport + "\n" +
                            "  Registered network prefab report: " + registeredNetworkPrefabReport + "\n" +
                            "  Resources report: " + resourcesReport + "\n" +
                            "  Scene object diagnostics: " + BuildDonationSurplusSceneDiagnostics(requestedValuableName);

            // This note is added only in multiplayer, where the scene-object stage was skipped.
            if (IsCurrentSessionMultiplayer())
            {
                resolveReport += "\n  Note: scene-object fallback is intentionally disabled in multiplayer because it may not network-spawn correctly. " +
                                 "If Resources loading also fails, the proper multiplayer-safe solution is to add the surplus valuables as registered modded assets.";
            }

            return false;
        }

        /// <summary>
        /// Tries each candidate ID from the shared resource-ID builder in order. The first ID whose
        /// registered prefab ref is valid and carries a valuable object wins.
        /// </summary>
        private static bool TryResolveDonationSurplusFromRegisteredNetworkPrefab(string requestedValuableName, out PrefabRef valuableRef, out string resolvedValuableName, out string report)
        {
            valuableRef = null;
            resolvedValuableName = "";
            report = "";

            string[] resourceIds = BuildDonationSurplusResourceIds(requestedValuableName);
            foreach (string candidateId in resourceIds)
            {
                if (string.IsNullOrWhiteSpace(candidateId))
                {
                    continue;
                }

                PrefabRef candidateRef;
                // A failed lookup may still leave a value in the out parameter, so it is reset to
                // null before the validity check.
                if (!REPOLib.Modules.NetworkPrefabs.TryGetNetworkPrefabRef(candidateId, out candidateRef))
                {
                    candidateRef = null;
                }

                if (candidateRef == null || !candidateRef.IsValid())
                {
                    continue;
                }

                if (!PrefabRefHasValuableObject(candidateRef))
                {
                    continue;
                }

                valuableRef = candidateRef;
                // The prefab's own name is reported when it has one, otherwise the requested name.
                resolvedValuableName = string.IsNullOrWhiteSpace(candidateRef.PrefabName) ? requestedValuableName : candidateRef.PrefabName;
                report = "Found registered network prefab.\n" +
                         "    Prefab ID: " + candidateId + "\n" +
                         "    Prefab name: " + resolvedValuableName;
                return true;
            }

            report = "No registered network prefab matched requested surplus: " + requestedValuableName;
            return false;
        }

        /// <summary>
        /// Loads each candidate path with Resources.Load and registers the first prefab that
        /// registration accepts. When a loaded prefab fails to register, its report is overwritten
        /// by any later failure, so only the last failure is reported.
        /// </summary>
        private static bool TryRegisterDonationSurplusFromResources(string requestedValuableName, out PrefabRef valuableRef, out string resolvedValuableName, out string report)
        {
            valuableRef = null;
            resolvedValuableName = "";
            report = "";

            string[] resourceIds = BuildDonationSurplusResourceIds(requestedValuableName);
            foreach (string resourceId in resourceIds)
            {
                if (string.IsNullOrWhiteSpace(resourceId))
                {
                    continue;
                }

                GameObject loadedPrefab = Resources.Load<GameObject>(resourceId);
                if (loadedPrefab == null)
                {
                    continue;
                }

                string registerReport;
                if (TryRegisterDonationSurplusPrefabObject(loadedPrefab, "Resources.Load path: " + resourceId, out valuableRef, out resolvedValuableName, out registerReport))
                {
                    report = "Loaded and registered Donation surplus prefab from Resources.\n" +
                             "    Resource ID: " + resourceId + "\n" +
                             "    Register report: " + registerReport;
                    return true;
                }

                report = "Found Resources object but could not register it.\n" +
                         "    Resource ID: " + resourceId + "\n" +
                         "    Register report: " + registerReport;
            }

            // An empty report here means no path loaded anything, so the report lists every tested
            // path.
            if (string.IsNullOrWhiteSpace(report))
            {
                report = "No Resources prefab matched any tested path.\n" +
                         "    Requested valuable: " + requestedValuableName + "\n" +
                         "    Tested paths: " + string.Join("; ", resourceIds);
            }

            return false;
        }

        /// <summary>
        /// Repeats the multiplayer check itself, so the single-player limit holds even when this is
        /// called outside the resolution chain.
        /// </summary>
        private static bool TryRegisterDonationSurplusFromSceneForSingleplayer(string requestedValuableName, out PrefabRef valuableRef, out string resolvedValuableName, out string report)
        {
            valuableRef = null;
            resolvedValuableName = "";
            report = "";

            if (IsCurrentSessionMultiplayer())
            {
                report = "Scene fallback is disabled in multiplayer.";
                return false;
            }

            GameObject sceneObject;
            string findReport;
            if (!TryFindDonationSurplusSceneObject(requestedValuableName, out sceneObject, out findReport))
            {
                report = findReport;
                return false;
            }

            // A successful find can still hand back a null object, which is rejected before
            // registration.
            if (sceneObject == null)
            {
                report = "Scene surplus object lookup returned null.";
                return false;
            }

            string registerReport;
            // The scene object is registered as a network prefab under a source label that marks
            // it as the single-player fallback.
            if (TryRegisterDonationSurplusPrefabObject(sceneObject, "single-player scene object fallback", out valuableRef, out resolvedValuableName, out registerReport))
            {
                report = "Registered scene Donation surplus object as a network prefab for single-player spawning.\n" +
                         "    Scene object: " + FormatDonationSurplusSceneObject(sceneObject) + "\n" +
                         "    Find report: " + findReport + "\n" +
                         "    Register report: " + registerReport;
                return true;
            }

            report = "Found a scene Donation surplus object, but it could not be registered as a network prefab.\n" +
                     "    Scene object: " + FormatDonationSurplusSceneObject(sceneObject) + "\n" +
                     "    Find report: " + findReport + "\n" +
                     "    Register report: " + registerReport;
            return false;
        }
    }
}
