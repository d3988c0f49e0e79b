/*
 * Gives a Gold boon valuable a banana look by hiding its own mesh renderers and parenting a
 * visual-only banana clone under it. Both the host route (TryApplyToSpawnedObject, after the boon
 * and Banana Mode checks) and the guest route (which polls Photon for the view id) end in
 * TryApply. TryApply gets the prefab through LoadPrefab, which shares assetLoadAttempted and
 * cachedPrefab with the startup prewarm. A marker component added to the valuable records the
 * hidden renderers, keeps them off in LateUpdate and also serves as the already-applied flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Cosmetic-only replacement of the Gold boon's golden swirl valuable with the RTI gold banana
    /// when the host's "Boon - Gold > Banana Mode" is on. As with the HypnoBanana replacement, the
    /// native object keeps its physics, value and lifetime; only its mesh renderers are hidden and
    /// a visual-only clone of the banana prefab is parented under it. The host applies it directly
    /// and guests apply it from the gold visual sync.
    /// </summary>
    internal static class RtiGoldVisualReplacement
    {
        /// <summary>
        /// Compared case-insensitively in IsGoldBoon, so any casing of the command matches.
        /// </summary>
        private const string GoldBoonCommand = "boongold";
        private const string GoldBananaPrefabAssetName = "RTI_GoldBananaVisual";
        private const string GoldBananaVisualCloneName = "RTI Gold Banana Visual";
        /// <summary>
        /// Checked against Time.realtimeSinceStartup, so time-scale changes do not stretch or
        /// shrink the wait.
        /// </summary>
        private const float NetworkObjectWaitSeconds = 5f;

        /// <summary>
        /// Once true while cachedPrefab is still null, LoadPrefab returns null at once without
        /// trying again.
        /// </summary>
        private static bool assetLoadAttempted;
        private static GameObject cachedPrefab;

        /// <summary>
        /// Loads the prefab at startup so the first Gold boon does not pay for it.
        /// </summary>
        public static void StartPrewarmIfBananaModeEnabled()
        {
            if (!RtiGoldBoonOptions.BananaModeEnabled)
            {
                return;
            }

            // LoadPrefab sets assetLoadAttempted to true itself, and the next line overwrites that
            // with the result.
            GameObject prefab = LoadPrefab(out string report);
            // A failed prewarm leaves the first Gold boon free to try again.
            assetLoadAttempted = prefab != null;
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Gold banana prewarm: " + (prefab != null ? "loaded" : "failed") + ". " + report);
            }
        }

        public static bool IsGoldBoon(BoonDefinition boonDefinition)
        {
            // A null definition gives false.
            return boonDefinition != null && string.Equals(boonDefinition.Command, GoldBoonCommand, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-gold boons get false with an empty report, so callers keep their last gold report.
        /// </summary>
        public static bool TryApplyToSpawnedObject(GameObject spawnedObject, BoonDefinition boonDefinition, bool bananaModeEnabled, out string report)
        {
            report = "";
            if (!IsGoldBoon(boonDefinition))
            {
                return false;
            }

            // The mode comes from the caller's argument, not from RtiGoldBoonOptions, so the
            // caller's value decides.
            if (!bananaModeEnabled)
            {
                report = "Gold banana replacement skipped because Banana Mode is disabled.";
                return false;
            }

            return TryApply(spawnedObject, out report);
        }

        /// <summary>
        /// Returns 0 for a null object, when no PhotonView is found on the object or any child
        /// (inactive ones included), or when the lookup throws. The object's own view is checked
        /// before its children.
        /// </summary>
        public static int TryGetPhotonViewId(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return 0;
            }

            try
            {
                PhotonView photonView = spawnedObject.GetComponent<PhotonView>();
                if (photonView == null)
                {
                    photonView = spawnedObject.GetComponentInChildren<PhotonView>(true);
                }

                return photonView == null ? 0 : photonView.ViewID;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Guests: the valuable may arrive after the sync, so its view is looked up for up to 5
        /// real seconds before giving up.
        /// </summary>
        public static IEnumerator ApplyToNetworkViewIdWhenAvailable(int networkViewId, string triggerId, string viewer)
        {
            float giveUpAt = Time.realtimeSinceStartup + NetworkObjectWaitSeconds;
            PhotonView photonView = null;

            // A view id of 0 or below skips the loop, so photonView stays null and the warning
            // below is logged at once.
            while (networkViewId > 0 && Time.realtimeSinceStartup < giveUpAt)
            {
                photonView = PhotonView.Find(networkViewId);
                if (photonView != null)
                {
                    break;
                }

                // The lookup is retried once per frame until the view appears or the deadline
                // passes.
                yield return null;
            }

            if (photonView == null)
            {
                Plugin.Log.LogWarning(
                    "RTI Gold visual sync could not find the valuable.\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  User: " + viewer + "\n" +
                    "  Network View ID: " + networkViewId);
                yield break;
            }

            // The result is not checked here. TryApply logs its own warnings for prefab and
            // exception failures, and the success report is logged only with extended logging.
            TryApply(photonView.gameObject, out string report);
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Gold visual sync applied.\n  Trigger ID: " + triggerId + "\n  " + report);
            }
        }

        private static bool TryApply(GameObject spawnedObject, out string report)
        {
            if (spawnedObject == null)
            {
                report = "Gold banana replacement skipped because the spawned object was null.";
                return false;
            }

            // A second call on the same object, such as a repeated sync, returns true without
            // adding another clone.
            if (spawnedObject.GetComponent<RtiGoldVisualReplacementMarker>() != null)
            {
                report = "Gold banana replacement was already applied to " + spawnedObject.name + ".";
                return true;
            }

            // A prefab failure returns before any renderer is touched, so the valuable keeps its
            // native look.
            GameObject prefab = LoadPrefab(out string loadReport);
            if (prefab == null)
            {
                report = "Gold banana replacement skipped because the prefab could not be loaded. " + loadReport;
                Plugin.Log.LogWarning(report);
                return false;
            }

            try
            {
                // Bounds are measured before the native renderers are hidden, because hidden
                // renderers are left out of the measurement.
                bool hasBounds = TryBuildBounds(spawnedObject, false, out Bounds nativeBounds);
                List<Renderer> hidden = new List<Renderer>();
                // Inactive children are included, but only renderers enabled at this moment are
                // hidden and recorded. Renderers that are already disabled are not tracked by the
                // marker.
                foreach (Renderer renderer in spawnedObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && renderer.enabled && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    {
                        renderer.enabled = false;
                        hidden.Add(renderer);
                    }
                }

                // The clone is created unparented in world space and is parented only after its
                // pose is final.
                GameObject clone = UnityEngine.Object.Instantiate(prefab);
                clone.name = GoldBananaVisualCloneName;
                // The clone is activated before its bounds are measured, because TryBuildBounds
                // skips renderers that are not active in the hierarchy.
                clone.SetActive(true);
                clone.transform.position = hasBounds ? nativeBounds.center : spawnedObject.transform.position;
                clone.transform.rotation = spawnedObject.transform.rotation;

                // Physics stays on the native object only.
                foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                {
                    // Both settings are applied, so the clone's colliders neither collide nor act
                    // as triggers that are enabled.
                    collider.enabled = false;
                    collider.isTrigger = true;
                }

                foreach (Rigidbody rigidbody in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.Destroy(rigidbody);
                }

                foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
                {
                    // Every clone object gets the valuable's layer, so layer-based rendering and
                    // culling treat it like the native object.
                    child.gameObject.layer = spawnedObject.layer;
                }

                // An off-centre prefab pivot is cancelled by moving the clone's render centre onto
                // the native centre.
                if (hasBounds && TryBuildBounds(clone, true, out Bounds cloneBounds))
                {
                    // For example, with the native centre at (0,1,0) and the clone placed there
                    // but rendering centred at (0,1.3,0), the clone shifts by (0,-0.3,0).
                    clone.transform.position += nativeBounds.center - cloneBounds.center;
                }

                // worldPositionStays true keeps the pose computed above, and from here on the
                // clone moves with the valuable.
                clone.transform.SetParent(spawnedObject.transform, true);

                RtiGoldVisualReplacementMarker marker = spawnedObject.AddComponent<RtiGoldVisualReplacementMarker>();
                marker.hideFlags = HideFlags.HideAndDontSave;
                // LateUpdate re-disables exactly this array of renderers each frame.
                marker.HiddenRenderers = hidden.ToArray();

                report =
                    "Gold banana replacement applied.\n" +
                    "    Object: " + spawnedObject.name + "\n" +
                    "    Native bounds found: " + hasBounds + "\n" +
                    "    Hidden native mesh renderers: " + hidden.Count;
                return true;
            }
            catch (Exception ex)
            {
                report = "Gold banana replacement failed on " + spawnedObject.name + ": " + ex.Message;
                Plugin.Log.LogWarning(report);
                return false;
            }
        }

        /// <summary>
        /// With cloneSide false, only mesh and skinned mesh renderers count, which is the same set
        /// TryApply hides. With cloneSide true, any renderer type counts.
        /// </summary>
        private static bool TryBuildBounds(GameObject root, bool cloneSide, out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are skipped, which is why the native bounds must be taken
                // before hiding.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!cloneSide && !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Bounds rendererBounds = renderer.bounds;
                // This drops near-zero boxes, where the size vector is about 0.01 long or less.
                // For example, a size of (0.005, 0.005, 0.005) gives 0.000075 and is skipped.
                if (rendererBounds.size.sqrMagnitude <= 0.0001f)
                {
                    continue;
                }

                if (found)
                {
                    // Later boxes grow the first box into one box that covers them all.
                    bounds.Encapsulate(rendererBounds);
                }
                else
                {
                    bounds = rendererBounds;
                    found = true;
                }
            }

            // The method returns false when no renderer qualifies, and bounds is left at its
            // default.
            return found;
        }

        /// <summary>
        /// Loaded once per process; a failed load is not retried.
        /// </summary>
        private static GameObject LoadPrefab(out string report)
        {
            // The cache is checked before the flag, so a loaded prefab is still returned after
            // assetLoadAttempted has been set.
            if (cachedPrefab != null)
            {
                report = "Using cached " + GoldBananaPrefabAssetName + " prefab.";
                return cachedPrefab;
            }

            if (assetLoadAttempted)
            {
                report = GoldBananaPrefabAssetName + " prefab loading was already attempted and failed.";
                return null;
            }

            // The flag is set before the load, so an exception also counts as an attempt.
            assetLoadAttempted = true;
            try
            {
                cachedPrefab = RepoAssets.LoadAssetExact<GameObject>(GoldBananaPrefabAssetName);
                report = cachedPrefab == null
                    ? "Could not load " + GoldBananaPrefabAssetName + " from the RTI asset bundle rti_assets."
                    : "Loaded " + GoldBananaPrefabAssetName + " from the RTI asset bundle.";
            }
            catch (Exception ex)
            {
                report = "Failed to load " + GoldBananaPrefabAssetName + ": " + ex.Message;
            }

            // This is null when the asset was not found or the load threw.
            return cachedPrefab;
        }

        /// <summary>
        /// Keeps the native renderers hidden if another script turns them back on.
        /// </summary>
        private sealed class RtiGoldVisualReplacementMarker : MonoBehaviour
        {
            /// <summary>
            /// The empty default gives LateUpdate nothing to loop over until TryApply assigns the
            /// array.
            /// </summary>
            public Renderer[] HiddenRenderers = new Renderer[0];

            /// <summary>
            /// LateUpdate runs after every script's Update, so a renderer turned back on during
            /// Update is off again before rendering. Destroyed or null entries are skipped.
            /// </summary>
            private void LateUpdate()
            {
                foreach (Renderer renderer in HiddenRenderers)
                {
                    if (renderer != null && renderer.enabled)
                    {
                        renderer.enabled = false;
                    }
                }
            }
        }
    }
}
