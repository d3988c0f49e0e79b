/*
 * Preloads and touches the assets that trigger events use, once per playable scene, and spreads
 * the work over many frames so that the first use of an asset costs less. StartWatcher launches
 * one polling coroutine. When the playable-level gate reports a new scene, the coroutine waits a
 * short delay and then runs the warmup sequence once. The sequence runs other managers' prewarm
 * hooks, loads fixed named assets, and resolves each enabled event's prefab. For each prefab it
 * instantiates, reads over and destroys a hidden inactive clone. Two static sets remember what has
 * been warmed so that repeats are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    internal static class RtiEventAssetWarmupManager
    {
        /// <summary>
        /// Real-time delay between a new scene first reporting ready and the start of its warmup.
        /// </summary>
        private const float InitialDelaySeconds = 1.50f;
        /// <summary>
        /// Real-time pause after each asset in both loops. The 39 names below alone add at least
        /// 3.12 seconds.
        /// </summary>
        private const float PerAssetDelaySeconds = 0.08f;
        /// <summary>
        /// The clone is parked far below the level for the short time it exists.
        /// </summary>
        private const float WarmupObjectHiddenY = -10000f;

        /// <summary>
        /// Each name is loaded with RepoAssets.LoadAssetExact. A name that does not load is counted
        /// as attempted but not loaded, and the sequence carries on.
        /// </summary>
        private static readonly string[] RtiAssetNames =
        {
            "RTI_TimezonesIntersection",
            "RTI_TetherIntersection",
            "RTI_TetherIntersectionMaterial",
            "RTI_TimezonesIntersectionMaterial",
            "RTI_Invis",
            "RTI_GreenOutline",
            "RTI_WhiteOutline",
            "RTI_YellowOutline",
            "RTI_RedOutline",
            "RTI_RedOutlineTop",
            "RTI_RedOutlineBottomFast",
            "RTI_RedOutlineTopFast",
            "ArrowLeft",
            "ArrowRight",
            "RTI_Discombobulate_CursorArrow_Scanlines",
            "RTI_StatusEffect_Scanlines",
            "RTI_BuffIcon_Celerity",
            "RTI_BuffIcon_Cloudstrider",
            "RTI_BuffIcon_Invisibility",
            "RTI_BuffIcon_Protein",
            "RTI_DebuffIcon_GrenadePoop",
            "RTI_DebuffIcon_Hunted",
            "RTI_DebuffIcon_Moshpit",
            "RTI_DebuffIcon_PlayerSpeed",
            "RTI_DebuffIcon_Tether",
            "RTI_FullscreenOverlay_ProteinUpper",
            "RTI_FullscreenOverlay_CloudLowerLeft",
            "RTI_FullscreenOverlay_CloudLowerRight",
            "RTI_FullscreenOverlay_EnergyLeft",
            "RTI_GoldBananaVisual",
            "RTI_GoldBananaMesh",
            "RTI_GoldBananaMaterial",
            "HypnoBanana",
            "RTI_BananaSong_01",
            "RTI_BananaSong_02",
            "RTI_BananaSong_03",
            "RTI_BananaSong_04",
            "RTI_BananaSong_05",
            "RTI_TwitchIcon"
        };

        /// <summary>
        /// Resource paths already warmed, compared without regard to case and kept for the life of
        /// the process. A path is removed again when its prefab cannot be loaded, so a later pass
        /// can retry it.
        /// </summary>
        private static readonly HashSet<string> WarmedResourcePaths =
           new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Instance ids of prefabs already cloned, kept across scenes. An id is removed again when
        /// cloning fails.
        /// </summary>
        private static readonly HashSet<int> WarmedPrefabInstanceIds =
            new HashSet<int>();

        /// <summary>
        /// Set once by StartWatcher. Nothing in this class clears it, so at most one watcher
        /// coroutine is started.
        /// </summary>
        private static bool watcherStarted;
        private static string lastSceneName = "";
        /// <summary>
        /// Real-time moment after which the current scene's warmup may start.
        /// </summary>
        private static float sceneReadyAtRealtime;
        /// <summary>
        /// True after the sequence has run for lastSceneName. Cleared when the gate reports not
        /// ready or a new scene name appears.
        /// </summary>
        private static bool currentSceneWarmupCompleted;

        /// <summary>
        /// Only the first call starts the coroutine; later calls return at once.
        /// </summary>
        public static void StartWatcher()
        {
            if (watcherStarted)
                return;

            watcherStarted = true;
            MainThreadDispatcher.StartRoutine(WarmupWatcherCoroutine());
        }

        private static IEnumerator WarmupWatcherCoroutine()
        {
            while (true)
            {
                // Real-time waits keep the half-second polling independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(0.50f);

                string sceneName;
                if (!IsWarmupStateReady(out sceneName))
                {
                    // lastSceneName is kept here. If the same scene becomes ready again after a
                    // gap, the old ready time still applies and warmup reruns without a fresh
                    // delay.
                    currentSceneWarmupCompleted = false;
                    continue;
                }

                // A new name restarts the delay. Ready first seen at t=100 means warmup starts at
                // the first poll at or after t=101.5.
                if (!string.Equals(sceneName, lastSceneName, StringComparison.OrdinalIgnoreCase))
                {
                    lastSceneName = sceneName;
                    sceneReadyAtRealtime = Time.realtimeSinceStartup + InitialDelaySeconds;
                    currentSceneWarmupCompleted = false;
                }

                if (currentSceneWarmupCompleted || Time.realtimeSinceStartup < sceneReadyAtRealtime)
                    continue;

                // The outer loop waits for the nested sequence to finish. Completion is marked
                // even if the sequence exited early on a scene change; the next poll then sees the
                // new name or a not-ready state and clears the flag.
                yield return WarmupCurrentEventSetCoroutine(sceneName);
                currentSceneWarmupCompleted = true;
            }
        }

        /// <summary>
        /// Runs the five prewarm hooks one frame apart, then the named assets, then the enabled
        /// event prefabs. Both loops stop silently, with no summary log and no notification, as
        /// soon as the scene changes or the gate stops reporting ready.
        /// RtiEventSelectionSnapshotManager is notified only after a full pass.
        /// </summary>
        private static IEnumerator WarmupCurrentEventSetCoroutine(string sceneName)
        {
            int rtiAssetAttemptCount = 0;
            int rtiAssetLoadedCount = 0;
            int eventAssetAttemptCount = 0;
            int eventAssetResolvedCount = 0;
            int prefabWarmCount = 0;

            // These local warmups do not spawn networked objects and keep cached resources
            // ready before the first trigger fires.
            RepoAssets.PrewarmAssetPathIndex();
            // One frame between each hook keeps their costs from landing in the same frame.
            yield return null;

            RtiTriggerSfxManager.PrewarmResources();
            yield return null;

            RtiTeleportPresentation.PrewarmResources();
            yield return null;

            RtiTetherManager.PrewarmResources();
            yield return null;

            RtiTimezonesManager.PrewarmResources();
            yield return null;

            foreach (string assetName in RtiAssetNames)
            {
                // Leaving here skips everything after the loop, including the completion
                // notification.
                if (!IsSameWarmupScene(sceneName))
                    yield break;

                rtiAssetAttemptCount++;

                UnityEngine.Object asset = RepoAssets.LoadAssetExact<UnityEngine.Object>(assetName);
                if (asset != null)
                {
                    rtiAssetLoadedCount++;
                    // TouchAsset picks the warmup by asset type; GameObjects go through the same
                    // prefab cloning as the event prefabs below.
                    TouchAsset(asset);
                }

                // Very small per-frame budget. This intentionally spreads the first-use cost
                // over the warmup sequence instead of doing one large visible hitch.
                yield return new WaitForSecondsRealtime(PerAssetDelaySeconds);
            }

            foreach (EventDefinition eventDefinition in EventRegistry.Events)
            {
                if (!IsSameWarmupScene(sceneName))
                    yield break;

                // Skipped events are not counted, and because of continue they do not incur the
                // per-asset pause either.
                if (eventDefinition == null || !eventDefinition.Enabled || string.IsNullOrWhiteSpace(eventDefinition.AssetName))
                    continue;

                eventAssetAttemptCount++;

                PrefabRef prefabRef;
                if (TryResolveEventPrefab(eventDefinition, out prefabRef))
                {
                    eventAssetResolvedCount++;

                    // Only the command "eventstaff" (in any letter case) also gets its placement
                    // bounds cached. A failure there is logged as a warning, and the prefab is
                    // still warmed.
                    if (string.Equals(eventDefinition.Command, "eventstaff", StringComparison.OrdinalIgnoreCase))
                    {
                        string staffBoundsReport;
                        if (!RtiStaffSpawnPlacement.TryCache(prefabRef, out staffBoundsReport))
                            Plugin.Log.LogWarning("Magical Mishap bounds preparation failed: " + staffBoundsReport);
                    }

                    bool newlyWarmed;
                    // Counts only clones made in this pass. A prefab already warmed returns true
                    // with newlyWarmed false, so it is not counted.
                    if (TryWarmPrefabRef(prefabRef, out newlyWarmed) && newlyWarmed)
                        prefabWarmCount++;
                }

                yield return new WaitForSecondsRealtime(PerAssetDelaySeconds);
            }

            // Prints loaded and resolved counts against attempts, such as "RTI assets loaded:
            // 37/39" when two names failed to load.
            Plugin.Log.LogInfo(
                "RTI event asset warmup completed for " + sceneName +
                ". RTI assets loaded: " + rtiAssetLoadedCount + "/" + rtiAssetAttemptCount +
                "; event assets resolved: " + eventAssetResolvedCount + "/" + eventAssetAttemptCount +
                "; newly cloned prefabs: " + prefabWarmCount + ".");

            RtiEventSelectionSnapshotManager.NotifyEventAssetWarmupCompleted();
        }

        /// <summary>
        /// ItemRing and GridItem events look only among items, and ValuableRing events only among
        /// valuables. Any other kind tries items first, then valuables. The asset name is trimmed
        /// before lookup.
        /// </summary>
        private static bool TryResolveEventPrefab(EventDefinition eventDefinition, out PrefabRef prefabRef)
        {
            prefabRef = null;

            if (eventDefinition == null || string.IsNullOrWhiteSpace(eventDefinition.AssetName))
                return false;

            string assetName = eventDefinition.AssetName.Trim();
            if (eventDefinition.SpawnKind == EventSpawnKind.ItemRing || eventDefinition.SpawnKind == EventSpawnKind.GridItem)
                return TryResolveItemPrefabRef(assetName, out prefabRef);
            if (eventDefinition.SpawnKind == EventSpawnKind.ValuableRing)
                return RepoEventAssetResolver.TryGetValuableByName(assetName, out prefabRef);

            if (TryResolveItemPrefabRef(assetName, out prefabRef))
                return true;

            return RepoEventAssetResolver.TryGetValuableByName(assetName, out prefabRef);
        }

        /// <summary>
        /// Fails when the item is unknown or has no prefab reference, leaving prefabRef null.
        /// </summary>
        private static bool TryResolveItemPrefabRef(string assetName, out PrefabRef prefabRef)
        {
            prefabRef = null;

            Item item;
            if (!RepoEventAssetResolver.TryGetItemByName(assetName, out item) || item == null || item.prefab == null)
                return false;

            prefabRef = item.prefab;
            return true;
        }

        /// <summary>
        /// Deduplicates by resource path first. A path already recorded returns true with
        /// newlyWarmed false, without loading anything. A new path is recorded before loading and
        /// removed again if no prefab is obtained. The prefab comes from Resources.Load on the
        /// path, falling back to prefabRef.Prefab. An empty path skips the path set, so
        /// deduplication then rests only on the instance id in TryWarmPrefab.
        /// </summary>
        private static bool TryWarmPrefabRef(PrefabRef prefabRef, out bool newlyWarmed)
        {
            newlyWarmed = false;

            if (prefabRef == null)
                return false;

            string resourcePath = "";
            try
            {
                resourcePath = prefabRef.ResourcePath ?? "";
            }
            catch
            {
                resourcePath = "";
            }

            // HashSet.Add returns false for a path that is already present, which marks it as
            // warmed earlier.
            if (!string.IsNullOrWhiteSpace(resourcePath) && !WarmedResourcePaths.Add(resourcePath))
                return true;

            GameObject prefab = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(resourcePath))
                    prefab = Resources.Load<GameObject>(resourcePath);
            }
            catch
            {
                prefab = null;
            }

            if (prefab == null)
            {
                try
                {
                    prefab = prefabRef.Prefab;
                }
                catch
                {
                    prefab = null;
                }
            }

            if (prefab == null)
            {
                // Releasing the path lets a later scene's pass try this prefab again.
                if (!string.IsNullOrWhiteSpace(resourcePath))
                    WarmedResourcePaths.Remove(resourcePath);

                return false;
            }

            return TryWarmPrefab(prefab, out newlyWarmed);
        }

        /// <summary>
        /// Returns false for objects that belong to a loaded scene and true for ids already warmed.
        /// Otherwise it reserves the id, clones the prefab while the source is deactivated,
        /// reactivates the source, hides and touches the clone, and destroys it. The id is released
        /// again on any failure so that a later pass can retry.
        /// </summary>
        private static bool TryWarmPrefab(GameObject prefab, out bool newlyWarmed)
        {
            newlyWarmed = false;

            if (prefab == null)
                return false;

            // The id is read before the scene check so that the same value is used for the
            // reservation and for any later release.
            int id = prefab.GetInstanceID();

            // Skip scene instances/networked world objects. We only want prefab assets.
            try
            {
                if (prefab.scene.IsValid())
                    return false;
            }
            catch
            {
                return false;
            }

            if (!WarmedPrefabInstanceIds.Add(id))
                return true;

            GameObject clone = null;
            bool prefabWasActive = false;
            bool deactivatedPrefab = false;

            try
            {
                // Do NOT leave the source prefab deactivated; it is reactivated right after cloning.
                try
                {
                    prefabWasActive = prefab.activeSelf;
                    if (prefabWasActive)
                    {
                        prefab.SetActive(false);
                        deactivatedPrefab = true;
                    }

                    // Cloning an inactive source yields an inactive clone, so Awake and OnEnable
                    // on the clone's components do not run.
                    clone = UnityEngine.Object.Instantiate(prefab);
                }
                catch
                {
                    clone = null;
                }
                finally
                {
                    // Running in finally restores the source's active state even when Instantiate
                    // throws.
                    if (deactivatedPrefab && prefab != null)
                    {
                        try { prefab.SetActive(true); }
                        catch { }
                    }
                }

                if (clone == null)
                {
                    WarmedPrefabInstanceIds.Remove(id);
                    return false;
                }

                clone.name = "RTI Event Asset Warmup - " + prefab.name;
                // Keeps the temporary clone out of the hierarchy and out of saving.
                clone.hideFlags = HideFlags.HideAndDontSave;
                clone.transform.position = new Vector3(0f, WarmupObjectHiddenY, 0f);

                if (clone.activeSelf)
                    clone.SetActive(false);

                // TouchPrefab searches with includeInactive, which is needed because the clone is
                // inactive.
                TouchPrefab(clone);
                newlyWarmed = true;
                return true;
            }
            catch
            {
                WarmedPrefabInstanceIds.Remove(id);
                return false;
            }
            finally
            {
                // Runs on every path, including returns and exceptions. Unity defers Destroy to
                // the end of the frame, so the reads above ran on a live object.
                if (clone != null)
                    UnityEngine.Object.Destroy(clone);
            }
        }

        /// <summary>
        /// Handles the asset by its first matching type: GameObjects are cloned through
        /// TryWarmPrefab, and materials, audio clips and meshes use the shared touch helpers.
        /// Sprites, textures and shaders just have properties read. Passing values to GC.KeepAlive
        /// keeps those reads from being discarded. Other types are ignored.
        /// </summary>
        private static void TouchAsset(UnityEngine.Object asset)
        {
            if (asset == null)
                return;

            GameObject go = asset as GameObject;
            if (go != null)
            {
                bool unused;
                // Whether the prefab was newly warmed does not matter for the named assets.
                TryWarmPrefab(go, out unused);
                return;
            }

            Material material = asset as Material;
            if (material != null)
            {
                TouchMaterial(material);
                return;
            }

            AudioClip clip = asset as AudioClip;
            if (clip != null)
            {
                TouchAudioClip(clip);
                return;
            }

            Mesh mesh = asset as Mesh;
            if (mesh != null)
            {
                TouchMesh(mesh);
                return;
            }

            Sprite sprite = asset as Sprite;
            if (sprite != null)
            {
                GC.KeepAlive(sprite.texture);
                GC.KeepAlive(sprite.rect);
                return;
            }

            Texture texture = asset as Texture;
            if (texture != null)
            {
                GC.KeepAlive(texture.width);
                GC.KeepAlive(texture.height);
                return;
            }

            Shader shader = asset as Shader;
            if (shader != null)
            {
                GC.KeepAlive(shader.isSupported);
            }
        }

        /// <summary>
        /// Walks every component type of interest in the clone and all its children, reading
        /// materials, meshes, collider bounds, rigidbody settings, audio clips, particle limits and
        /// view ids.
        /// </summary>
        private static void TouchPrefab(GameObject prefab)
        {
            if (prefab == null)
                return;

            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            GC.KeepAlive(components.Length);

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // sharedMaterials is read rather than materials, so no per-renderer material
                // copies are created.
                Material[] materials = renderer.sharedMaterials;
                foreach (Material material in materials)
                    TouchMaterial(material);

                SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                if (skinnedRenderer != null)
                    TouchMesh(skinnedRenderer.sharedMesh);
            }

            MeshFilter[] meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter meshFilter in meshFilters)
            {
                if (meshFilter == null)
                    continue;

                TouchMesh(meshFilter.sharedMesh);
            }

            MeshCollider[] meshColliders = prefab.GetComponentsInChildren<MeshCollider>(true);
            foreach (MeshCollider meshCollider in meshColliders)
            {
                if (meshCollider == null)
                    continue;

                TouchMesh(meshCollider.sharedMesh);
            }

            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                    continue;

                GC.KeepAlive(collider.bounds);
            }

            Rigidbody[] rigidbodies = prefab.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                    continue;

                GC.KeepAlive(rigidbody.mass);
                GC.KeepAlive(rigidbody.isKinematic);
            }

            AudioSource[] audioSources = prefab.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                if (audioSource == null)
                    continue;

                TouchAudioClip(audioSource.clip);
            }

            ParticleSystem[] particleSystems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particleSystem in particleSystems)
            {
                if (particleSystem == null)
                    continue;

                GC.KeepAlive(particleSystem.main.maxParticles);
            }

            PhotonView[] photonViews = prefab.GetComponentsInChildren<PhotonView>(true);
            foreach (PhotonView photonView in photonViews)
            {
                if (photonView == null)
                    continue;

                GC.KeepAlive(photonView.ViewID);
            }
        }

        /// <summary>
        /// Reads the shader and pass count, and reads the main texture only when the material
        /// declares _MainTex. Any exception is swallowed so that one bad material does not stop the
        /// rest.
        /// </summary>
        private static void TouchMaterial(Material material)
        {
            if (material == null)
                return;

            try
            {
                GC.KeepAlive(material.shader);
                GC.KeepAlive(material.passCount);
                if (material.HasProperty("_MainTex"))
                    GC.KeepAlive(material.mainTexture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the clip's length and sample count, and starts loading its audio data if it is
        /// still unloaded. Clips that are loading or already loaded are left alone.
        /// </summary>
        private static void TouchAudioClip(AudioClip audioClip)
        {
            if (audioClip == null)
                return;

            try
            {
                GC.KeepAlive(audioClip.length);
                GC.KeepAlive(audioClip.samples);
                if (audioClip.loadState == AudioDataLoadState.Unloaded)
                    audioClip.LoadAudioData();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads vertex count, submesh count and bounds, swallowing any exception.
        /// </summary>
        private static void TouchMesh(Mesh mesh)
        {
            if (mesh == null)
                return;

            try
            {
                GC.KeepAlive(mesh.vertexCount);
                GC.KeepAlive(mesh.subMeshCount);
                GC.KeepAlive(mesh.bounds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// False when the gate is not ready; otherwise compares scene names without regard to case.
        /// </summary>
        private static bool IsSameWarmupScene(string sceneName)
        {
            string currentScene;
            if (!IsWarmupStateReady(out currentScene))
                return false;

            return string.Equals(currentScene, sceneName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps the playable-level gate and discards the network scene name it also reports.
        /// </summary>
        private static bool IsWarmupStateReady(out string sceneName)
        {
            string currentNetworkScene;
            return RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out sceneName, out currentNetworkScene);
        }
    }
}
