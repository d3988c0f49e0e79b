/*
 * Maps a requested enemy name to one of the game's EnemySetup assets. For every setup in REPOLib's
 * AllEnemies, BuildCandidateForTarget accepts it only when all named root EnemyParent components
 * on its spawn prefabs agree on one name that normalizes to the target. It then counts spawn
 * objects, named objects, director-like prefabs and loose name matches. IsCandidateBetter keeps
 * the setup with the fewest spawn objects, using the other counts as tie-breakers. Winners go into
 * a lock-guarded cache keyed by normalized name; RegisterKnownEnemySetup can also fill it, and it
 * is read only when the live scan finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    public static class RepoEnemyResolver
    {
        /// <summary>
        /// Every read and write of EnemySetupCache happens inside a lock on this object.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keys are names passed through TriggerAliasRegistry.NormalizeKey and compared ignoring
        /// case, so keys differing only in letter case share one slot.
        /// </summary>
        private static readonly Dictionary<string, CachedEnemySetupRecord> EnemySetupCache = new Dictionary<string, CachedEnemySetupRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores a setup for later lookup, but only when the setup's own uniform EnemyParent name
        /// normalizes to the same key as enemyName. Otherwise BuildCandidateForTarget returns null
        /// and the call does nothing. An existing entry is kept unless the new setup has strictly
        /// fewer spawn objects: with 3 cached, a setup with 2 replaces it, while another with 3 is
        /// ignored.
        /// </summary>
        public static void RegisterKnownEnemySetup(string enemyName, EnemySetup setup)
        {
            if (setup == null || string.IsNullOrWhiteSpace(enemyName))
                return;

            string normalizedName = TriggerAliasRegistry.NormalizeKey(enemyName);
            if (string.IsNullOrWhiteSpace(normalizedName))
                return;

            // Building a full candidate supplies the spawn object count needed to compare against
            // any cached entry.
            EnemySetupCandidate candidate = BuildCandidateForTarget(setup, enemyName.Trim(), normalizedName);
            if (candidate == null || candidate.Setup == null)
                return;

            lock (CacheLock)
            {
                if (EnemySetupCache.TryGetValue(normalizedName, out CachedEnemySetupRecord cached) &&
                    cached != null &&
                    cached.Setup != null &&
                    !IsCandidateBetterThanCached(candidate, cached))
                {
                    return;
                }

                // The stored name falls back to the trimmed input when the candidate yielded none.
                EnemySetupCache[normalizedName] = new CachedEnemySetupRecord
                {
                    Setup = setup,
                    ResolvedEnemyName = string.IsNullOrWhiteSpace(candidate.ResolvedEnemyName) ? enemyName.Trim() : candidate.ResolvedEnemyName,
                    SpawnObjectCount = candidate.SpawnObjectCount
                };
            }
        }

        /// <summary>
        /// Scans the live REPOLib list on every call, so the result follows the current enemy list
        /// rather than the cache. A live match is written to the cache unconditionally, replacing
        /// even an entry with fewer spawn objects. The cache is consulted only when the list is
        /// null or nothing in it matches, and on failure the out values stay null and empty.
        /// </summary>
        public static bool TryGetEnemySetupByName(string targetEnemyName, out EnemySetup enemySetup, out string resolvedEnemyName)
        {
            enemySetup = null;
            resolvedEnemyName = "";

            if (string.IsNullOrWhiteSpace(targetEnemyName))
                return false;

            string trimmedTarget = targetEnemyName.Trim();
            string normalizedTarget = TriggerAliasRegistry.NormalizeKey(trimmedTarget);
            if (string.IsNullOrWhiteSpace(normalizedTarget))
                return false;

            if (REPOLib.Modules.Enemies.AllEnemies != null)
            {
                EnemySetupCandidate bestCandidate = null;
                // The per-candidate log is built only when extended logging is on, so normal runs
                // skip the string work.
                StringBuilder candidateLog = Plugin.ExtendedLogging.Value ? new StringBuilder() : null;

                foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
                {
                    EnemySetupCandidate candidate = BuildCandidateForTarget(setup, trimmedTarget, normalizedTarget);
                    if (candidate == null || candidate.Setup == null)
                        continue;

                    if (candidateLog != null)
                    {
                        candidateLog.AppendLine("  " + candidate.SetupName +
                            " | spawnObjects=" + candidate.SpawnObjectCount +
                            ", named=" + candidate.NamedSpawnObjectCount +
                            ", exact=" + candidate.ExactEnemyNameMatches +
                            ", loose=" + candidate.LooseNameMatches +
                            ", directors=" + candidate.DirectorLikeObjectCount +
                            ", objects=" + candidate.SpawnObjectSummary);
                    }

                    // IsCandidateBetter returns false on a full tie, so among equal candidates the
                    // earliest in AllEnemies order is kept.
                    if (IsCandidateBetter(candidate, bestCandidate))
                        bestCandidate = candidate;
                }

                if (bestCandidate != null && bestCandidate.Setup != null)
                {
                    enemySetup = bestCandidate.Setup;
                    resolvedEnemyName = string.IsNullOrWhiteSpace(bestCandidate.ResolvedEnemyName) ? trimmedTarget : bestCandidate.ResolvedEnemyName;
                    CacheResolvedEnemySetup(normalizedTarget, enemySetup, resolvedEnemyName, bestCandidate);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("RTI enemy setup resolved:" +
                            "\n  Requested: " + trimmedTarget +
                            "\n  Resolved: " + resolvedEnemyName +
                            "\n  Selected setup: " + bestCandidate.SetupName +
                            "\n  Selected spawn objects: " + bestCandidate.SpawnObjectCount +
                            "\n  Selected named spawn objects: " + bestCandidate.NamedSpawnObjectCount +
                            "\n  Selected director-like objects: " + bestCandidate.DirectorLikeObjectCount +
                            "\n  Candidate rule: uniform direct EnemyParent.enemyName match, then smallest spawnObjects count" +
                            "\n  Candidate list:\n" + (candidateLog == null ? "" : candidateLog.ToString().TrimEnd()));
                    }

                    return true;
                }
            }
            else
            {
                // A null list is only warned about; lookup continues with the cache below.
                Plugin.Log.LogWarning("global::REPOLib.Modules.Enemies.AllEnemies is null.");
            }

            // Cache fallback, covering both a null list and a scan with no match, such as a name
            // only ever supplied through RegisterKnownEnemySetup.
            lock (CacheLock)
            {
                if (EnemySetupCache.TryGetValue(normalizedTarget, out CachedEnemySetupRecord cached) &&
                    cached != null &&
                    cached.Setup != null)
                {
                    enemySetup = cached.Setup;
                    resolvedEnemyName = string.IsNullOrWhiteSpace(cached.ResolvedEnemyName) ? trimmedTarget : cached.ResolvedEnemyName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the single name shared by the setup's named root EnemyParent components. It
        /// returns an empty string for a null setup, a setup with no such names, or one whose names
        /// disagree.
        /// </summary>
        public static string GetEnemyNameFromSetup(EnemySetup enemySetup)
        {
            if (TryGetUniformDirectEnemyNameFromSetup(enemySetup, out string enemyName))
                return enemyName;

            return "";
        }

        /// <summary>
        /// Overwrites any entry for the key without comparing spawn counts, unlike
        /// RegisterKnownEnemySetup; a null resolved name is stored as empty.
        /// </summary>
        private static void CacheResolvedEnemySetup(string normalizedTargetName, EnemySetup setup, string resolvedEnemyName, EnemySetupCandidate candidate)
        {
            if (string.IsNullOrWhiteSpace(normalizedTargetName) || setup == null || candidate == null)
                return;

            lock (CacheLock)
            {
                EnemySetupCache[normalizedTargetName] = new CachedEnemySetupRecord
                {
                    Setup = setup,
                    ResolvedEnemyName = resolvedEnemyName ?? "",
                    SpawnObjectCount = candidate.SpawnObjectCount
                };
            }
        }

        /// <summary>
        /// Returns null unless the setup has a spawn list and its uniform EnemyParent name
        /// normalizes to the target key, compared ignoring case. For an accepted setup it walks
        /// spawnObjects once, filling the counters that IsCandidateBetter ranks by and a ";
        /// "-joined prefab name summary for the log.
        /// </summary>
        private static EnemySetupCandidate BuildCandidateForTarget(EnemySetup setup, string targetEnemyName, string normalizedTargetName)
        {
            if (setup == null || setup.spawnObjects == null || string.IsNullOrWhiteSpace(normalizedTargetName))
                return null;

            if (!TryGetUniformDirectEnemyNameFromSetup(setup, out string enemyName))
                return null;

            string normalizedEnemyName = TriggerAliasRegistry.NormalizeKey(enemyName);
            if (!string.Equals(normalizedEnemyName, normalizedTargetName, StringComparison.OrdinalIgnoreCase))
                return null;

            var candidate = new EnemySetupCandidate
            {
                Setup = setup,
                ResolvedEnemyName = enemyName,
                SetupName = GetEnemySetupName(setup)
            };

            var summary = new StringBuilder();

            foreach (PrefabRef prefabRef in setup.spawnObjects)
            {
                if (prefabRef == null)
                    continue;

                // Counted before the prefab is fetched, so a reference whose prefab cannot be
                // loaded still adds to the size used for ranking. The other counters only see
                // loaded prefabs.
                candidate.SpawnObjectCount++;

                GameObject prefab = GetPrefabFromPrefabRef(prefabRef);
                if (prefab == null)
                    continue;

                string prefabName = GetSafePrefabName(prefabRef, prefab);
                string normalizedPrefabName = TriggerAliasRegistry.NormalizeKey(prefabName);

                if (NameLooksLikeTarget(normalizedPrefabName, normalizedTargetName))
                    candidate.LooseNameMatches++;

                if (LooksLikeDirector(prefab, normalizedPrefabName))
                    candidate.DirectorLikeObjectCount++;

                // Only an EnemyParent on the prefab root counts; one on a child object is not
                // seen.
                EnemyParent enemyParent = GetDirectEnemyParent(prefab);
                if (enemyParent != null && !string.IsNullOrWhiteSpace(enemyParent.enemyName))
                {
                    candidate.NamedSpawnObjectCount++;

                    if (string.Equals(TriggerAliasRegistry.NormalizeKey(enemyParent.enemyName), normalizedTargetName, StringComparison.OrdinalIgnoreCase))
                        candidate.ExactEnemyNameMatches++;
                }

                if (summary.Length > 0)
                    summary.Append("; ");

                summary.Append(prefabName);
            }

            candidate.SpawnObjectSummary = summary.ToString();
            return candidate;
        }

        /// <summary>
        /// Reports the one name that every named root EnemyParent in the setup shares. Prefabs that
        /// fail to load, lack the component, or have a name that is blank or normalizes to blank
        /// are skipped. Any later name whose normalized form differs from the first makes the whole
        /// setup fail. When they agree, the first one's trimmed original spelling is returned, not
        /// its normalized key.
        /// </summary>
        private static bool TryGetUniformDirectEnemyNameFromSetup(EnemySetup setup, out string enemyName)
        {
            enemyName = "";

            if (setup == null || setup.spawnObjects == null)
                return false;

            string firstEnemyName = "";
            string firstNormalizedName = "";
            int namedCount = 0;

            foreach (PrefabRef prefabRef in setup.spawnObjects)
            {
                GameObject prefab = GetPrefabFromPrefabRef(prefabRef);
                if (prefab == null)
                    continue;

                EnemyParent enemyParent = GetDirectEnemyParent(prefab);
                if (enemyParent == null || string.IsNullOrWhiteSpace(enemyParent.enemyName))
                    continue;

                string trimmedName = enemyParent.enemyName.Trim();
                string normalizedName = TriggerAliasRegistry.NormalizeKey(trimmedName);
                if (string.IsNullOrWhiteSpace(normalizedName))
                    continue;

                namedCount++;

                // An empty firstNormalizedName means nothing has been recorded yet; blank keys
                // were skipped above, so this branch runs only once.
                if (string.IsNullOrWhiteSpace(firstNormalizedName))
                {
                    firstEnemyName = trimmedName;
                    firstNormalizedName = normalizedName;
                }
                else if (!string.Equals(firstNormalizedName, normalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    enemyName = "";
                    return false;
                }
            }

            // Also reached when every prefab was skipped, leaving no name to report.
            if (namedCount <= 0 || string.IsNullOrWhiteSpace(firstEnemyName))
                return false;

            enemyName = firstEnemyName;
            return true;
        }

        /// <summary>
        /// Ranks strictly in this order: fewer spawn objects, then more named spawn objects, then
        /// more director-like objects, then more loose name matches. A setup with 2 spawn objects
        /// beats one with 3 whatever its other counts. With 2 each, one having 2 named objects
        /// beats one having 1. A full tie returns false, so the current best stays.
        /// </summary>
        private static bool IsCandidateBetter(EnemySetupCandidate candidate, EnemySetupCandidate currentBest)
        {
            if (candidate == null || candidate.Setup == null)
                return false;

            if (currentBest == null || currentBest.Setup == null)
                return true;

            if (candidate.SpawnObjectCount != currentBest.SpawnObjectCount)
                return candidate.SpawnObjectCount < currentBest.SpawnObjectCount;

            if (candidate.NamedSpawnObjectCount != currentBest.NamedSpawnObjectCount)
                return candidate.NamedSpawnObjectCount > currentBest.NamedSpawnObjectCount;

            if (candidate.DirectorLikeObjectCount != currentBest.DirectorLikeObjectCount)
                return candidate.DirectorLikeObjectCount > currentBest.DirectorLikeObjectCount;

            if (candidate.LooseNameMatches != currentBest.LooseNameMatches)
                return candidate.LooseNameMatches > currentBest.LooseNameMatches;

            return false;
        }

        /// <summary>
        /// The cache keeps only the spawn count, so only that is compared: strictly fewer wins, and
        /// an equal count keeps the cached record. A missing or empty cached record always lets the
        /// candidate in.
        /// </summary>
        private static bool IsCandidateBetterThanCached(EnemySetupCandidate candidate, CachedEnemySetupRecord cachedRecord)
        {
            if (candidate == null || cachedRecord == null || cachedRecord.Setup == null)
                return true;

            if (candidate.SpawnObjectCount != cachedRecord.SpawnObjectCount)
                return candidate.SpawnObjectCount < cachedRecord.SpawnObjectCount;

            return false;
        }

        /// <summary>
        /// Loose match, used only as the last tie-breaker. For target key duck, the names duck,
        /// enemyduck and enemyrubberduck match. The name duckenemy does not, since the suffix form
        /// must also start with enemy.
        /// </summary>
        private static bool NameLooksLikeTarget(string normalizedName, string normalizedTargetName)
        {
            if (string.IsNullOrWhiteSpace(normalizedName) || string.IsNullOrWhiteSpace(normalizedTargetName))
                return false;

            if (string.Equals(normalizedName, normalizedTargetName, StringComparison.OrdinalIgnoreCase))
                return true;

            string prefixedTarget = "enemy" + normalizedTargetName;
            if (string.Equals(normalizedName, prefixedTarget, StringComparison.OrdinalIgnoreCase))
                return true;

            return normalizedName.EndsWith(normalizedTargetName, StringComparison.OrdinalIgnoreCase) &&
                   normalizedName.StartsWith("enemy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any exception from reading Prefab is treated as a missing prefab, so one broken
        /// reference skips that entry instead of aborting the scan.
        /// </summary>
        private static GameObject GetPrefabFromPrefabRef(PrefabRef prefabRef)
        {
            if (prefabRef == null)
                return null;

            try
            {
                return prefabRef.Prefab;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the reference's PrefabName, then the GameObject name, then an empty string.
        /// </summary>
        private static string GetSafePrefabName(PrefabRef prefabRef, GameObject prefab)
        {
            if (prefabRef != null && !string.IsNullOrWhiteSpace(prefabRef.PrefabName))
                return prefabRef.PrefabName;

            if (prefab != null && !string.IsNullOrWhiteSpace(prefab.name))
                return prefab.name;

            return "";
        }

        private static EnemyParent GetDirectEnemyParent(GameObject prefab)
        {
            if (prefab == null)
                return null;

            if (prefab.TryGetComponent(out EnemyParent enemyParent))
                return enemyParent;

            return null;
        }

        /// <summary>
        /// Marks a prefab as director-like when its normalized name contains director, or when any
        /// component's normalized type name does, ignoring case. Failure to list components counts
        /// as not director-like.
        /// </summary>
        private static bool LooksLikeDirector(GameObject prefab, string normalizedPrefabName)
        {
            if (!string.IsNullOrWhiteSpace(normalizedPrefabName) &&
                normalizedPrefabName.IndexOf("director", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (prefab == null)
                return false;

            Component[] components;
            try
            {
                components = prefab.GetComponents<Component>();
            }
            catch
            {
                return false;
            }

            foreach (Component component in components)
            {
                if (component == null)
                    continue;

                string typeName = component.GetType().Name ?? "";
                string normalizedTypeName = TriggerAliasRegistry.NormalizeKey(typeName);
                if (!string.IsNullOrWhiteSpace(normalizedTypeName) &&
                    normalizedTypeName.IndexOf("director", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Produces a display name for logging. The cast to object makes the null test a plain
        /// reference check instead of Unity's overloaded comparison. After that it tries a
        /// reflected name property, then a name field, swallowing exceptions, and finally falls
        /// back to the type name.
        /// </summary>
        private static string GetEnemySetupName(EnemySetup setup)
        {
            if (setup == null)
                return "";

            Object setupObject = setup;
            if ((object)setupObject != null && !string.IsNullOrWhiteSpace(setupObject.name))
                return setupObject.name;

            Type setupType = setup.GetType();

            PropertyInfo nameProperty = setupType.GetProperty("name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (nameProperty != null && nameProperty.CanRead)
            {
                try
                {
                    object value = nameProperty.GetValue(setup, null);
                    if (value != null)
                        return value.ToString() ?? "";
                }
                catch
                {
                }
            }

            FieldInfo nameField = setupType.GetField("name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (nameField != null)
            {
                try
                {
                    object value = nameField.GetValue(setup);
                    if (value != null)
                        return value.ToString() ?? "";
                }
                catch
                {
                }
            }

            return setupType.Name;
        }

        /// <summary>
        /// Holds only what the cache needs: the setup, its display name and the spawn count used by
        /// IsCandidateBetterThanCached.
        /// </summary>
        private sealed class CachedEnemySetupRecord
        {
            public int SpawnObjectCount { get; set; }
            public EnemySetup Setup { get; set; } = null;
            public string ResolvedEnemyName { get; set; } = "";
        }

        /// <summary>
        /// Per-setup tallies filled by BuildCandidateForTarget; ExactEnemyNameMatches and
        /// SpawnObjectSummary appear only in the extended log.
        /// </summary>
        private sealed class EnemySetupCandidate
        {
            public int SpawnObjectCount { get; set; }
            public int NamedSpawnObjectCount { get; set; }
            public int DirectorLikeObjectCount { get; set; }
            public int ExactEnemyNameMatches { get; set; }
            public int LooseNameMatches { get; set; }
            public EnemySetup Setup { get; set; } = null;
            public string ResolvedEnemyName { get; set; } = "";
            public string SetupName { get; set; } = "";
            public string SpawnObjectSummary { get; set; } = "";
        }
    }
}
