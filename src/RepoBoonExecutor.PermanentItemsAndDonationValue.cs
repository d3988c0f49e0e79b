/*
 * Chooses which item a permanent boon spawns and how much a donation boon is worth, and records
 * spawned permanent items so later picks skip them. Permanent picks resolve configured names into
 * candidates and drop any whose identity keys (requested name, resolved name, object name, item
 * name) are in the caller's unavailable set. They then roll either a common/rare split or a
 * weighted pick, and fall back to one overflow item when nothing is left. Donation value comes
 * from a static range, or from a multiplier range applied to a base that is read from a snapshot
 * cache first and otherwise found by reflecting over loaded MonoBehaviours, and successful values
 * are rounded to a multiple of 1000. The surplus valuable size is then chosen by where that value
 * falls inside the configured value range, and each step returns a readable report with its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoBoonExecutor
    {
        /// <summary>
        /// Records a just-spawned permanent item in the shared live-item cache so later picks treat
        /// it as unavailable. It adds the item's identity keys plus the spawned GameObject's own
        /// name, then bumps the object count and rewrites the cache report. A null item or object
        /// leaves the cache, count and report untouched.
        /// </summary>
        private static void RegisterPermanentLiveItemIdentityKeys(
            Item item,
            GameObject spawnedObject,
            string requestedItemName,
            string resolvedItemName)
        {
            if (item == null || spawnedObject == null)
            {
                return;
            }

            AddPermanentItemIdentityKeys(
                CachedPermanentLiveItemIdentityKeys,
                item,
                requestedItemName,
                resolvedItemName);

            // The spawned instance's name can differ from every name on the item asset, so it is
            // added as one more key; this overload ignores blank keys, and the set ignores
            // repeats.
            AddPermanentItemIdentityKey(
                CachedPermanentLiveItemIdentityKeys,
                spawnedObject.name);

            // The count grows once per registered spawn even when every key was already in the
            // set, so it counts spawns rather than distinct items.
            cachedPermanentLiveItemObjectCount += 1;
            cachedPermanentLiveItemReport =
                "updated after permanent boon spawn; " +
                $"objects {cachedPermanentLiveItemObjectCount}; " +
                $"keys {CachedPermanentLiveItemIdentityKeys.Count}";
        }

        /// <summary>
        /// Picks one permanent item whose keys are not in unavailableKeys. With a common/rare
        /// selection it builds both lists and rolls for rare; otherwise it makes a weighted pick
        /// from the asset names, and when nothing qualifies the overflow fallback name is tried. It
        /// only reads unavailableKeys and never adds the pick, so the caller has to record the
        /// chosen item before picking again or the same item can come back. Every false return
        /// carries a report explaining why.
        /// </summary>
        private static bool TryPickPermanentConfiguredItem(
            BoonDefinition boonDefinition,
            HashSet<string> unavailableKeys,
            out Item item,
            out string requestedItemName,
            out string resolvedItemName,
            out bool usedFallback,
            out string report)
        {
            // Outputs are cleared first so every false return leaves a null item, empty names and
            // usedFallback false.
            item = null;
            requestedItemName = "";
            resolvedItemName = "";
            usedFallback = false;
            report = "";

            if (boonDefinition == null)
            {
                report = "Boon definition was null.";
                return false;
            }

            if (unavailableKeys == null)
            {
                report = "Permanent unavailable-item key set was null.";
                return false;
            }

            StringBuilder reportBuilder = new StringBuilder();
            PermanentItemCandidate selectedCandidate = null;
            // -1 marks that no rare roll happened; the final report checks it to leave out the
            // rare roll lines on the weighted path.
            int rareRoll = -1;

            if (boonDefinition.HasCommonRareAssetSelection)
            {
                // Common and rare lists get an empty weight array, so every candidate has weight 1
                // and the later pick is uniform. Duplicates are removed within each list only, so
                // one item can sit in both lists.
                List<PermanentItemCandidate> commonCandidates =
                    BuildAvailablePermanentItemCandidates(
                        boonDefinition.GetCommonAssetNameList(),
                        Array.Empty<int>(),
                        unavailableKeys,
                        "Common Weapon List",
                        reportBuilder,
                        UsesExactConfiguredItemNames(boonDefinition));

                List<PermanentItemCandidate> rareCandidates =
                    BuildAvailablePermanentItemCandidates(
                        boonDefinition.GetRareAssetNameList(),
                        Array.Empty<int>(),
                        unavailableKeys,
                        "Rare Weapon List",
                        reportBuilder,
                        UsesExactConfiguredItemNames(boonDefinition));

                // The int overload of Range excludes its upper bound, so the roll is 0 to 99. With
                // RareChancePercent 25, rolls 0 to 24 choose rare, 25 of the 100 outcomes; a
                // chance of 100 or more always chooses rare when rare has candidates.
                rareRoll = UnityEngine.Random.Range(0, 100);

                bool chooseRare =
                    rareCandidates.Count > 0 &&
                    boonDefinition.RareChancePercent > 0 &&
                    rareRoll < boonDefinition.RareChancePercent;

                // When the roll loses, common is used, and when common is empty rare is used
                // anyway, so selectedCandidate stays null only when both lists are empty.
                if (chooseRare)
                {
                    selectedCandidate = PickRandomPermanentItemCandidate(rareCandidates);
                }
                else if (commonCandidates.Count > 0)
                {
                    selectedCandidate = PickRandomPermanentItemCandidate(commonCandidates);
                }
                else if (rareCandidates.Count > 0)
                {
                    selectedCandidate = PickRandomPermanentItemCandidate(rareCandidates);
                }
            }
            else
            {
                // Weights are matched to names by position, so a blank or unresolved name still
                // uses up its weight slot and later weights stay with their own names.
                List<PermanentItemCandidate> configuredCandidates =
                    BuildAvailablePermanentItemCandidates(
                        boonDefinition.GetAssetNameList(),
                        boonDefinition.GetAssetWeightList(),
                        unavailableKeys,
                        "Asset Names",
                        reportBuilder,
                        UsesExactConfiguredItemNames(boonDefinition));

                selectedCandidate = PickWeightedPermanentItemCandidate(configuredCandidates);
            }

            // Reached when every configured name was blank, unresolved, unavailable or a duplicate
            // of an earlier one.
            if (selectedCandidate == null)
            {
                string fallback = boonDefinition.PermanentModeOverflowFallback;

                if (string.IsNullOrWhiteSpace(fallback))
                {
                    report =
                        "Every configured permanent item was unavailable or unresolved, " +
                        "and Permanent Mode Overflow Fallback was blank." +
                        FormatPermanentCandidateReport(reportBuilder);
                    return false;
                }

                // The fallback is resolved with the same exact-name setting as the configured
                // lists.
                if (!TryResolveConfiguredItem(
                        fallback,
                        out Item fallbackItem,
                        out string fallbackResolvedName,
                        out string fallbackReport,
                        UsesExactConfiguredItemNames(boonDefinition)))
                {
                    report =
                        "Every configured permanent item was unavailable or unresolved, " +
                        "and the overflow fallback could not be resolved.\n" +
                        $"  Fallback: {fallback}\n" +
                        $"  Resolve report: {fallbackReport}" +
                        FormatPermanentCandidateReport(reportBuilder);
                    return false;
                }

                // The fallback faces the same unavailable check, so once its keys are in the set
                // this path also fails and the method returns false.
                if (IsPermanentItemUnavailable(
                        unavailableKeys,
                        fallbackItem,
                        fallback,
                        fallbackResolvedName))
                {
                    report =
                        "Every configured permanent item was unavailable or unresolved, " +
                        "and the overflow fallback already exists or was already selected.\n" +
                        $"  Fallback: {fallback}\n" +
                        $"  Resolved fallback: {fallbackResolvedName}" +
                        FormatPermanentCandidateReport(reportBuilder);
                    return false;
                }

                // Wrapped as a weight-1 candidate with its own source label so the success report
                // below treats it like any configured pick.
                selectedCandidate = new PermanentItemCandidate(
                    fallback,
                    fallbackItem,
                    fallbackResolvedName,
                    1,
                    "Permanent Mode Overflow Fallback");

                usedFallback = true;
            }

            item = selectedCandidate.Item;
            requestedItemName = selectedCandidate.RequestedName;
            resolvedItemName = selectedCandidate.ResolvedName;

            // Candidate details gathered while building the lists are appended on success too, so
            // excluded and unresolved names stay visible.
            report =
                $"Selected unique permanent item.\n" +
                $"  Source: {selectedCandidate.SourceList}\n" +
                $"  Requested item: {selectedCandidate.RequestedName}\n" +
                $"  Resolved item: {selectedCandidate.ResolvedName}\n" +
                $"  Used overflow fallback: {usedFallback}" +
                (rareRoll < 0
                    ? ""
                    : $"\n  Rare roll: {rareRoll}/100\n  Rare chance: {boonDefinition.RareChancePercent}%") +
                FormatPermanentCandidateReport(reportBuilder);

            return true;
        }

        /// <summary>
        /// Resolves configured names into candidates, skipping blank names silently and adding a
        /// report line for each unresolved, unavailable or duplicate name. Duplicates are judged by
        /// the primary identity key, so two spellings that resolve to the same item yield only the
        /// first. The result is an empty list, never null, when nothing qualifies.
        /// </summary>
        private static List<PermanentItemCandidate> BuildAvailablePermanentItemCandidates(
            string[] configuredNames,
            int[] configuredWeights,
            HashSet<string> unavailableKeys,
            string sourceList,
            StringBuilder reportBuilder,
            bool exactWeaponNames = false)
        {
            List<PermanentItemCandidate> candidates = new List<PermanentItemCandidate>();
            // Local to this call, so duplicate detection does not reach across separate lists such
            // as common and rare.
            HashSet<string> candidateIdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (configuredNames == null || configuredNames.Length == 0)
            {
                AppendPermanentCandidateReport(reportBuilder, $"{sourceList} was empty.");
                return candidates;
            }

            for (int index = 0; index < configuredNames.Length; index++)
            {
                string requestedName = configuredNames[index];

                if (string.IsNullOrWhiteSpace(requestedName))
                {
                    continue;
                }

                if (!TryResolveConfiguredItem(
                        requestedName,
                        out Item item,
                        out string resolvedName,
                        out string resolveReport,
                        exactWeaponNames))
                {
                    AppendPermanentCandidateReport(
                        reportBuilder,
                        $"{sourceList} item '{requestedName}' was unresolved: {resolveReport}");
                    continue;
                }

                if (IsPermanentItemUnavailable(
                        unavailableKeys,
                        item,
                        requestedName,
                        resolvedName))
                {
                    AppendPermanentCandidateReport(
                        reportBuilder,
                        $"{sourceList} item '{requestedName}' was excluded because it already exists or was already selected.");
                    continue;
                }

                string primaryIdentityKey = GetPrimaryPermanentItemIdentityKey(
                    item,
                    resolvedName,
                    requestedName);

                // A blank primary key is treated like a duplicate, so an item with no usable name
                // at all never becomes a candidate.
                if (string.IsNullOrWhiteSpace(primaryIdentityKey) ||
                    candidateIdentityKeys.Contains(primaryIdentityKey))
                {
                    AppendPermanentCandidateReport(
                        reportBuilder,
                        $"{sourceList} item '{requestedName}' resolved to a duplicate configured item.");
                    continue;
                }

                candidateIdentityKeys.Add(primaryIdentityKey);

                // Negative weights become 0, and a missing or short weight array gives weight 1.
                // Example: names A, B, C with weights [5] give A 5, B 1 and C 1. A weight-0
                // candidate stays in the list but is only reachable when every weight is 0.
                int weight =
                    configuredWeights != null && index < configuredWeights.Length
                        ? Math.Max(0, configuredWeights[index])
                        : 1;

                candidates.Add(new PermanentItemCandidate(
                    requestedName,
                    item,
                    resolvedName,
                    weight,
                    sourceList));
            }

            return candidates;
        }

        /// <summary>
        /// Uniform pick that returns null for a null or empty list; the int overload of Range
        /// excludes Count, so the index is always valid.
        /// </summary>
        private static PermanentItemCandidate PickRandomPermanentItemCandidate(
            List<PermanentItemCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// Rolls an integer below the summed weights and walks the list, adding each weight to a
        /// running total until that total passes the roll. Example with weights 3, 0, 2: total 5,
        /// rolls 0 to 2 give the first entry, rolls 3 and 4 the third, and the weight-0 entry is
        /// never chosen. A total of 0 switches to a uniform pick, and null entries add no weight.
        /// </summary>
        private static PermanentItemCandidate PickWeightedPermanentItemCandidate(
            List<PermanentItemCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            int totalWeight = 0;

            foreach (PermanentItemCandidate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                totalWeight += Math.Max(0, candidate.Weight);
            }

            if (totalWeight <= 0)
            {
                return PickRandomPermanentItemCandidate(candidates);
            }

            int roll = UnityEngine.Random.Range(0, totalWeight);
            int cursor = 0;

            foreach (PermanentItemCandidate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                cursor += Math.Max(0, candidate.Weight);

                if (roll < cursor)
                {
                    return candidate;
                }
            }

            return candidates[0];
        }

        /// <summary>
        /// An item counts as unavailable when any one of its identity keys is already in the set,
        /// so a request under one name still matches an item recorded under another of its names. A
        /// null set excludes nothing.
        /// </summary>
        private static bool IsPermanentItemUnavailable(
            HashSet<string> unavailableKeys,
            Item item,
            string requestedName,
            string resolvedName)
        {
            if (unavailableKeys == null)
            {
                return false;
            }

            List<string> identityKeys = GetPermanentItemIdentityKeys(
                item,
                requestedName,
                resolvedName);

            foreach (string key in identityKeys)
            {
                if (unavailableKeys.Contains(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds every identity key of an item to a set, using the same key list that
        /// IsPermanentItemUnavailable checks, so anything added here will be found there. A null
        /// set is ignored.
        /// </summary>
        private static void AddPermanentItemIdentityKeys(
            HashSet<string> identitySet,
            Item item,
            string requestedName,
            string resolvedName)
        {
            if (identitySet == null)
            {
                return;
            }

            List<string> identityKeys = GetPermanentItemIdentityKeys(
                item,
                requestedName,
                resolvedName);

            foreach (string key in identityKeys)
            {
                identitySet.Add(key);
            }
        }

        /// <summary>
        /// Builds the ordered, de-duplicated list of normalized keys: requested name, resolved
        /// name, then the object name and item name when the item is not null. Blank keys are
        /// dropped, and keys that differ only by case after normalization appear once.
        /// </summary>
        private static List<string> GetPermanentItemIdentityKeys(
            Item item,
            string requestedName,
            string resolvedName)
        {
            List<string> identityKeys = new List<string>();
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddPermanentItemIdentityKey(
                identityKeys,
                seenKeys,
                requestedName);

            AddPermanentItemIdentityKey(
                identityKeys,
                seenKeys,
                resolvedName);

            if (item != null)
            {
                AddPermanentItemIdentityKey(
                    identityKeys,
                    seenKeys,
                    item.name);

                AddPermanentItemIdentityKey(
                    identityKeys,
                    seenKeys,
                    item.itemName);
            }

            return identityKeys;
        }

        /// <summary>
        /// Picks the single key used for duplicate detection inside one list, preferring the item's
        /// object name, then its item name, then the resolved name and finally the requested name.
        /// Preferring the item's own names means two config entries that resolve to the same item
        /// share one key.
        /// </summary>
        private static string GetPrimaryPermanentItemIdentityKey(
            Item item,
            string resolvedName,
            string requestedName)
        {
            if (item != null)
            {
                string objectNameKey = NormalizeAssetLookupKey(item.name);

                if (!string.IsNullOrWhiteSpace(objectNameKey))
                {
                    return objectNameKey;
                }

                string itemNameKey = NormalizeAssetLookupKey(item.itemName);

                if (!string.IsNullOrWhiteSpace(itemNameKey))
                {
                    return itemNameKey;
                }
            }

            string resolvedKey = NormalizeAssetLookupKey(resolvedName);

            if (!string.IsNullOrWhiteSpace(resolvedKey))
            {
                return resolvedKey;
            }

            // The requested-name key is returned even when it is blank; the caller treats a blank
            // key as a duplicate.
            return NormalizeAssetLookupKey(requestedName);
        }

        /// <summary>
        /// Set overload used for the live-item cache: it adds one normalized key unless the key is
        /// blank, and the set's own comparer decides what counts as already present.
        /// </summary>
        private static void AddPermanentItemIdentityKey(
            HashSet<string> identitySet,
            string value)
        {
            if (identitySet == null)
            {
                return;
            }

            string key = NormalizeAssetLookupKey(value);

            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            identitySet.Add(key);
        }

        /// <summary>
        /// List overload used while building a key list; seenKeys keeps repeats out while the list
        /// keeps insertion order. Both collections must be supplied or nothing is added.
        /// </summary>
        private static void AddPermanentItemIdentityKey(
            List<string> identityKeys,
            HashSet<string> seenKeys,
            string value)
        {
            if (identityKeys == null || seenKeys == null)
            {
                return;
            }

            string key = NormalizeAssetLookupKey(value);

            if (string.IsNullOrWhiteSpace(key) || seenKeys.Contains(key))
            {
                return;
            }

            seenKeys.Add(key);
            identityKeys.Add(key);
        }

        /// <summary>
        /// Adds one indented bullet line to a candidate report. Appending stops once the builder
        /// passes 4000 characters; the check runs before appending, so the final length can exceed
        /// 4000 by one line.
        /// </summary>
        private static void AppendPermanentCandidateReport(StringBuilder reportBuilder, string line)
        {
            if (reportBuilder == null || string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            if (reportBuilder.Length > 4000)
            {
                return;
            }

            reportBuilder.Append("\n    - ");
            reportBuilder.Append(line);
        }

        /// <summary>
        /// Returns an empty string for an empty builder so reports gain no bare heading; otherwise
        /// it returns a heading followed by the collected lines.
        /// </summary>
        private static string FormatPermanentCandidateReport(StringBuilder reportBuilder)
        {
            if (reportBuilder == null || reportBuilder.Length == 0)
            {
                return "";
            }

            return "\n  Candidate details:" + reportBuilder;
        }

        /// <summary>
        /// Computes the donation value for a boon. Static reads a value from DonationStaticValue,
        /// and any method other than Static or ScalingExtract takes the ScalingTotal path. Scaling
        /// methods take their base from the snapshot cache, then from a live lookup, and switch to
        /// the static value if both fail, so a scaling boon still succeeds without a base. Failure
        /// comes only from a null definition or unparseable range text.
        /// </summary>
        private static bool TryCalculateDonationTargetValue(
            BoonDefinition boonDefinition,
            out int targetValue,
            out float selectedRawValue,
            out float calculationBaseValue,
            out string calculationBaseLabel,
            out string report)
        {
            targetValue = 0;
            selectedRawValue = 0f;
            calculationBaseValue = 0f;
            calculationBaseLabel = "";
            report = "";

            if (boonDefinition == null)
            {
                report = "Boon definition was null.";
                return false;
            }

            if (boonDefinition.DonationMethod == DonationValueMethod.Static)
            {
                if (!TryPickFloatFromConfigRange(
                        boonDefinition.DonationStaticValue,
                        3000f,
                        out selectedRawValue,
                        out string staticReport))
                {
                    report = $"Could not parse static donation value. {staticReport}";
                    return false;
                }

                // For Static the base and the raw pick are the same value; only targetValue is
                // rounded.
                calculationBaseValue = selectedRawValue;
                calculationBaseLabel = "Static";

                targetValue = RoundDonationValueToNearestThousand(selectedRawValue);

                report =
                    $"Static value selected.\n" +
                    $"    Range report: {staticReport}";
                return true;
            }

            string scalingRangeText;
            float fallbackMultiplier;
            string methodName;

            if (boonDefinition.DonationMethod == DonationValueMethod.ScalingExtract)
            {
                scalingRangeText = boonDefinition.DonationScalingExtractValue;
                // The same fallback multipliers, 0.2 and 0.05, appear in
                // TryGetDonationTargetValueRange; changing one without the other makes the surplus
                // range disagree with the values actually picked.
                fallbackMultiplier = 0.2f;
                methodName = "ScalingExtract";

                // The snapshot cache is tried first; the live lookup's report replaces the cached
                // report only when the cache misses.
                bool hasCachedBase =
                    RtiEventSelectionSnapshotManager.TryGetCachedDonationCalculationBase(
                        DonationValueMethod.ScalingExtract,
                        out calculationBaseValue,
                        out string cachedBaseReport);

                if (!hasCachedBase)
                {
                    hasCachedBase = TryGetCurrentExtractionRequirement(
                        out calculationBaseValue,
                        out cachedBaseReport);
                }

                if (!hasCachedBase)
                {
                    // With no base the static value stands in, and this reason plus the base
                    // lookup report are carried into the final report.
                    return TryCalculateDonationStaticFallback(
                        boonDefinition,
                        "ScalingExtract was selected, but the current extraction requirement could not be resolved.",
                        cachedBaseReport,
                        out targetValue,
                        out selectedRawValue,
                        out calculationBaseValue,
                        out calculationBaseLabel,
                        out report);
                }

                calculationBaseLabel = "Current extraction requirement";
            }
            else
            {
                scalingRangeText = boonDefinition.DonationScalingTotalValue;
                fallbackMultiplier = 0.05f;
                methodName = "ScalingTotal";

                bool hasCachedBase =
                    RtiEventSelectionSnapshotManager.TryGetCachedDonationCalculationBase(
                        DonationValueMethod.ScalingTotal,
                        out calculationBaseValue,
                        out string cachedBaseReport);

                if (!hasCachedBase)
                {
                    hasCachedBase = TryGetTotalMoneyAvailableInLevel(
                        out calculationBaseValue,
                        out cachedBaseReport);
                }

                if (!hasCachedBase)
                {
                    return TryCalculateDonationStaticFallback(
                        boonDefinition,
                        "ScalingTotal was selected, but TotalMoneyAvailableInLevel could not be resolved.",
                        cachedBaseReport,
                        out targetValue,
                        out selectedRawValue,
                        out calculationBaseValue,
                        out calculationBaseLabel,
                        out report);
                }

                calculationBaseLabel = "TotalMoneyAvailableInLevel";
            }

            // Scaling text is read as a multiplier range; picks above 1 are treated as percentages
            // by NormalizeDonationMultiplier.
            if (!TryPickFloatFromConfigRange(
                    scalingRangeText,
                    fallbackMultiplier,
                    out selectedRawValue,
                    out string scalingRangeReport))
            {
                report = $"Could not parse {methodName} donation value. {scalingRangeReport}";
                return false;
            }

            // Example: a pick of 15 becomes 0.15, and with a base of 42000 the scaled value is
            // 6300, which rounds to 6000.
            float multiplier = NormalizeDonationMultiplier(selectedRawValue);
            float scaledValue = calculationBaseValue * multiplier;
            targetValue = RoundDonationValueToNearestThousand(scaledValue);

            report =
                $"{methodName} value selected.\n" +
                $"    Scaling range report: {scalingRangeReport}\n" +
                $"    Selected raw value: {selectedRawValue:0.###}\n" +
                $"    Scaling multiplier: {multiplier:0.###}\n" +
                $"    Calculation base label: {calculationBaseLabel}\n" +
                $"    Calculation base value: {calculationBaseValue:0.##}\n" +
                $"    Scaled unrounded value: {scaledValue:0.##}";
            return true;
        }

        /// <summary>
        /// Stands in for a scaling method when no base is found. The label becomes "Static
        /// fallback" and the picked static value is copied into calculationBaseValue. It fails only
        /// when DonationStaticValue cannot be parsed, and the report keeps the base lookup report
        /// next to the static one.
        /// </summary>
        private static bool TryCalculateDonationStaticFallback(
            BoonDefinition boonDefinition,
            string reason,
            string baseValueReport,
            out int targetValue,
            out float selectedRawValue,
            out float calculationBaseValue,
            out string calculationBaseLabel,
            out string report)
        {
            targetValue = 0;
            selectedRawValue = 0f;
            calculationBaseValue = 0f;
            calculationBaseLabel = "Static fallback";
            report = "";

            if (!TryPickFloatFromConfigRange(
                    boonDefinition.DonationStaticValue,
                    3000f,
                    out selectedRawValue,
                    out string fallbackReport))
            {
                report =
                    $"{reason} Static fallback could not be parsed.\n" +
                    $"    Base value report: {baseValueReport}\n" +
                    $"    Static fallback report: {fallbackReport}";
                return false;
            }

            calculationBaseValue = selectedRawValue;
            targetValue = RoundDonationValueToNearestThousand(selectedRawValue);

            report =
                $"{reason} Used static fallback.\n" +
                $"    Base value report: {baseValueReport}\n" +
                $"    Static fallback report: {fallbackReport}";
            return true;
        }

        /// <summary>
        /// Treats any value above 1 as a percentage and divides it by 100; values of 1 or less stay
        /// as fractions, and negatives clamp to 0. Examples: 25 gives 0.25, 0.25 stays 0.25, 1
        /// stays 1, and 1.5 gives 0.015.
        /// </summary>
        private static float NormalizeDonationMultiplier(float value)
        {
            float multiplier = value;

            if (multiplier > 1f)
            {
                multiplier /= 100f;
            }

            return Mathf.Max(0f, multiplier);
        }

        /// <summary>
        /// Clamps to at least 1, divides by 1000, rounds and scales back up. Mathf.RoundToInt sends
        /// exact halves to the even integer, so 2500 gives 2000 and 3500 gives 4000. A value that
        /// rounds to 0, such as 400 or 500, is lifted to 1000.
        /// </summary>
        private static int RoundDonationValueToNearestThousand(float rawValue)
        {
            int rounded = Mathf.RoundToInt(Math.Max(1f, rawValue) / 1000f) * 1000;

            if (rounded <= 0)
            {
                rounded = 1000;
            }

            return rounded;
        }

        /// <summary>
        /// Chooses the surplus valuable by where targetValue sits within the configured minimum to
        /// maximum value range, split into small, medium and large shares. Example: range 2000 to
        /// 10000 with target 6000 gives position 0.5, and with 40;40;20 the boundaries are 0.4 and
        /// 0.8, so Medium. Boundaries are inclusive, so a position of exactly 0.4 is Small. A range
        /// failure returns Medium, and a bad split uses 40;40;20.
        /// </summary>
        private static string SelectDonationSurplusName(
            BoonDefinition boonDefinition,
            int targetValue,
            float calculationBaseValue,
            string calculationBaseLabel,
            out string surplusTier,
            out string report)
        {
            surplusTier = "Small Surplus";
            report = "";

            // The range is rebuilt from config and calculationBaseValue, so the caller must pass
            // the base used to compute targetValue or the position is measured against a different
            // range.
            if (!TryGetDonationTargetValueRange(
                    boonDefinition,
                    calculationBaseValue,
                    out int minimumTargetValue,
                    out int maximumTargetValue,
                    out string rangeReport))
            {
                surplusTier = "Medium Surplus";
                report =
                    "Could not resolve Donation value range. " +
                    "Falling back to Medium Surplus.\n" +
                    $"    Range report: {rangeReport}";
                return DonationMediumSurplusValuableName;
            }

            if (!TryParseDonationSurplusBagSplit(
                    boonDefinition.DonationSurplusBagSplit,
                    out float smallShare,
                    out float mediumShare,
                    out float largeShare,
                    out string splitReport))
            {
                // The same 40/40/20 shares that the parser uses for blank input.
                smallShare = 0.40f;
                mediumShare = 0.40f;
                largeShare = 0.20f;
                splitReport = "Could not parse configured split. Used default 40;40;20.";
            }

            float progressThroughValueRange;

            // A collapsed range, such as a single static value, puts the target in the middle at
            // 0.5.
            if (maximumTargetValue <= minimumTargetValue)
            {
                progressThroughValueRange = 0.5f;
            }
            else
            {
                progressThroughValueRange =
                    (float)(targetValue - minimumTargetValue) /
                    (float)(maximumTargetValue - minimumTargetValue);

                // Clamped so a target below or above the range counts as its nearest end.
                progressThroughValueRange =
                    Mathf.Clamp01(progressThroughValueRange);
            }

            // The shares sum to 1, so the large tier covers every position above mediumBoundary
            // and needs no boundary of its own.
            float smallBoundary = smallShare;
            float mediumBoundary = smallShare + mediumShare;

            report =
                $"Donation surplus selected by value-range position.\n" +
                $"    Target value: {targetValue}\n" +
                $"    Calculation base label: {calculationBaseLabel}\n" +
                $"    Calculation base value: {calculationBaseValue:0.##}\n" +
                $"    Range minimum: {minimumTargetValue}\n" +
                $"    Range maximum: {maximumTargetValue}\n" +
                $"    Range position: {(progressThroughValueRange * 100f):0.##}%\n" +
                $"    Small boundary: {(smallBoundary * 100f):0.##}%\n" +
                $"    Medium boundary: {(mediumBoundary * 100f):0.##}%\n" +
                $"    Large share: {(largeShare * 100f):0.##}%\n" +
                $"    Split report: {splitReport}\n" +
                $"    Range report: {rangeReport}";

            if (progressThroughValueRange <= smallBoundary)
            {
                surplusTier = "Small Surplus";
                return DonationSmallSurplusValuableName;
            }

            if (progressThroughValueRange <= mediumBoundary)
            {
                surplusTier = "Medium Surplus";
                return DonationMediumSurplusValuableName;
            }

            surplusTier = "Large Surplus";
            return DonationLargeSurplusValuableName;
        }

        /// <summary>
        /// Computes the lowest and highest donation values the config can produce, with the same
        /// rounding TryCalculateDonationTargetValue applies. Static rounds both ends of
        /// DonationStaticValue; scaling methods normalize both multiplier ends and apply them to
        /// calculationBaseValue.
        /// </summary>
        private static bool TryGetDonationTargetValueRange(
            BoonDefinition boonDefinition,
            float calculationBaseValue,
            out int minimumTargetValue,
            out int maximumTargetValue,
            out string report)
        {
            minimumTargetValue = 0;
            maximumTargetValue = 0;
            report = "";

            if (boonDefinition == null)
            {
                report = "Boon definition was null.";
                return false;
            }

            if (boonDefinition.DonationMethod == DonationValueMethod.Static)
            {
                if (!TryParseFloatConfigRange(
                        boonDefinition.DonationStaticValue,
                        3000f,
                        out float minimumRaw,
                        out float maximumRaw,
                        out string staticRangeReport))
                {
                    report =
                        "Could not parse static Donation value range.\n" +
                        $"    Static range report: {staticRangeReport}";
                    return false;
                }

                minimumTargetValue =
                    RoundDonationValueToNearestThousand(minimumRaw);
                maximumTargetValue =
                    RoundDonationValueToNearestThousand(maximumRaw);

                if (maximumTargetValue < minimumTargetValue)
                {
                    int temporaryValue = minimumTargetValue;
                    minimumTargetValue = maximumTargetValue;
                    maximumTargetValue = temporaryValue;
                }

                report =
                    "Resolved static Donation value range.\n" +
                    $"    Static range report: {staticRangeReport}";
                return true;
            }

            string scalingRangeText;
            float fallbackMultiplier;
            string methodName;

            if (boonDefinition.DonationMethod == DonationValueMethod.ScalingExtract)
            {
                scalingRangeText = boonDefinition.DonationScalingExtractValue;
                fallbackMultiplier = 0.2f;
                methodName = "ScalingExtract";
            }
            else
            {
                scalingRangeText = boonDefinition.DonationScalingTotalValue;
                fallbackMultiplier = 0.05f;
                methodName = "ScalingTotal";
            }

            // A zero or negative base would round every value to 1000, so it fails here and
            // SelectDonationSurplusName falls back to Medium.
            if (calculationBaseValue <= 0f)
            {
                report =
                    $"Calculation base value was not positive: " +
                    $"{calculationBaseValue:0.##}";
                return false;
            }

            if (!TryParseFloatConfigRange(
                    scalingRangeText,
                    fallbackMultiplier,
                    out float minimumMultiplierRaw,
                    out float maximumMultiplierRaw,
                    out string scalingRangeReport))
            {
                report =
                    $"Could not parse {methodName} Donation value range.\n" +
                    $"    Scaling range report: {scalingRangeReport}";
                return false;
            }

            minimumMultiplierRaw =
                NormalizeDonationMultiplier(minimumMultiplierRaw);
            maximumMultiplierRaw =
                NormalizeDonationMultiplier(maximumMultiplierRaw);

            float minimumScaledValue =
                calculationBaseValue * minimumMultiplierRaw;
            float maximumScaledValue =
                calculationBaseValue * maximumMultiplierRaw;

            minimumTargetValue =
                RoundDonationValueToNearestThousand(minimumScaledValue);
            maximumTargetValue =
                RoundDonationValueToNearestThousand(maximumScaledValue);

            // Normalization can reverse the order: "0.5-20" parses as 0.5 and 20, which become 0.5
            // and 0.2, so the ends are swapped here.
            if (maximumTargetValue < minimumTargetValue)
            {
                int temporaryValue = minimumTargetValue;
                minimumTargetValue = maximumTargetValue;
                maximumTargetValue = temporaryValue;
            }

            report =
                $"Resolved {methodName} Donation value range.\n" +
                $"    Scaling range report: {scalingRangeReport}\n" +
                $"    Calculation base value: {calculationBaseValue:0.##}\n" +
                $"    Minimum multiplier: {minimumMultiplierRaw:0.###}\n" +
                $"    Maximum multiplier: {maximumMultiplierRaw:0.###}";

            return true;
        }

        /// <summary>
        /// Parses "small;medium;large" weights, accepting ';', ',' or '|' between them, and turns
        /// them into shares that sum to 1. Pieces after the third are ignored and negative weights
        /// count as 0. Example: "1;1;2" gives 0.25, 0.25 and 0.5. Blank input parses as 40;40;20,
        /// and a total of 0.001 or less fails.
        /// </summary>
        private static bool TryParseDonationSurplusBagSplit(
            string rawValue,
            out float smallShare,
            out float mediumShare,
            out float largeShare,
            out string report)
        {
            smallShare = 0.40f;
            mediumShare = 0.40f;
            largeShare = 0.20f;
            report = "";

            string value = string.IsNullOrWhiteSpace(rawValue)
                ? "40;40;20"
                : rawValue.Trim();

            // RemoveEmptyEntries lets "40;;40;20" still yield three pieces.
            string[] pieces = value.Split(
                new[] { ';', ',', '|' },
                StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length < 3)
            {
                report =
                    "Expected three values in format small;medium;large. " +
                    $"Raw value: {rawValue}";
                return false;
            }

            if (!RtiMimicEventOptions.TryParseFloat(pieces[0].Trim(), out float smallWeight) ||
                !RtiMimicEventOptions.TryParseFloat(pieces[1].Trim(), out float mediumWeight) ||
                !RtiMimicEventOptions.TryParseFloat(pieces[2].Trim(), out float largeWeight))
            {
                report =
                    $"Could not parse one or more split values. Raw value: {rawValue}";
                return false;
            }

            smallWeight = Math.Max(0f, smallWeight);
            mediumWeight = Math.Max(0f, mediumWeight);
            largeWeight = Math.Max(0f, largeWeight);

            float totalWeight = smallWeight + mediumWeight + largeWeight;

            if (totalWeight <= 0.001f)
            {
                report =
                    $"Split values totalled zero. Raw value: {rawValue}";
                return false;
            }

            smallShare = smallWeight / totalWeight;
            mediumShare = mediumWeight / totalWeight;
            largeShare = largeWeight / totalWeight;

            report =
                $"Parsed Donation surplus bag split.\n" +
                $"    Raw value: {rawValue}\n" +
                $"    Small share: {(smallShare * 100f):0.##}%\n" +
                $"    Medium share: {(mediumShare * 100f):0.##}%\n" +
                $"    Large share: {(largeShare * 100f):0.##}%";

            return true;
        }

        /// <summary>
        /// Parses "min-max" or a single number into a range, swapping reversed ends. Examples: "10
        /// to 20" gives 10 and 20, "20-10" gives 10 and 20, "15" gives 15 for both ends. Blank
        /// input parses as the fallback value, and pieces after the second are ignored.
        /// </summary>
        private static bool TryParseFloatConfigRange(
            string rawValue,
            float fallbackValue,
            out float minimumValue,
            out float maximumValue,
            out string report)
        {
            minimumValue = fallbackValue;
            maximumValue = fallbackValue;
            report = "";

            string value = string.IsNullOrWhiteSpace(rawValue)
                ? fallbackValue.ToString("0.###")
                : rawValue.Trim();

            // Spaced separators are rewritten before spaces are removed; removing spaces first
            // would turn " to " into "to" and leave it unsplit.
            value = value
                .Replace(" to ", "-", StringComparison.OrdinalIgnoreCase)
                .Replace(" – ", "-")
                .Replace(" — ", "-")
                .Replace(" ", "");

            string[] pieces = value.Split(
                new[] { '-' },
                StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length == 0)
            {
                report = $"No numeric range parts were found. Raw value: {rawValue}";
                return false;
            }

            if (!RtiMimicEventOptions.TryParseFloat(pieces[0], out minimumValue))
            {
                report = $"Could not parse minimum value. Raw value: {rawValue}";
                return false;
            }

            // A single number sets both ends of the range.
            maximumValue = minimumValue;

            if (pieces.Length >= 2)
            {
                if (!RtiMimicEventOptions.TryParseFloat(pieces[1], out maximumValue))
                {
                    report = $"Could not parse maximum value. Raw value: {rawValue}";
                    return false;
                }
            }

            if (maximumValue < minimumValue)
            {
                float temporaryValue = minimumValue;
                minimumValue = maximumValue;
                maximumValue = temporaryValue;
            }

            report =
                $"Parsed configured value range.\n" +
                $"    Raw value: {rawValue}\n" +
                $"    Minimum: {minimumValue:0.###}\n" +
                $"    Maximum: {maximumValue:0.###}";
            return true;
        }

        /// <summary>
        /// Finds the current extraction requirement by scanning every loaded MonoBehaviour,
        /// inactive ones included, in instance-ID order. Types whose full name passes a keyword
        /// filter are searched by reflection, and the first object yielding a positive value wins.
        /// Per-object failure notes go into the final report, and any exception from the scan ends
        /// the search as a failure.
        /// </summary>
        private static bool TryGetCurrentExtractionRequirement(
            out float requirement,
            out string report)
        {
            requirement = 0f;
            report = "";

            StringBuilder diagnostics = new StringBuilder();

            try
            {
                MonoBehaviour[] allBehaviours =
                    UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                        FindObjectsInactive.Include,
                        FindObjectsSortMode.InstanceID);

                foreach (MonoBehaviour behaviour in allBehaviours)
                {
                    // Unity makes destroyed objects compare equal to null, so those are skipped as
                    // well.
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type type = behaviour.GetType();
                    string typeName = type.FullName ?? type.Name ?? "";

                    if (!DonationTypeCouldHoldExtractionRequirement(typeName))
                    {
                        continue;
                    }

                    if (TryFindDonationExtractionRequirementOnObject(
                            behaviour,
                            out requirement,
                            out string objectReport))
                    {
                        report =
                            $"Resolved current extraction requirement.\n" +
                            $"    Object: {behaviour.gameObject.name}\n" +
                            $"    Type: {typeName}\n" +
                            $"    Object report: {objectReport}";
                        return true;
                    }

                    // The length check runs before appending, so diagnostics can pass 2000
                    // characters by one object report.
                    if (diagnostics.Length < 2000 &&
                        !string.IsNullOrWhiteSpace(objectReport))
                    {
                        diagnostics.AppendLine(objectReport);
                    }
                }
            }
            catch (Exception exception)
            {
                report =
                    $"Extraction requirement search failed: {exception.Message}";
                return false;
            }

            report =
                $"Could not resolve current extraction requirement from loaded MonoBehaviours.\n" +
                $"    Diagnostics: {diagnostics.ToString().TrimEnd()}";
            return false;
        }

        /// <summary>
        /// Type-name filter applied before reflection. It lowercases the full name, namespace
        /// included, and accepts any listed substring, so broad words such as "run" or "level" let
        /// many types through.
        /// </summary>
        private static bool DonationTypeCouldHoldExtractionRequirement(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            string lowered = typeName.ToLowerInvariant();

            return lowered.Contains("extraction") ||
                   lowered.Contains("extract") ||
                   lowered.Contains("haul") ||
                   lowered.Contains("quota") ||
                   lowered.Contains("round") ||
                   lowered.Contains("run") ||
                   lowered.Contains("level") ||
                   lowered.Contains("director") ||
                   lowered.Contains("objective");
        }

        /// <summary>
        /// Looks for a positive numeric requirement on one object in three passes: the preferred
        /// names read directly, then every instance field whose name passes the keyword check, then
        /// every readable property without parameters that passes it. A member that reads as zero
        /// or negative is passed over and the search goes on, and members that throw when read are
        /// skipped.
        /// </summary>
        private static bool TryFindDonationExtractionRequirementOnObject(
            object target,
            out float requirement,
            out string report)
        {
            requirement = 0f;
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            Type type = target.GetType();

            string[] preferredNames = new[]
            {
                "extractionRequirement",
                "currentExtractionRequirement",
                "extractionRequired",
                "currentExtractionRequired",
                "extractionGoal",
                "currentExtractionGoal",
                "haulRequirement",
                "currentHaulRequirement",
                "haulGoal",
                "currentHaulGoal",
                "quota",
                "currentQuota",
                "levelQuota",
                "requiredMoney",
                "moneyRequired",
                "requiredExtractionValue",
                "targetExtractionValue"
            };

            // Preferred names are looked up by exact, case-sensitive name, so they are tried even
            // when DonationMemberLooksLikeExtractionRequirement would reject them, as it does
            // "quota".
            foreach (string memberName in preferredNames)
            {
                if (TryReadDonationFloatMember(
                        target,
                        type,
                        memberName,
                        out requirement) &&
                    requirement > 0f)
                {
                    report =
                        $"Resolved preferred member: {memberName} = " +
                        $"{requirement:0.##}";
                    return true;
                }
            }

            // Without DeclaredOnly or FlattenHierarchy these flags return inherited public and
            // protected fields, but private fields declared on base classes are not returned.
            FieldInfo[] fields = type.GetFields(
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            foreach (FieldInfo field in fields)
            {
                if (!DonationMemberLooksLikeExtractionRequirement(field.Name))
                {
                    continue;
                }

                object rawValue = null;

                try
                {
                    rawValue = field.GetValue(target);
                }
                catch
                {
                    continue;
                }

                if (TryDonationValueToFloat(rawValue, out requirement) &&
                    requirement > 0f)
                {
                    report =
                        $"Resolved matching field: {field.Name} = " +
                        $"{requirement:0.##}";
                    return true;
                }
            }

            PropertyInfo[] properties = type.GetProperties(
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            foreach (PropertyInfo property in properties)
            {
                // Indexers need arguments and write-only properties cannot be read, so both are
                // skipped.
                if (!property.CanRead ||
                    property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                if (!DonationMemberLooksLikeExtractionRequirement(property.Name))
                {
                    continue;
                }

                object rawValue = null;

                try
                {
                    rawValue = property.GetValue(target);
                }
                catch
                {
                    continue;
                }

                if (TryDonationValueToFloat(rawValue, out requirement) &&
                    requirement > 0f)
                {
                    report =
                        $"Resolved matching property: " +
                        $"{property.Name} = {requirement:0.##}";
                    return true;
                }
            }

            report =
                $"No extraction requirement member found on " +
                $"{type.FullName ?? type.Name}";
            return false;
        }

        /// <summary>
        /// Accepts a member name only when it contains both a requirement word (require, goal,
        /// quota, target, needed) and a money or extraction word (extract, haul, money, valuable,
        /// dollar, value). Examples: "haulGoal" and "targetValue" pass, while "goal" or
        /// "moneyAmount" alone do not. Matching is a lowercase substring search, so any longer name
        /// holding both words also passes.
        /// </summary>
        private static bool DonationMemberLooksLikeExtractionRequirement(
            string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            string lowered = memberName.ToLowerInvariant();

            bool requirementLike =
                lowered.Contains("require") ||
                lowered.Contains("required") ||
                lowered.Contains("goal") ||
                lowered.Contains("quota") ||
                lowered.Contains("target") ||
                lowered.Contains("needed");

            bool extractionLike =
                lowered.Contains("extract") ||
                lowered.Contains("extraction") ||
                lowered.Contains("haul") ||
                lowered.Contains("money") ||
                lowered.Contains("valuable") ||
                lowered.Contains("dollar") ||
                lowered.Contains("value");

            return requirementLike && extractionLike;
        }

        /// <summary>
        /// Reads one named instance member, field first, then property. If the field exists, its
        /// conversion result is returned whether it succeeds or not; only a field read that throws
        /// falls through to the property lookup.
        /// </summary>
        private static bool TryReadDonationFloatMember(
            object target,
            Type type,
            string memberName,
            out float value)
        {
            value = 0f;

            if (target == null ||
                type == null ||
                string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            if (field != null)
            {
                try
                {
                    return TryDonationValueToFloat(
                        field.GetValue(target),
                        out value);
                }
                catch
                {
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            if (property != null &&
                property.CanRead &&
                property.GetIndexParameters().Length == 0)
            {
                try
                {
                    return TryDonationValueToFloat(
                        property.GetValue(target),
                        out value);
                }
                catch
                {
                }
            }

            return false;
        }
    }
}
