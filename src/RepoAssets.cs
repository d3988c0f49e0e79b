/*
 * Loads an optional asset bundle file that sits beside the plugin assembly, loading it only when
 * first needed, and offers several ways to look up assets in it. GetAssetBundle tries to load the
 * file at most once, and each public loader goes through it and returns null when no bundle is
 * available. LoadAsset falls back to any asset of the requested type. LoadAssetExact falls back
 * only to a path index keyed by full path, file name and name without extension.
 * LoadUniqueAssetByNameToken accepts a substring match only when exactly one asset matches.
 * Exceptions are logged and turned into null results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoAssets
    {
        private const string AssetBundleFileName = "rti_assets";

        /// <summary>
        /// Cached bundle; stays null if the file is missing or loading fails.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Makes a missing or broken bundle cost one load attempt rather than a file check on every
        /// call.
        /// </summary>
        private static bool loadAttempted;
        private static readonly object AssetPathIndexLock = new object();
        /// <summary>
        /// Maps a lookup key to every bundle path that shares it, ignoring case. For example,
        /// "a/x.png" and "b/x.png" both land under the keys "x.png" and "x".
        /// </summary>
        private static readonly Dictionary<string, List<string>> AssetPathIndex = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read outside the lock as a fast path, so it is set only after the index is filled.
        /// </summary>
        private static bool assetPathIndexBuilt;

        /// <summary>
        /// Looks up the asset by name, and if that misses, returns the first asset of type T in the
        /// bundle even if it is unrelated. The result is null only when there is no bundle, the
        /// bundle holds no T, or loading throws.
        /// </summary>
        public static T LoadAsset<T>(string assetName) where T : UnityEngine.Object
        {
            AssetBundle bundle = GetAssetBundle();

            if (bundle == null)
            {
                return null;
            }

            try
            {
                T asset = bundle.LoadAsset<T>(assetName);

                if (asset != null)
                {
                    return asset;
                }

                // Loads every T in the bundle, so this fallback can be costly on large bundles.
                T[] allAssets = bundle.LoadAllAssets<T>();

                if (allAssets != null && allAssets.Length > 0)
                {
                    Plugin.Log.LogWarning("Asset '" + assetName + "' was not found by name. Using first asset of type " + typeof(T).Name + ": " + allAssets[0].name);

                    return allAssets[0];
                }

                Plugin.Log.LogWarning("Asset '" + assetName + "' was not found in asset bundle.");
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to load asset '" + assetName + "' from asset bundle: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike LoadAsset, never substitutes a different asset. The name is trimmed and tried
        /// directly, then through the path index. A blank name gives null, and a miss is logged
        /// only when extended logging is on.
        /// </summary>
        public static T LoadAssetExact<T>(string assetName) where T : UnityEngine.Object
        {
            AssetBundle bundle = GetAssetBundle();

            if (bundle == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }

            string requestedAssetName = assetName.Trim();

            try
            {
                T asset = bundle.LoadAsset<T>(requestedAssetName);

                if (asset != null)
                {
                    return asset;
                }

                // The direct lookup found nothing of type T under this name, so candidate bundle
                // paths are tried.
                asset = TryLoadAssetExactByBundlePath<T>(bundle, requestedAssetName);

                if (asset != null)
                {
                    return asset;
                }

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Exact asset '" + requestedAssetName + "' was not found in asset bundle as " + typeof(T).Name + ".");
                }

                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to load exact asset '" + requestedAssetName + "' from asset bundle: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the path index ahead of time so the first exact lookup does not pay for scanning
        /// every asset name. Does nothing without a bundle.
        /// </summary>
        public static void PrewarmAssetPathIndex()
        {
            AssetBundle bundle = GetAssetBundle();

            if (bundle == null)
            {
                return;
            }

            EnsureAssetPathIndex(bundle);
        }

        /// <summary>
        /// Tries the request as given, then its file name, then its name without extension. For
        /// "sfx/hit.wav" the keys are "sfx/hit.wav", "hit.wav" and "hit", so a full-path match is
        /// tried before the shorter keys.
        /// </summary>
        private static T TryLoadAssetExactByBundlePath<T>(AssetBundle bundle, string requestedAssetName) where T : UnityEngine.Object
        {
            if (bundle == null || string.IsNullOrWhiteSpace(requestedAssetName))
            {
                return null;
            }

            try
            {
                string requested = requestedAssetName.Trim();
                string withoutSoundSuffix = Path.GetFileNameWithoutExtension(requested);
                string fileName = Path.GetFileName(requested);

                EnsureAssetPathIndex(bundle);

                string[] lookupKeys = new string[]
                {
                    requested,
                    fileName,
                    withoutSoundSuffix
                };

                // Several keys can point at the same path, and this stops any path from being
                // loaded twice.
                HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string lookupKey in lookupKeys)
                {
                    if (string.IsNullOrWhiteSpace(lookupKey) || !AssetPathIndex.TryGetValue(lookupKey, out List<string> cachedPaths))
                    {
                        continue;
                    }

                    foreach (string cachedPath in cachedPaths)
                    {
                        if (string.IsNullOrWhiteSpace(cachedPath) || !seenPaths.Add(cachedPath))
                        {
                            continue;
                        }

                        // A path whose asset is of another type yields null here and is skipped,
                        // so the next candidate gets a chance.
                        T pathAsset = bundle.LoadAsset<T>(cachedPath);

                        if (pathAsset == null)
                        {
                            continue;
                        }

                        if (Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "Exact asset '" + requested + "' loaded by cached asset bundle path fallback as " + typeof(T).Name +
                                ". Path: " + cachedPath + "; Asset name: " + pathAsset.name
                            );
                        }

                        return pathAsset;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in this fallback are only logged under extended logging; the caller
                // then sees null.
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning("Asset bundle path fallback failed for '" + requestedAssetName + "': " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Uses double-checked locking: the flag is tested before the lock and again inside it, so
        /// concurrent callers build the index only once.
        /// </summary>
        private static void EnsureAssetPathIndex(AssetBundle bundle)
        {
            if (bundle == null || assetPathIndexBuilt)
            {
                return;
            }

            lock (AssetPathIndexLock)
            {
                if (assetPathIndexBuilt)
                {
                    return;
                }

                string[] assetNames = bundle.GetAllAssetNames();

                foreach (string assetName in assetNames)
                {
                    if (string.IsNullOrWhiteSpace(assetName))
                    {
                        continue;
                    }

                    // Each bundle name is indexed under three keys, and AddAssetPathIndexEntry
                    // drops any repeats.
                    AddAssetPathIndexEntry(assetName, assetName);
                    AddAssetPathIndexEntry(Path.GetFileName(assetName), assetName);
                    AddAssetPathIndexEntry(Path.GetFileNameWithoutExtension(assetName), assetName);
                }

                // Set after all entries are added, so the unlocked check above skips the build
                // only once the index is complete.
                assetPathIndexBuilt = true;
            }
        }

        /// <summary>
        /// Appends the path to the key's list unless it is already present, ignoring case. Blank
        /// keys are ignored; Path.GetFileNameWithoutExtension(".png") gives an empty string, so
        /// that key is never added.
        /// </summary>
        private static void AddAssetPathIndexEntry(string lookupKey, string assetPath)
        {
            if (string.IsNullOrWhiteSpace(lookupKey) || string.IsNullOrWhiteSpace(assetPath))
            {
                return;
            }

            if (!AssetPathIndex.TryGetValue(lookupKey, out List<string> paths))
            {
                paths = new List<string>();
                AssetPathIndex[lookupKey] = paths;
            }

            foreach (string existingPath in paths)
            {
                if (string.Equals(existingPath, assetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            paths.Add(assetPath);
        }

        /// <summary>
        /// Matches the token as a case-insensitive substring of each asset name. The asset is
        /// returned only when exactly one asset matches, so "heart" matching both "Heart" and
        /// "HeartBroken" yields null.
        /// </summary>
        public static T LoadUniqueAssetByNameToken<T>(string nameToken) where T : UnityEngine.Object
        {
            AssetBundle bundle = GetAssetBundle();

            if (bundle == null || string.IsNullOrWhiteSpace(nameToken))
            {
                return null;
            }

            string normalizedToken = nameToken.Trim();

            try
            {
                T[] allAssets = bundle.LoadAllAssets<T>();
                List<T> matches = new List<T>();

                foreach (T asset in allAssets)
                {
                    if (asset == null || string.IsNullOrWhiteSpace(asset.name))
                    {
                        continue;
                    }

                    if (asset.name.IndexOf(normalizedToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches.Add(asset);
                    }
                }

                // No matches returns null without a warning, while several matches are logged by
                // name below.
                if (matches.Count == 1)
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("Resolved unique " + typeof(T).Name + " asset using name token '" + normalizedToken + "': " + matches[0].name);
                    }

                    return matches[0];
                }

                if (matches.Count > 1)
                {
                    Plugin.Log.LogWarning("Could not resolve a unique " + typeof(T).Name + " asset using name token '" + normalizedToken + "'. Matches: " + string.Join(", ", matches.ConvertAll((asset) => asset.name).ToArray()));
                }

                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to search asset bundle for " + typeof(T).Name + " token '" + normalizedToken + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Once a load has been attempted and failed, every later call returns null with no retry.
        /// </summary>
        private static AssetBundle GetAssetBundle()
        {
            if (assetBundle != null)
            {
                return assetBundle;
            }

            if (loadAttempted)
            {
                return null;
            }

            // Set before the try block, so a thrown exception also counts as the one attempt.
            loadAttempted = true;

            try
            {
                // If the assembly directory resolves to null, the empty folder makes the path just
                // the bare file name.
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                string path = Path.Combine(pluginFolder, AssetBundleFileName);

                if (!File.Exists(path))
                {
                    // A missing file is an expected case, so it is logged as info rather than as a
                    // warning.
                    Plugin.Log.LogInfo("Optional UI asset bundle was not found. Using built-in fallback UI assets. Expected path: " + path);
                    return null;
                }

                // LoadFromFile can return null without throwing, which is handled separately from
                // the exception path.
                assetBundle = AssetBundle.LoadFromFile(path);

                if (assetBundle == null)
                {
                    Plugin.Log.LogWarning("Failed to load UI asset bundle from: " + path);
                    return null;
                }

                Plugin.Log.LogInfo("Loaded UI asset bundle from: " + path);
                return assetBundle;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to load UI asset bundle: " + ex.Message);
                return null;
            }
        }
    }
}
