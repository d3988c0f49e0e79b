/*
 * Matches configured item names to game Item entries, chooses and resolves medkit tiers, and works
 * out where and at what rotation a boon object should appear in front of a target player. Name
 * lookups run as a series of increasingly loose passes over Items.AllItems, and the first pass to
 * find a match wins. When lookups fail, logging helpers list similar or health-like item names.
 * Spawn placement tries a grid of points ahead of the player, grounds each with a raycast and
 * checks it for room with a capsule overlap, both limited to the Default layer. Host and level
 * preconditions, boon target resolution and a few shared caches and result holders used across the
 * partial class complete it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    public static partial class RepoBoonExecutor
    {
        /// <summary>
        /// Keys compare ordinally, so names that differ only in case are stored as separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, Item> ConfiguredBoonItemCache = new Dictionary<string, Item>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string[]> ConfiguredBoonViableLists = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// -1 can never equal a real registry count, which is zero or more.
        /// </summary>
        private static int configuredBoonItemRegistryCount = -1;
        /// <summary>
        /// int.MinValue is the starting scene value, well outside the range of normal scene
        /// indices.
        /// </summary>
        private static int configuredBoonItemScene = int.MinValue;
        private static int configuredBoonItemCacheDirty = 1;
        /// <summary>
        /// This is a mask for the single layer named "Default". Both the ground raycast and the
        /// clearance overlap use it, so colliders on any other layer neither support nor block a
        /// spawn point.
        /// </summary>
        private static readonly int DefaultLayerMask = LayerMask.GetMask(new[] { "Default" });
        /// <summary>
        /// OverlapCapsuleNonAlloc writes at most 16 colliders into this shared buffer. Only whether
        /// the hit count is above zero matters, so a crowded spot with more than 16 overlaps still
        /// reads as blocked.
        /// </summary>
        private static readonly Collider[] BoonSpawnClearanceHits = new Collider[16];
        private static string mimicSelectionAssetCacheLevelKey = "";
        private static string mimicSelectionSmallSurplusReport = "";
        private static string mimicSelectionMediumSurplusReport = "";
        private static string mimicSelectionLargeSurplusReport = "";
        private static string cachedDonationMoneyMemberName = "";
        private static string cachedDonationMoneyLevelKey = "";
        private static string cachedVanEnergyLevelKey = "";
        /// <summary>
        /// Identity keys compare without regard to case.
        /// </summary>
        private static readonly HashSet<string> CachedPermanentLiveItemIdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string cachedPermanentLiveItemLevelKey = "";
        /// <summary>
        /// Holds this placeholder text until the cache is first refreshed.
        /// </summary>
        private static string cachedPermanentLiveItemReport = "Permanent live-item cache has not been refreshed.";

        /// <summary>
        /// Runs three passes in priority order: exact match on normalized names, then a strong
        /// token match, then substring containment in either direction. Inside each pass the first
        /// hit in Items.AllItems order wins, so when several items tie, list order decides. For
        /// example, "small medkit!" normalizes to "smallmedkit" and matches an item named "Small
        /// Medkit" in the first pass.
        /// </summary>
        private static bool TryFindItemByLooseName(string requestedItemName, out Item item, out string resolvedItemName)
        {
            item = null;
            resolvedItemName = "";

            if (Items.AllItems == null)
            {
                Plugin.Log.LogWarning("Items.AllItems is null.");
                return false;
            }

            // A request that is blank or made only of punctuation normalizes to an empty key and
            // is rejected here. This matters for the third pass, because every string contains the
            // empty string and would otherwise match the first item in the list.
            string wanted = NormalizeAssetLookupKey(requestedItemName);
            if (string.IsNullOrWhiteSpace(wanted))
                return false;

            foreach (Item currentItem in Items.AllItems)
            {
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                    continue;

                string normalized = NormalizeAssetLookupKey(currentItem.itemName);

                if (string.Equals(normalized, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    item = currentItem;
                    resolvedItemName = currentItem.itemName;
                    return true;
                }
            }

            // This pass uses the raw names rather than normalized keys, because tokenizing needs
            // the spaces and brackets that normalization removes.
            foreach (Item currentItem in Items.AllItems)
            {
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                    continue;

                if (HasStrongTokenMatch(requestedItemName, currentItem.itemName))
                {
                    item = currentItem;
                    resolvedItemName = currentItem.itemName;
                    return true;
                }
            }

            // Last-resort partial/fuzzy fallback for modded spaced names.
            // For example requested "Herbal Bundle" may match
            // "Herbal Bundle (Small)" and possibly another similarly named item.
            foreach (Item currentItem in Items.AllItems)
            {
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                    continue;

                string normalized = NormalizeAssetLookupKey(currentItem.itemName);
                // Containment works both ways. "herbalbundle" is inside "herbalbundlesmall", and a
                // longer request can also contain a shorter item key.
                if (normalized.Contains(wanted) || wanted.Contains(normalized))
                {
                    item = currentItem;
                    resolvedItemName = currentItem.itemName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only candidate tokens of three or more characters count. At least two of them must
        /// appear among the requested tokens, and every one of them must appear. Extra tokens in
        /// the request are allowed. With the request "Large Health Pack", the candidate "Health
        /// Pack (Large)" matches all three tokens and passes. "Health Pack Deluxe" fails because
        /// "deluxe" is missing. "Medkit" fails because it has only one meaningful token.
        /// </summary>
        private static bool HasStrongTokenMatch(string requestedItemName, string candidateItemName)
        {
            string[] requestedTokens = SplitLookupTokens(requestedItemName);
            string[] candidateTokens = SplitLookupTokens(candidateItemName);

            if (requestedTokens.Length == 0 || candidateTokens.Length == 0)
                return false;

            int matchedMeaningfulTokens = 0;

            foreach (string candidateToken in candidateTokens)
            {
                if (candidateToken.Length < 3)
                    continue;

                if (ContainsLookupToken(requestedTokens, candidateToken))
                    matchedMeaningfulTokens++;
            }

            // Require at least two meaningful tokens to match, otherwise
            // overly broad names can still slip through.
            if (matchedMeaningfulTokens < 2)
                return false;

            // Also require every meaningful candidate token to be represented
            // in the requested name.
            foreach (string candidateToken in candidateTokens)
            {
                if (candidateToken.Length < 3)
                    continue;

                if (!ContainsLookupToken(requestedTokens, candidateToken))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Does a linear, case-insensitive scan for a whole token. A partial token does not count.
        /// </summary>
        private static bool ContainsLookupToken(string[] tokens, string token)
        {
            if (tokens == null || string.IsNullOrWhiteSpace(token))
                return false;

            foreach (string existing in tokens)
            {
                if (string.Equals(existing, token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased. For example, "Health-Pack (Large)" becomes
        /// "healthpacklarge". char.IsLetterOrDigit also accepts non-Latin letters and digits.
        /// </summary>
        private static string NormalizeAssetLookupKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            StringBuilder sb = new StringBuilder();

            string text = value.Trim().ToLowerInvariant();

            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one segment per configured name in the form "requested -&gt; similar; names",
        /// with segments joined by " | ".
        /// </summary>
        private static string BuildLikelyConfiguredItemListForLog(BoonDefinition boonDefinition)
        {
            if (boonDefinition == null)
                return "Boon definition was null.";

            string[] configuredNames = boonDefinition.GetAllConfiguredAssetNameList();

            if (configuredNames.Length == 0)
                return "No configured asset names.";

            StringBuilder sb = new StringBuilder();

            foreach (string requestedName in configuredNames)
            {
                string matchList = BuildSimilarItemNameListForLog(requestedName);

                if (sb.Length > 0)
                    sb.Append(" | ");

                sb.Append(requestedName);
                sb.Append(" -> ");
                sb.Append(matchList);
            }

            if (sb.Length == 0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// Uses a looser test than the lookup: substring containment in either direction, or any
        /// request token of three or more characters appearing anywhere in the item's lowercased
        /// name. It lists every match, not just the first.
        /// </summary>
        private static string BuildSimilarItemNameListForLog(string requestedItemName)
        {
            if (Items.AllItems == null)
                return "Items.AllItems was null.";

            string wanted = NormalizeAssetLookupKey(requestedItemName);
            if (string.IsNullOrWhiteSpace(wanted))
                return "requested item name was blank";

            StringBuilder sb = new StringBuilder();

            foreach (Item item in Items.AllItems)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.itemName))
                    continue;

                string itemName = item.itemName;
                string normalized = NormalizeAssetLookupKey(itemName);

                bool similar =
                    normalized.Contains(wanted) ||
                    wanted.Contains(normalized) ||
                    SharesAnyLookupToken(requestedItemName, itemName);

                if (!similar)
                    continue;

                if (sb.Length > 0)
                    sb.Append("; ");

                sb.Append(itemName);
            }

            if (sb.Length == 0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// Only the left side is tokenized. Each of its tokens is searched as a plain substring of
        /// the lowercased right side, so the token "pack" also hits "Backpack".
        /// </summary>
        private static bool SharesAnyLookupToken(string left, string right)
        {
            string[] leftTokens = SplitLookupTokens(left);
            string rightLower = (right ?? "").ToLowerInvariant();

            foreach (string token in leftTokens)
            {
                if (token.Length < 3)
                    continue;

                if (rightLower.Contains(token))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits on the listed separators only. Tabs, dots and commas are not separators, so
        /// "Pack," stays as the single token "pack,". For example, "Health Pack (Large)" gives
        /// "health", "pack" and "large".
        /// </summary>
        private static string[] SplitLookupTokens(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new string[0];

            string[] parts = value.ToLowerInvariant().Split(new[]
            {
                ' ', '-', '_', '\'', '"', '/', '\\', '(', ')', '[', ']', '{', '}'
            }, StringSplitOptions.RemoveEmptyEntries);

            List<string> tokens = new List<string>();

            foreach (string part in parts)
            {
                string cleaned = part.Trim();
                if (!string.IsNullOrWhiteSpace(cleaned))
                    tokens.Add(cleaned);
            }

            return tokens.ToArray();
        }

        /// <summary>
        /// Makes two independent rolls, and medium is only rolled when large fails. Random.Range(0,
        /// 100) returns 0–99, so a chance of 100 always wins and 0 never does. With large at 10 and
        /// medium at 30, the odds are large 10%, medium 0.9 × 30% = 27% and small 63%.
        /// boonDefinition is dereferenced without a null check.
        /// </summary>
        private static string ChooseMedkitItemName(BoonDefinition boonDefinition, out string selectedTier)
        {
            selectedTier = "small";

            int largeChance = boonDefinition.LargeChancePercent;
            int mediumChance = boonDefinition.MediumChancePercent;

            if (largeChance > 0 && Random.Range(0, 100) < largeChance)
            {
                selectedTier = "large";
                return boonDefinition.LargeItemName;
            }

            if (mediumChance > 0 && Random.Range(0, 100) < mediumChance)
            {
                selectedTier = "medium";
                return boonDefinition.MediumItemName;
            }

            selectedTier = "small";
            return boonDefinition.SmallItemName;
        }

        /// <summary>
        /// Tries resolution in order: the configured name through RepoEventAssetResolver, then the
        /// fixed fallback names for the tier in list order, then the heuristic health-like search.
        /// In the first two cases resolvedItemName is the name that was looked up, not
        /// item.itemName.
        /// </summary>
        private static bool TryResolveMedkitItem(string requestedItemName, string selectedTier, out Item item, out string resolvedItemName, out string resolveReport)
        {
            item = null;
            resolvedItemName = "";
            resolveReport = "";

            if (!string.IsNullOrWhiteSpace(requestedItemName) &&
                RepoEventAssetResolver.TryGetItemByName(requestedItemName, out item))
            {
                resolvedItemName = requestedItemName;
                resolveReport = "Resolved exact configured item name.";
                return true;
            }

            string[] fallbackNames = GetMedkitFallbackNames(selectedTier);
            foreach (string fallbackName in fallbackNames)
            {
                if (string.IsNullOrWhiteSpace(fallbackName))
                    continue;

                if (RepoEventAssetResolver.TryGetItemByName(fallbackName, out item))
                {
                    resolvedItemName = fallbackName;
                    resolveReport = "Configured item name did not resolve. Used fallback item name: " + fallbackName;
                    return true;
                }
            }

            if (TryFindHealthLikeItemByTier(selectedTier, out item, out resolvedItemName))
            {
                resolveReport = "Configured item name and fixed fallback names did not resolve. Used health-like item search result: " + resolvedItemName;
                return true;
            }

            // On total failure the report includes every health-like item name, which helps when
            // correcting configured names.
            resolveReport = "No exact, fallback, or health-like item name could be resolved.\n" +
                            "  Health-like available item names: " + BuildHealthLikeItemListForLog();

            return false;
        }

        /// <summary>
        /// The tier is trimmed and lowercased. Anything other than "large" or "medium", including
        /// null, gets the small list. Only the small list ends with the generic "Health Pack" and
        /// "Healthpack" after "Medkit".
        /// </summary>
        private static string[] GetMedkitFallbackNames(string selectedTier)
        {
            string tier = (selectedTier ?? "").Trim().ToLowerInvariant();

            if (tier == "large")
            {
                return new[]
                {
                    "Large Medkit",
                    "Medkit Large",
                    "Large Health Pack",
                    "Health Pack Large",
                    "Large Healthpack",
                    "Healthpack Large",
                    "Medkit"
                };
            }

            if (tier == "medium")
            {
                return new[]
                {
                    "Medium Medkit",
                    "Medkit Medium",
                    "Medium Health Pack",
                    "Health Pack Medium",
                    "Medium Healthpack",
                    "Healthpack Medium",
                    "Medkit"
                };
            }

            return new[]
            {
                "Small Medkit",
                "Medkit Small",
                "Small Health Pack",
                "Health Pack Small",
                "Small Healthpack",
                "Healthpack Small",
                "Medkit",
                "Health Pack",
                "Healthpack"
            };
        }

        /// <summary>
        /// Returns the first health-like item whose lowercased name contains a keyword for the
        /// tier. Matching is by substring, so for the medium tier "med" also hits "medkit", and for
        /// the large tier "100" also hits names containing "1000". A tier other than large, medium
        /// or small, including null, matches nothing and returns false.
        /// </summary>
        private static bool TryFindHealthLikeItemByTier(string selectedTier, out Item item, out string resolvedItemName)
        {
            item = null;
            resolvedItemName = "";

            if (Items.AllItems == null)
            {
                Plugin.Log.LogWarning("Items.AllItems is null.");
                return false;
            }

            string tier = (selectedTier ?? "").Trim().ToLowerInvariant();

            foreach (Item currentItem in Items.AllItems)
            {
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                    continue;

                string itemName = currentItem.itemName;
                string normalized = itemName.ToLowerInvariant();

                if (!IsHealthLikeItemName(normalized))
                    continue;

                if (tier == "large" && ContainsAny(normalized, new[] { "large", "big", "100" }))
                {
                    item = currentItem;
                    resolvedItemName = itemName;
                    return true;
                }

                if (tier == "medium" && ContainsAny(normalized, new[] { "medium", "med", "50" }))
                {
                    item = currentItem;
                    resolvedItemName = itemName;
                    return true;
                }

                if (tier == "small" && ContainsAny(normalized, new[] { "small", "25" }))
                {
                    item = currentItem;
                    resolvedItemName = itemName;
                    return true;
                }
            }

            // If the requested tier was small, allow a generic health-like item
            // as a final rescue.
            if (tier == "small")
            {
                foreach (Item currentItem in Items.AllItems)
                {
                    if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                        continue;

                    string itemName = currentItem.itemName;
                    string normalized = itemName.ToLowerInvariant();

                    if (IsHealthLikeItemName(normalized))
                    {
                        item = currentItem;
                        resolvedItemName = itemName;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Expects a lowercased name, because the comparisons are case-sensitive. "med" also
        /// matches names such as "medium".
        /// </summary>
        private static bool IsHealthLikeItemName(string normalizedItemName)
        {
            if (string.IsNullOrWhiteSpace(normalizedItemName))
                return false;

            return normalizedItemName.Contains("med") ||
                   normalizedItemName.Contains("health") ||
                   normalizedItemName.Contains("heal");
        }

        /// <summary>
        /// Only the terms are lowercased, not the value, so callers must pass a value that is
        /// already lowercased.
        /// </summary>
        private static bool ContainsAny(string value, string[] terms)
        {
            if (string.IsNullOrWhiteSpace(value) || terms == null)
                return false;

            foreach (string term in terms)
            {
                if (string.IsNullOrWhiteSpace(term))
                    continue;

                if (value.Contains(term.ToLowerInvariant()))
                    return true;
            }

            return false;
        }

        private static string BuildHealthLikeItemListForLog()
        {
            if (Items.AllItems == null)
                return "Items.AllItems was null.";

            StringBuilder sb = new StringBuilder();

            foreach (Item currentItem in Items.AllItems)
            {
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.itemName))
                    continue;

                string itemName = currentItem.itemName;
                string normalized = itemName.ToLowerInvariant();

                if (!IsHealthLikeItemName(normalized))
                    continue;

                if (sb.Length > 0)
                    sb.Append("; ");

                sb.Append(itemName);
            }

            if (sb.Length == 0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// Adds BoonSpawnedItemExtraLift on top of the grounded or fallback point, so the item
        /// starts slightly higher than a plain boon object would.
        /// </summary>
        private static Vector3 GetBoonItemSpawnPositionInFrontOfTarget(RtiTargetPlayerInfo target)
        {
            return GetBoonSpawnPositionInFrontOfTarget(target) + Vector3.up * BoonSpawnedItemExtraLift;
        }

        /// <summary>
        /// Places the object at the given point after it spawns. Any exception from the transform
        /// is swallowed, and the object is then left where it spawned.
        /// </summary>
        private static void ApplyBoonSpawnedItemLift(GameObject spawnedObject, Vector3 spawnPosition)
        {
            if (spawnedObject == null)
                return;

            try
            {
                spawnedObject.transform.position = spawnPosition;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The origin comes from the live transform when one exists. Otherwise it is the target's
        /// stored Position, or the world origin when the target is null. The search tries 3
        /// distances (BoonForwardSpawnMaxDistance, 0.95, BoonForwardSpawnMinDistance, in that
        /// order), each with side offsets from the centre outwards, for 15 candidates in total. It
        /// returns the first candidate that lands on walkable Default-layer ground with a clear
        /// capsule above it.
        /// </summary>
        private static Vector3 GetBoonSpawnPositionInFrontOfTarget(RtiTargetPlayerInfo target)
        {
            Transform targetTransform = GetBoonTargetTransform(target);
            Vector3 playerOrigin = target != null ? target.Position : Vector3.zero;

            // GetBoonTargetTransform falls back to the local avatar, so a target without an avatar
            // is placed relative to the local player rather than its own stored Position.
            if (targetTransform != null)
                playerOrigin = targetTransform.position;

            Vector3 forward = GetFlattenedForward(targetTransform);
            // Cross(up, forward) gives the horizontal right vector. When forward is (0,0,1), right
            // is (1,0,0), so a negative offset moves the point to the player's left.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            if (right.sqrMagnitude < 0.01f)
                right = Vector3.right;

            const float fallbackFrontDistance = 0.95f;
            float[] distances =
            {
                BoonForwardSpawnMaxDistance,
                fallbackFrontDistance,
                BoonForwardSpawnMinDistance
            };

            float[] sideOffsets =
            {
                0f,
                -0.35f,
                0.35f,
                -0.7f,
                0.7f
            };

            foreach (float distance in distances)
            {
                foreach (float sideOffset in sideOffsets)
                {
                    Vector3 candidate = playerOrigin + forward * distance + right * sideOffset;
                    Vector3 groundedCandidate;

                    if (!TryProjectBoonSpawnPointToGround(candidate, playerOrigin, out groundedCandidate))
                        continue;

                    if (!IsBoonSpawnPointClear(groundedCandidate))
                        continue;

                    return groundedCandidate;
                }
            }

            // The fallback point gets no ground or clearance check. It sits the minimum distance
            // ahead at origin height plus BoonSpawnHeightOffset.
            Vector3 fallbackPoint = playerOrigin + forward * BoonForwardSpawnMinDistance + Vector3.up * BoonSpawnHeightOffset;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI boon spawn position used fallback position.\n" +
                    "  Origin: " + playerOrigin.ToString() + "\n" +
                    "  Fallback: " + fallbackPoint.ToString());
            }

            return fallbackPoint;
        }

        /// <summary>
        /// Projects the facing direction onto the ground plane. A horizontal length under 0.1
        /// (squared under 0.01), as when looking almost straight up or down, falls back to world
        /// forward. For example, (0, 0.999, 0.04) has a squared length of 0.0016 after flattening
        /// and becomes (0,0,1).
        /// </summary>
        private static Vector3 GetFlattenedForward(Transform targetTransform)
        {
            Vector3 forward = Vector3.forward;

            if (targetTransform != null)
                forward = targetTransform.forward;

            forward.y = 0f;

            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;

            return forward.normalized;
        }

        private static bool TryProjectBoonSpawnPointToGround(Vector3 candidate, Vector3 playerOrigin, out Vector3 groundedPoint)
        {
            groundedPoint = candidate;

            // The ray starts BoonGroundRayStartHeight above the candidate, so floors slightly
            // above the player's feet can still be found.
            Vector3 rayStart = candidate + Vector3.up * BoonGroundRayStartHeight;

            if (!Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, BoonGroundRayDistance, DefaultLayerMask))
                return false;

            // The y component of the normal is the cosine of the slope angle. Surfaces steeper
            // than MinimumGroundNormalY allows, such as walls, are rejected.
            if (hit.normal.y < MinimumGroundNormalY)
                return false;

            groundedPoint = hit.point + Vector3.up * BoonSpawnHeightOffset;
            return true;
        }

        /// <summary>
        /// The capsule runs from 0.35 above the point up to BoonSpawnClearanceHeight. Any overlap
        /// with a Default-layer collider counts as blocked.
        /// </summary>
        private static bool IsBoonSpawnPointClear(Vector3 position)
        {
            Vector3 bottom = position + Vector3.up * 0.35f;
            Vector3 top = position + Vector3.up * BoonSpawnClearanceHeight;

            const float radius = BoonSpawnClearanceRadius;

            int hitCount = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                radius,
                BoonSpawnClearanceHits,
                DefaultLayerMask);

            return hitCount <= 0;
        }

        /// <summary>
        /// Turns the object to face the same way as the target's flattened forward. A random
        /// rotation is used only when there is no target or local avatar transform.
        /// </summary>
        private static Quaternion GetBoonObjectSpawnRotation(RtiTargetPlayerInfo target)
        {
            Transform targetTransform = GetBoonTargetTransform(target);

            if (targetTransform == null)
                return Random.rotation;

            Vector3 forward = GetFlattenedForward(targetTransform);

            if (forward.sqrMagnitude < 0.01f)
                return Random.rotation;

            return Quaternion.LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// Prefers the target's own avatar, then the local PlayerAvatar.instance. It returns null
        /// only when neither exists.
        /// </summary>
        private static Transform GetBoonTargetTransform(RtiTargetPlayerInfo target)
        {
            if (target != null && target.Avatar != null)
                return target.Avatar.transform;

            if (PlayerAvatar.instance != null)
                return PlayerAvatar.instance.transform;

            return null;
        }

        /// <summary>
        /// Checks run in this order, and the message from the first failing check is returned. Only
        /// the master client or a singleplayer instance passes the first check.
        /// </summary>
        private static bool CanExecuteBoons(out string message)
        {
            message = "";

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                message = "Only the host/singleplayer instance can execute boons.";
                return false;
            }

            if (RunManager.instance == null)
            {
                message = "RunManager.instance is null.";
                return false;
            }

            if (RunManager.instance.levelCurrent == null)
            {
                message = "Current level is null. You may not be inside a level.";
                return false;
            }

            if (PlayerAvatar.instance == null)
            {
                message = "PlayerAvatar.instance is null.";
                return false;
            }

            if (LevelGenerator.Instance == null)
            {
                message = "LevelGenerator.Instance is null.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Van Energy returns an empty list on purpose, so an empty result alone does not mean
        /// failure. Callers must also check the execution kind. A null result uses actor 0, and a
        /// null definition uses TargetPlayer with protected handling off.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ResolveBoonTargets(
            TriggerResult result,
            BoonDefinition boonDefinition,
            out string reason)
        {
            reason = "";

            if (boonDefinition != null && boonDefinition.ExecutionKind == BoonExecutionKind.VanEnergy)
            {
                reason = "Van Energy is a shared van-level boon and does not require player targeting.";
                return new List<RtiTargetPlayerInfo>();
            }

            int originActorNumber = result != null ? result.OriginActorNumber : 0;

            MultiplayerHandlingOption multiplayerHandling =
                boonDefinition != null
                    ? boonDefinition.MultiplayerHandling
                    : MultiplayerHandlingOption.TargetPlayer;

            bool protectedAllPlayersHandling =
                boonDefinition != null && boonDefinition.ProtectedAllPlayersHandling;

            List<RtiTargetPlayerInfo> targets =
                RtiTargetPlayerResolver.ResolveTargets(
                    RtiTargetCategory.Boon,
                    multiplayerHandling,
                    originActorNumber,
                    protectedAllPlayersHandling,
                    out reason);

            if (targets.Count > 0)
            {
                // Puts the handling mode and protected flag in front of the resolver's own reason,
                // so logs show which settings led to these targets.
                reason =
                    "Boon Multiplayer Handling resolved as " + multiplayerHandling.ToString() +
                    ". Protected AllPlayers Handling: " + protectedAllPlayersHandling.ToString() +
                    ". " + reason;

                return targets;
            }

            if (PlayerAvatar.instance != null)
            {
                // Builds one synthetic local target with ViewId 0, marked alive. ActorNumber comes
                // from the resolver's diagnostic helper.
                reason = "No boon resolver targets were found. Falling back to PlayerAvatar.instance.";

                return new List<RtiTargetPlayerInfo>
                {
                    new RtiTargetPlayerInfo
                    {
                        Avatar = PlayerAvatar.instance,
                        ActorNumber = RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics(),
                        ViewId = 0,
                        PlayerName = string.IsNullOrWhiteSpace(PlayerAvatar.instance.name)
                            ? "Local Player"
                            : PlayerAvatar.instance.name,
                        Position = PlayerAvatar.instance.transform.position,
                        IsLocal = true,
                        IsHost = SemiFunc.IsMasterClientOrSingleplayer(),
                        IsDead = false
                    }
                };
            }

            reason = "No valid boon targets were found.";
            return new List<RtiTargetPlayerInfo>();
        }

        /// <summary>
        /// Formats each target as "Name (actor N, view V)", joined by commas. Null entries are
        /// skipped, and a list of only nulls yields "none".
        /// </summary>
        private static string FormatBoonTargetsForLog(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
                return "none";

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < targets.Count; i++)
            {
                RtiTargetPlayerInfo target = targets[i];
                if (target == null)
                    continue;

                if (sb.Length > 0)
                    sb.Append(", ");

                sb.Append(target.PlayerName);
                sb.Append(" (actor ");
                sb.Append(target.ActorNumber);
                sb.Append(", view ");
                sb.Append(target.ViewId);
                sb.Append(")");
            }

            if (sb.Length == 0)
                return "none";

            return sb.ToString();
        }

        /// <summary>
        /// Null strings become empty strings and negative weights are clamped to 0. Setters are
        /// private, so the values are fixed once the object is built.
        /// </summary>
        private sealed class PermanentItemCandidate
        {
            public PermanentItemCandidate(string requestedName, Item item, string resolvedName, int weight, string sourceList)
            {
                RequestedName = requestedName ?? "";
                Item = item;
                ResolvedName = resolvedName ?? "";
                Weight = Math.Max(0, weight);
                SourceList = sourceList ?? "";
            }

            public string RequestedName { get; private set; }
            public Item Item { get; private set; }
            public string ResolvedName { get; private set; }
            public int Weight { get; private set; }
            public string SourceList { get; private set; }
        }

        /// <summary>
        /// A mutable holder with non-null defaults for the string fields, filled in step by step as
        /// a donation bag is spawned.
        /// </summary>
        public sealed class DonationSpawnedBag
        {
            public GameObject SpawnedObject { get; set; } = null;

            public Vector3 SpawnPosition { get; set; } = Vector3.zero;

            public RtiTargetPlayerInfo Target { get; set; } = null;
            public string RequestedValuableName { get; set; } = "";
            public string ResolvedValuableName { get; set; } = "";
            public int TargetValue { get; set; }
            public string SurplusTier { get; set; } = "";
        }
    }
}
