/*
 * Looks up REPOLib valuables and items from free-text names and returns the matching registered
 * object. Valuables match only on an exact, case-insensitive prefab name and are cached per active
 * scene. RefreshValuableCacheForScene runs before each cache read so that entries from an earlier
 * scene are dropped. Items are matched more loosely. Every string field and property of each item
 * is collected, then compared as written, after stripping to lowercase letters and digits, and
 * with one trailing "s" removed. Item hits are cached by the trimmed query for the whole run, with
 * no scene reset.
 */
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    public static class RepoEventAssetResolver
    {
        // These caches are intentionally lightweight.
        // The valuable cache is cleared whenever the active scene changes, because valuables
        // can be destroyed and recreated between rounds.
        private static readonly Dictionary<string, PrefabRef> ValuableCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the trimmed query text, not by the item's own name, so "Grenades" and "grenade"
        /// are stored as separate entries; the comparer only merges differences in case.
        /// </summary>
        private static readonly Dictionary<string, Item> ItemCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handle of the scene the valuable cache was filled in. int.MinValue is both the start
        /// value and the "no valid scene" value, so the first call without a valid scene clears
        /// nothing, and the cache is still empty then anyway.
        /// </summary>
        private static int valuableCacheSceneHandle = int.MinValue;

        /// <summary>
        /// Resolves any spawnable valuable whose REPOLib PrefabRef name matches valuableName.
        /// </summary>
        public static bool TryGetValuableByName(string valuableName, out PrefabRef prefabRef)
        {
            prefabRef = null;

            if (string.IsNullOrWhiteSpace(valuableName))
                return false;

            // Runs before the cache lookup below, so a hit can't come from a previous scene.
            RefreshValuableCacheForScene();

            string normalized = valuableName.Trim();

            if (ValuableCache.TryGetValue(normalized, out var cached) && cached != null)
            {
                prefabRef = cached;
                return true;
            }

            if (Valuables.AllValuables == null)
            {
                Plugin.Log.LogWarning("Valuables.AllValuables is null.");
                return false;
            }

            foreach (var candidate in Valuables.AllValuables)
            {
                if (candidate == null)
                    continue;

                // Valuables get no punctuation or plural handling: " Gold Bar " matches a prefab
                // named "gold bar", but "GoldBar" does not.
                if (string.Equals(candidate.PrefabName, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    prefabRef = candidate;
                    ValuableCache[normalized] = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves an item by its item name or any of its string fields/properties,
        /// ignoring case, punctuation and a trailing plural "s".
        /// </summary>
        public static bool TryGetItemByName(string itemName, out Item item)
        {
            item = null;

            if (string.IsNullOrWhiteSpace(itemName))
                return false;

            string normalized = itemName.Trim();

            if (ItemCache.TryGetValue(normalized, out var cached) && cached != null)
            {
                item = cached;
                return true;
            }

            if (Items.AllItems == null)
            {
                Plugin.Log.LogWarning("Items.AllItems is null.");
                return false;
            }

            // Both normalized forms of the query are built once, before the loop. For "Duct-Tape
            // Grenades" they are "ducttapegrenades" and, after dropping the final s,
            // "ducttapegrenade".
            string normalizedQuery = NormalizeEventAssetLookupName(normalized);
            string pluralTrimmedQuery = NormalizeEventAssetLookupName(RemoveSimplePluralSuffix(normalized));

            foreach (var candidate in Items.AllItems)
            {
                if (candidate == null)
                    continue;

                // For each name of a candidate, a case-insensitive match on the text as written is
                // tried first, then the normalized name is compared against both query forms. The
                // first item in AllItems order with any matching name is returned.
                foreach (string lookupName in GetItemLookupNames(candidate))
                {
                    if (string.Equals(lookupName, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        item = candidate;
                        ItemCache[normalized] = candidate;
                        return true;
                    }

                    string normalizedLookupName = NormalizeEventAssetLookupName(lookupName);

                    // Continuing the example, an item whose itemName is "Duct Tape Grenade"
                    // normalizes to "ducttapegrenade" and matches the plural-trimmed query.
                    if (string.Equals(normalizedLookupName, normalizedQuery, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalizedLookupName, pluralTrimmedQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        item = candidate;
                        ItemCache[normalized] = candidate;
                        return true;
                    }
                }
            }

            // Fallback for common mod item-name variants of the duct tape grenade.
            if (IsDuctTapeGrenadeLookup(normalizedQuery) || IsDuctTapeGrenadeLookup(pluralTrimmedQuery))
            {
                // The first item with any name that contains both "grenade" and "ducttape" after
                // normalization is accepted, even if that name has extra words. This hit is not
                // written to ItemCache, so the same query scans again next time.
                foreach (var candidate in Items.AllItems)
                {
                    if (candidate == null)
                        continue;

                    foreach (string lookupName in GetItemLookupNames(candidate))
                    {
                        string normalizedLookupName = NormalizeEventAssetLookupName(lookupName);

                        if (!IsDuctTapeGrenadeLookup(normalizedLookupName))
                            continue;

                        item = candidate;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the valuable cache when the active scene handle differs from the one recorded at
        /// the last fill. A failed or invalid scene query maps to int.MinValue, so repeated calls
        /// in that state keep the cache.
        /// </summary>
        private static void RefreshValuableCacheForScene()
        {
            int currentSceneHandle = int.MinValue;

            try
            {
                Scene activeScene = SceneManager.GetActiveScene();
                currentSceneHandle = activeScene.IsValid() ? activeScene.handle : int.MinValue;
            }
            catch
            {
                currentSceneHandle = int.MinValue;
            }

            if (currentSceneHandle == valuableCacheSceneHandle)
                return;

            valuableCacheSceneHandle = currentSceneHandle;
            ValuableCache.Clear();
        }

        /// <summary>
        /// Expects input that is already normalized, with spaces and hyphens gone. "Duct Tape
        /// Grenade" only matches once it is reduced to "ducttapegrenade".
        /// </summary>
        private static bool IsDuctTapeGrenadeLookup(string normalizedName)
        {
            if (string.IsNullOrWhiteSpace(normalizedName))
                return false;

            return normalizedName.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   (normalizedName.IndexOf("ducttape", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedName.IndexOf("ducttaped", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Drops one final s or S when the string is longer than one character. "Grenades" becomes
        /// "Grenade", "ss" becomes "s", and "s" stays as it is. Blank input gives an empty string.
        /// </summary>
        private static string RemoveSimplePluralSuffix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string trimmed = value.Trim();

            // Only treat a final lowercase/uppercase S as a plural indicator.
            if (trimmed.EndsWith("s", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 1)
                return trimmed.Substring(0, trimmed.Length - 1);

            return trimmed;
        }

        /// <summary>
        /// Returns the item's itemName first, then every non-blank string held by an instance field
        /// or by a readable, non-indexed property, walking from the runtime type up through each
        /// base type. A getter that throws is skipped on its own, and a failure in the walk itself
        /// keeps the names already gathered.
        /// </summary>
        private static List<string> GetItemLookupNames(Item item)
        {
            var names = new List<string>();

            if (item == null)
                return names;

            AddItemLookupName(names, item.itemName);

            // Some mods subclass Item and store the resolved display/name value in fields
            // such as TmpName, modded name, localized name, etc. Keep this generic:
            // inspect string fields/properties on the runtime type.
            try
            {
                Type type = item.GetType();

                // GetFields on one type does not return private fields declared by its base types,
                // which is why each BaseType is visited in turn. Inherited public members that
                // show up again are dropped by AddItemLookupName.
                while (type != null)
                {
                    var fields = type.GetFields(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                    foreach (var field in fields)
                    {
                        if (field == null || field.FieldType != typeof(string))
                            continue;

                        try
                        {
                            AddItemLookupName(names, field.GetValue(item) as string);
                        }
                        catch
                        {
                        }
                    }

                    var properties = type.GetProperties(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                    foreach (var property in properties)
                    {
                        if (property == null || !property.CanRead || property.PropertyType != typeof(string))
                            continue;

                        if (property.GetIndexParameters().Length != 0)
                            continue;

                        try
                        {
                            AddItemLookupName(names, property.GetValue(item, null) as string);
                        }
                        catch
                        {
                        }
                    }

                    type = type.BaseType;
                }
            }
            catch
            {
            }

            return names;
        }

        /// <summary>
        /// Stores the trimmed value unless it is blank or already present ignoring case, so the
        /// first spelling seen is the one kept.
        /// </summary>
        private static void AddItemLookupName(List<string> names, string value)
        {
            if (names == null || string.IsNullOrWhiteSpace(value))
                return;

            string trimmed = value.Trim();

            foreach (string existing in names)
            {
                if (string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            names.Add(trimmed);
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture, so "Duct-Tape
        /// Grenade!" becomes "ducttapegrenade". A query made only of punctuation reduces to "" and
        /// can then equal a lookup name that also reduces to "".
        /// </summary>
        private static string NormalizeEventAssetLookupName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            var sb = new System.Text.StringBuilder();

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }

            return sb.ToString();
        }
    }
}
