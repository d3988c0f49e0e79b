/*
 * Swaps the visible body of a spawned gumball trap for a HypnoBanana model and gives the trap
 * random spin. The first overload proceeds only on the host or in singleplayer. The second
 * overload always attaches a rotation controller. Only when Banana Mode is on does it go further:
 * it loads the prefab, measures the native mesh bounds, hides the native meshes, then clones,
 * strips, centers and parents the banana visual. Two nested components keep the swap going
 * afterwards: a marker re-hides the native meshes every frame, and a controller spins the visual
 * and kicks the rigidbodies. The loaded prefab and its load report are static and shared by all
 * calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Host-side, cosmetic-only replacement for totally-not-trap gumballs when Banana Mode is enabled.
    ///
    /// The existing trap type remains named Gumball.
    /// This only swaps the spawned object's native visual mesh for the RTI HypnoBanana prefab.
    ///
    /// Important design notes:
    /// - The native totally-not-trap GameObject stays in place for hierarchy, collider, rigidbody,
    ///   lifetime, and trigger behavior.
    /// - HypnoBanana visual mesh is attached as a local clone under the native object.
    /// - The native renderer is kept disabled after setup.
    /// - If the visual prefab cannot be loaded, the gumball remains native.
    /// </summary>
    internal static class RtiHypnoBananaVisualReplacement
    {
        private const string HypnoBananaPrefabAssetName = "HypnoBanana";
        /// <summary>
        /// IsInsideHypnoBananaVisual recognises clones by this name. Renaming the clone, or a
        /// native child that happens to carry this name, changes which renderers get hidden or
        /// measured.
        /// </summary>
        private const string HypnoBananaVisualCloneName = "RTI HypnoBanana Visual";

        /// <summary>
        /// Spin speed range of the visual clone in degrees per second, drawn once per Initialize.
        /// At 60 degrees per second and 60 frames per second the visual turns 1 degree per frame.
        /// </summary>
        private const float HypnoBananaMinimumVisualSpinDegreesPerSecond = 30f;
        private const float HypnoBananaMaximumVisualSpinDegreesPerSecond = 75f;

        /// <summary>
        /// Torque magnitude range, drawn once per Initialize and reused for every kick until the
        /// next Initialize.
        /// </summary>
        private const float HypnoBananaMinimumTorqueStrength = 0.4f;
        private const float HypnoBananaMaximumTorqueStrength = 1.3f;

        /// <summary>
        /// Angular velocity added per kick, in radians per second, because it is added straight to
        /// Rigidbody.angularVelocity.
        /// </summary>
        private const float HypnoBananaMinimumAngularVelocityKick = 0.15f;
        private const float HypnoBananaMaximumAngularVelocityKick = 0.65f;

        /// <summary>
        /// Set before the load is tried, so a failed load is never retried during the run; later
        /// calls return the stored failure report.
        /// </summary>
        private static bool assetLoadAttempted;
        private static GameObject cachedPrefab;
        private static string cachedLoadReport = "";

        /// <summary>
        /// Reads Banana Mode from RtiHypnosisEventOptions only after the host check passes; the
        /// overload below has no host check and takes the flag from its caller.
        /// </summary>
        public static bool TryApplyToSpawnedGumball(GameObject spawnedObject, out string report)
        {
            // Clients return here before anything is attached, including the rotation controller.
            if (!RtiHostAuthoritativeModeSettings.IsHostOrSingleplayer())
            {
                report = "Hypnosis Banana Mode visual replacement requires host-authoritative settings. " +
                         "Client-local Banana Mode was ignored.";
                return false;
            }

            return TryApplyToSpawnedGumball(spawnedObject, RtiHypnosisEventOptions.BananaModeEnabled, out report);
        }

        /// <summary>
        /// Returns true only when a banana visual is in place afterwards, either newly built or
        /// already present. The report describes the outcome in every case.
        /// </summary>
        public static bool TryApplyToSpawnedGumball(GameObject spawnedObject, bool bananaModeEnabled, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Hypnosis gumball rotation/replacement skipped because the spawned object was null.";
                return false;
            }

            // Always attach the custom rotation driver for Hypnosis gumball-type traps.
            bool rotationAttached = AttachRandomRotationController(
                spawnedObject,
                null);

            // The result is false even though rotation was attached, because false here means no
            // banana swap took place.
            if (!bananaModeEnabled)
            {
                report =
                    "Hypnosis gumball random rotational forces applied.\n" +
                    "    Object: " + spawnedObject.name + "\n" +
                    "    Native gumball random rotational forces attached: " + rotationAttached + "\n" +
                    "    HypnoBanana replacement skipped because Banana Mode is disabled.";

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogInfo(report);

                return false;
            }

            try
            {
                // The marker acts as an applied flag: a second call on the same object returns
                // true without cloning another visual.
                var existingMarker = spawnedObject.GetComponent<RtiHypnoBananaVisualReplacementMarker>();
                if (existingMarker != null)
                {
                    report = "HypnoBanana replacement was already applied.\n" +
                             "    Object: " + spawnedObject.name + "\n" +
                             "    Native gumball random rotational forces attached: " + rotationAttached;
                    return true;
                }

                // A failed load leaves every native renderer enabled, so the gumball keeps its own
                // look.
                GameObject visualPrefab = LoadHypnoBananaPrefab(out string loadReport);
                if (visualPrefab == null)
                {
                    report =
                        "HypnoBanana replacement skipped because the prefab could not be loaded.\n" +
                        "    Object: " + spawnedObject.name + "\n" +
                        "    Expected asset name: HypnoBanana\n" +
                        "    " + loadReport;

                    Plugin.Log.LogWarning(report);
                    return false;
                }

                // Bounds must be measured before DisableNativeMeshRenderers runs, because
                // TryBuildNativeVisualBounds skips disabled renderers and would find nothing
                // afterwards.
                bool hasNativeBounds = TryBuildNativeVisualBounds(spawnedObject, out Bounds nativeVisualBounds);

                var disabledRenderers = DisableNativeMeshRenderers(spawnedObject);

                // The clone starts without a parent, so its position and rotation below are set in
                // world space before it is attached.
                GameObject visualClone = UnityEngine.Object.Instantiate(visualPrefab);
                visualClone.name = HypnoBananaVisualCloneName;
                visualClone.SetActive(true);

                // Without usable mesh bounds, the clone falls back to the object's pivot.
                visualClone.transform.position = hasNativeBounds
                    ? nativeVisualBounds.center
                    : spawnedObject.transform.position;

                visualClone.transform.rotation = spawnedObject.transform.rotation;

                // Gives every child of the clone the native object's layer and strips its physics,
                // so the visual cannot collide with or push the physical trap.
                PrepareVisualOnlyClone(visualClone, spawnedObject.layer);

                // The banana prefab's pivot need not sit at its mesh center, so the clone is
                // shifted until its own renderer bounds are centered on the native bounds center.
                if (hasNativeBounds)
                    AlignVisualRendererBoundsCenter(visualClone, nativeVisualBounds.center);

                // worldPositionStays is true, so the world pose set above is kept and converted
                // into local values under the native object.
                visualClone.transform.SetParent(spawnedObject.transform, true);

                // The marker receives exactly the renderers disabled above, and only those are
                // re-hidden each frame.
                var marker = spawnedObject.AddComponent<RtiHypnoBananaVisualReplacementMarker>();
                marker.hideFlags = HideFlags.HideAndDontSave;
                marker.Initialize(disabledRenderers.ToArray());

                // Re-runs Initialize on the controller attached earlier, now with the visual
                // transform so the clone spins. Initialize draws new random values and applies
                // another immediate kick.
                bool rotationControllerAttached = AttachRandomRotationController(
                    spawnedObject,
                    visualClone.transform);

                report =
                    "HypnoBanana replacement applied.\n" +
                    "    Object: " + spawnedObject.name + "\n" +
                    "    Visual prefab asset: HypnoBanana\n" +
                    "    Visual clone: " + visualClone.name + "\n" +
                    "    Native bounds found: " + hasNativeBounds + "\n" +
                    "    Native bounds center: " + (hasNativeBounds ? nativeVisualBounds.center.ToString() : "none") + "\n" +
                    "    Disabled native mesh renderers: " + disabledRenderers.Count + "\n" +
                    "    Disabled visual colliders: " + CountDisabledColliders(visualClone) + "\n" +
                    "    Removed visual rigidbodies: " + CountRemovedRigidbodies(visualClone) + "\n" +
                    "    Native gumball random rotational forces attached: " + rotationAttached + "\n" +
                    "    HypnoBanana visual random rotation attached: " + rotationControllerAttached + "\n" +
                    "    Visual local position: " + visualClone.transform.localPosition + "\n" +
                    "    Visual local rotation: " + visualClone.transform.localEulerAngles + "\n" +
                    "    Visual local scale: " + visualClone.transform.localScale + "\n" +
                    "    Asset load report: " + loadReport;

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogInfo(report);

                return true;
            }
            catch (Exception ex)
            {
                // An exception after DisableNativeMeshRenderers leaves those renderers as they
                // are; this path only builds the report and returns false.
                report =
                    "HypnoBanana replacement failed.\n" +
                    "    Object: " + (spawnedObject == null ? "null" : spawnedObject.name) + "\n" +
                    "    Reason: " + ex.Message;

                Plugin.Log.LogWarning(report);
                return false;
            }
        }

        /// <summary>
        /// Reuses an existing controller on the object instead of adding a second one, and always
        /// re-runs Initialize, so each call replaces the visual target and redraws the random
        /// values. Returns false only for a null object or an exception.
        /// </summary>
        private static bool AttachRandomRotationController(
            GameObject spawnedObject,
            Transform visualTransform)
        {
            if (spawnedObject == null)
                return false;

            try
            {
                RtiHypnoBananaRandomRotationController controller =
                    spawnedObject.GetComponent<RtiHypnoBananaRandomRotationController>();

                if (controller == null)
                {
                    controller = spawnedObject.AddComponent<RtiHypnoBananaRandomRotationController>();
                    controller.hideFlags = HideFlags.HideAndDontSave;
                }

                controller.Initialize(spawnedObject, visualTransform);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Failed to attach Hypnosis gumball random rotational force controller.\n" +
                    "    Object: " + spawnedObject.name + "\n" +
                    "    Reason: " + ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Returns the cached prefab when there is one; otherwise it tries the bundle load once.
        /// Success and failure both store a report in cachedLoadReport, which later calls repeat.
        /// </summary>
        private static GameObject LoadHypnoBananaPrefab(out string report)
        {
            report = "";

            if (cachedPrefab != null)
            {
                report = "Using cached HypnoBanana prefab.\n" +
                         "    Previous load report: " + cachedLoadReport;
                return cachedPrefab;
            }

            if (assetLoadAttempted)
            {
                report = string.IsNullOrWhiteSpace(cachedLoadReport)
                    ? "HypnoBanana prefab loading was already attempted and did not produce a usable prefab."
                    : cachedLoadReport;
                return null;
            }

            assetLoadAttempted = true;

            try
            {
                // A null result and a thrown exception are both treated as not loaded, and both
                // leave assetLoadAttempted set.
                cachedPrefab = RepoAssets.LoadAssetExact<GameObject>(HypnoBananaPrefabAssetName);

                if (cachedPrefab == null)
                {
                    cachedLoadReport =
                        "Could not load exact GameObject prefab asset from the RTI asset bundle.\n" +
                        "    Expected asset name: " + HypnoBananaPrefabAssetName + "\n" +
                        "    Expected bundle file: rti_assets";

                    report = cachedLoadReport;
                    return null;
                }

                cachedLoadReport =
                    "Loaded HypnoBanana prefab from RTI asset bundle.\n" +
                    "    Asset name: " + HypnoBananaPrefabAssetName + "\n" +
                    "    Prefab name: " + cachedPrefab.name;

                report = cachedLoadReport;
                return cachedPrefab;
            }
            catch (Exception ex)
            {
                cachedLoadReport =
                    "Failed to load HypnoBanana prefab.\n" +
                    "    Expected asset name: " + HypnoBananaPrefabAssetName + "\n" +
                    "    Reason: " + ex.Message;

                report = cachedLoadReport;
                return null;
            }
        }

        /// <summary>
        /// Unions the world-space bounds of the active, enabled mesh renderers under the object,
        /// skipping helper effects and near-zero sizes. Returns false if no renderer qualifies.
        /// </summary>
        private static bool TryBuildNativeVisualBounds(GameObject spawnedObject, out Bounds bounds)
        {
            bounds = default;

            if (spawnedObject == null)
                return false;

            Renderer[] renderers = spawnedObject.GetComponentsInChildren<Renderer>(true);
            bool found = false;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                // Only real native mesh visuals should define the visible replacement position.
                // Particle systems, trails, lines, lights, and vfx can have bounds far away from
                // the actual gumball mesh and would pull the HypnoBanana visual away from the
                // physical object.
                if (ShouldIgnoreRendererForNativeVisualBounds(renderer))
                    continue;

                Bounds rendererBounds = renderer.bounds;

                // A threshold of 0.0001 on sqrMagnitude means a size vector of length 0.01. Bounds
                // of size (0.005, 0.005, 0.005) have sqrMagnitude 0.000075 and are skipped, so a
                // collapsed mesh cannot stretch the union toward its own position.
                if (rendererBounds.size.sqrMagnitude <= 0.0001f)
                    continue;

                if (!found)
                {
                    bounds = rendererBounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(rendererBounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Same union as TryBuildNativeVisualBounds, but with no filtering by renderer type or
        /// name, so every active, enabled renderer in the banana clone counts.
        /// </summary>
        private static bool TryBuildVisualBounds(GameObject visualObject, out Bounds bounds)
        {
            bounds = default;

            if (visualObject == null)
                return false;

            Renderer[] renderers = visualObject.GetComponentsInChildren<Renderer>(true);
            bool found = false;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                Bounds rendererBounds = renderer.bounds;

                if (rendererBounds.size.sqrMagnitude <= 0.0001f)
                    continue;

                if (!found)
                {
                    bounds = rendererBounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(rendererBounds);
                }
            }

            return found;
        }

        private static void AlignVisualRendererBoundsCenter(GameObject visualObject, Vector3 targetCenter)
        {
            if (visualObject == null)
                return;

            if (!TryBuildVisualBounds(visualObject, out Bounds visualBounds))
                return;

            // For a target center (1, 2, 3) and a clone bounds center (1, 2.5, 3), the offset is
            // (0, -0.5, 0), which moves the whole clone down half a unit.
            Vector3 offset = targetCenter - visualBounds.center;
            visualObject.transform.position += offset;
        }

        /// <summary>
        /// Disables only enabled MeshRenderer and SkinnedMeshRenderer components that are neither
        /// part of a banana clone nor named like helper effects. The disabled renderers are
        /// returned so the marker can keep them off. Renderers on inactive children are included
        /// because of the true flag.
        /// </summary>
        private static List<Renderer> DisableNativeMeshRenderers(GameObject spawnedObject)
        {
            var disabled = new List<Renderer>();

            if (spawnedObject == null)
                return disabled;

            Renderer[] renderers = spawnedObject.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                // Renderers under a clone are skipped, so an existing banana visual is never
                // hidden along with the native body.
                if (IsInsideHypnoBananaVisual(renderer.transform))
                    continue;

                // Keep native particle/trail/light/vfx renderers visible.
                // Only hide real mesh renderers that make up the native gumball visual.
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                    continue;

                if (ShouldKeepNativeRendererVisible(renderer))
                    continue;

                renderer.enabled = false;
                disabled.Add(renderer);
            }

            return disabled;
        }

        private static void PrepareVisualOnlyClone(GameObject visualObject, int layer)
        {
            if (visualObject == null)
                return;

            SetLayerRecursively(visualObject, layer);

            Collider[] colliders = visualObject.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                    continue;

                collider.enabled = false;
                // Each collider is both disabled and made a trigger, so a collider that gets
                // re-enabled still produces no solid contacts.
                collider.isTrigger = true;
            }

            Rigidbody[] rigidbodies = visualObject.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                    continue;

                // Destroy is deferred by Unity until the end of the frame, so these components
                // still exist for the rest of the current call.
                UnityEngine.Object.Destroy(rigidbody);
            }
        }

        /// <summary>
        /// Counts every disabled collider in the clone, including any that the prefab already had
        /// disabled.
        /// </summary>
        private static int CountDisabledColliders(GameObject visualObject)
        {
            if (visualObject == null)
                return 0;

            Collider[] colliders = visualObject.GetComponentsInChildren<Collider>(true);
            int count = 0;

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                    continue;

                if (!collider.enabled)
                    count++;
            }

            return count;
        }

        private static int CountRemovedRigidbodies(GameObject visualObject)
        {
            if (visualObject == null)
                return 0;

            // Destroy() is deferred, so the rigidbodies scheduled for removal are still found here.
            Rigidbody[] rigidbodies = visualObject.GetComponentsInChildren<Rigidbody>(true);
            return rigidbodies == null ? 0 : rigidbodies.Length;
        }

        /// <summary>
        /// Decides which renderers must not define the native visual bounds.
        ///
        /// The native totally-not-trap prefab is not model-only. It includes purely visual
        /// helper renderers such as spiral line renderers. Those should remain visible even
        /// when Banana Mode is enabled and should not move the replacement visual.
        /// </summary>
        private static bool ShouldIgnoreRendererForNativeVisualBounds(Renderer renderer)
        {
            if (renderer == null)
                return true;

            // Only native mesh renderers should drive the HypnoBanana replacement position.
            // Effects, trails, lights, particles, and line renderers should stay visible if
            // they are native, but they should not influence the replacement visual anchor.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                return true;

            if (IsInsideHypnoBananaVisual(renderer.transform))
                return true;

            // Also reject known helper visual names even if they happen to use a MeshRenderer/
            // SkinnedMeshRenderer, because native gumball helper effects can be meshes too.
            if (ShouldKeepNativeRendererVisible(renderer))
                return true;

            return false;
        }

        /// <summary>
        /// Matching is by substring and ignores case, so a renderer counts as a helper when any of
        /// the listed fragments appears anywhere in its name.
        /// </summary>
        private static bool ShouldKeepNativeRendererVisible(Renderer renderer)
        {
            if (renderer == null)
                return false;

            // Keep native helper visual renderers visible.
            // Only the native body/main mesh should be hidden and replaced.
            //
            // This uses names only because those particular objects are generally not render mesh bodies.
            // That heuristic is acceptable for cosmetic helper VFX.

            string rendererName = renderer.name ?? "";
            string objectName = renderer.gameObject == null
                ? ""
                : (renderer.gameObject.name ?? "");

            return ContainsAnyIgnoredVisualName(rendererName) ||
                   ContainsAnyIgnoredVisualName(objectName);
        }

        /// <summary>
        /// "SpiralLine" matches on "spiral", and any name containing "vfx" already contains "fx".
        /// Names such as "Outline" or "Flight" also match, which keeps those meshes visible and out
        /// of the bounds.
        /// </summary>
        private static bool ContainsAnyIgnoredVisualName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.IndexOf("line", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("spiral", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("fx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Walks up through every parent and returns true when the transform itself or any ancestor
        /// has the clone's name.
        /// </summary>
        private static bool IsInsideHypnoBananaVisual(Transform transform)
        {
            Transform current = transform;

            while (current != null)
            {
                if (string.Equals(current.name, HypnoBananaVisualCloneName, StringComparison.OrdinalIgnoreCase))
                    return true;

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Depth-first recursion over all descendants, using one stack frame per level of the
        /// hierarchy.
        /// </summary>
        private static void SetLayerRecursively(GameObject gameObject, int layer)
        {
            if (gameObject == null)
                return;

            gameObject.layer = layer;

            Transform transform = gameObject.transform;

            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == null)
                    continue;

                SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Marker used to keep native gumball renderers hidden.
        /// </summary>
        private sealed class RtiHypnoBananaVisualReplacementMarker : MonoBehaviour
        {
            /// <summary>
            /// Starts as an empty array, so LateUpdate has nothing to do until Initialize runs.
            /// </summary>
            private Renderer[] nativeRenderers = new Renderer[0];

            public void Initialize(Renderer[] renderersToKeepHidden)
            {
                nativeRenderers = renderersToKeepHidden ?? new Renderer[0];
            }

            /// <summary>
            /// Runs after Update each frame, so renderers that other code re-enabled during Update
            /// are switched off again before rendering. Destroyed renderers compare equal to null
            /// and are skipped.
            /// </summary>
            private void LateUpdate()
            {
                if (nativeRenderers == null)
                    return;

                for (int i = 0; i < nativeRenderers.Length; i++)
                {
                    Renderer renderer = nativeRenderers[i];
                    if (renderer == null)
                        continue;

                    if (renderer.enabled)
                        renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Spins the optional visual transform at a fixed random rate, and at random intervals of
        /// 0.18 to 0.45 seconds adds random spin to each non-kinematic rigidbody found under the
        /// object.
        /// </summary>
        private sealed class RtiHypnoBananaRandomRotationController : MonoBehaviour
        {
            private Transform visualTransform;
            private Rigidbody[] targetRigidbodies = new Rigidbody[0];
            private Vector3 visualLocalAngularVelocity;
            private float torqueStrength;
            private float nextTorqueTime;

            public void Initialize(GameObject spawnedObject, Transform visualTransform)
            {
                this.visualTransform = visualTransform;
                // The rigidbody list is captured once, so rigidbodies added later are not kicked.
                // Clone rigidbodies already scheduled for destruction are still found at this
                // point, and are skipped once they compare equal to null.
                this.targetRigidbodies = spawnedObject == null
                    ? new Rigidbody[0]
                    : spawnedObject.GetComponentsInChildren<Rigidbody>(true);

                // A random unit axis scaled by a speed between 30 and 75 gives the per-axis Euler
                // rate in degrees per second that Rotate uses.
                visualLocalAngularVelocity = UnityEngine.Random.onUnitSphere *
                                             UnityEngine.Random.Range(
                                                 HypnoBananaMinimumVisualSpinDegreesPerSecond,
                                                 HypnoBananaMaximumVisualSpinDegreesPerSecond);

                torqueStrength = UnityEngine.Random.Range(
                    HypnoBananaMinimumTorqueStrength,
                    HypnoBananaMaximumTorqueStrength);

                // Setting the next kick time to now makes the first Update apply a kick as well,
                // right after the immediate one below.
                nextTorqueTime = Time.time;

                // The initial kick uses VelocityChange, so torqueStrength acts as an instant
                // change in angular velocity that ignores mass.
                ApplyRandomTorqueKick(true);
            }

            private void Update()
            {
                // Rotates in the visual's own space, on top of whatever rotation it inherits from
                // the physical parent.
                if (visualTransform != null)
                    visualTransform.Rotate(visualLocalAngularVelocity * Time.deltaTime, Space.Self);

                if (Time.time < nextTorqueTime)
                    return;

                // Each interval is drawn anew, giving an irregular pace of roughly two to five
                // kicks per second.
                nextTorqueTime = Time.time + UnityEngine.Random.Range(0.18f, 0.45f);
                ApplyRandomTorqueKick(false);
            }

            private void ApplyRandomTorqueKick(bool immediate)
            {
                if (targetRigidbodies == null)
                    return;

                for (int i = 0; i < targetRigidbodies.Length; i++)
                {
                    Rigidbody rigidbody = targetRigidbodies[i];
                    // Kinematic bodies are skipped because forces and angular velocity changes do
                    // not move them.
                    if (rigidbody == null || rigidbody.isKinematic)
                        continue;

                    try
                    {
                        Vector3 angularVelocityKick = UnityEngine.Random.onUnitSphere *
                                                      UnityEngine.Random.Range(
                                                          HypnoBananaMinimumAngularVelocityKick,
                                                          HypnoBananaMaximumAngularVelocityKick);

                        // Each body gets its own random axis and size of kick, plus a torque along
                        // another random axis. Later kicks use Acceleration, which ignores mass
                        // and is scaled by the fixed timestep, so each one is much gentler than
                        // the first.
                        rigidbody.angularVelocity += angularVelocityKick;
                        rigidbody.AddTorque(
                            UnityEngine.Random.onUnitSphere * torqueStrength,
                            immediate ? ForceMode.VelocityChange : ForceMode.Acceleration);
                    }
                    catch
                    {
                        // Native object/rigidbody may have been destroyed during event cleanup.
                    }
                }
            }
        }
    }
}
