/*
 * Spawns a plaque prefab from a shared asset bundle, places it relative to a named truck interior
 * anchor (or at a fixed world pose when that anchor is absent), and turns a "Button" child into a
 * grab target that opens a browser link. A persistent coroutine started once by
 * StartAutoSpawnWatcher calls EnsureSpawned until the plaque exists, then periodically re-applies
 * placement and interaction setup. All paths share the static spawnedPlaque and cachedPrefab
 * fields, so only one plaque instance is tracked at a time. Grab callbacks come back through
 * TryOpenPlaqueLinkFromNativeInteraction or TryOpenPlaqueLink, which share one lock-guarded
 * frame-and-time window so that several callbacks for one grab open a single tab. The lower
 * helpers set tags, layers and colliders, or write members by reflection, and record every outcome
 * in report strings instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// RTI's van plaque manager.
    ///
    /// This version is intentionally self-contained:
    /// - no RTI config entries
    /// - hardcoded prefab and placement settings directly in this file
    ///
    /// It attempts to spawn the RTI plaque prefab from the shared RTI asset bundle, at either:
    /// - a hardcoded child placement under the calibrated truck interior back anchor, or
    /// - a hardcoded world placement as a fallback if the truck anchor is unavailable.
    ///
    /// It also sets up a static grab "Button" with a semi grab area, plus browser-link components
    /// so that grabbing the plaque opens the configured URL.
    /// </summary>
    internal static class RtiVanPlaqueManager
    {
        // ---------------------------------------------------------------------
        // HARD-CODED SETTINGS
        // ---------------------------------------------------------------------
        private const string DefaultAssetBundleFileName = "rti_assets";
        /// <summary>
        /// Must equal the prefab's asset name exactly, because LoadPlaquePrefab passes it to
        /// RepoAssets.LoadAssetExact and treats a null result as "not found".
        /// </summary>
        private const string DefaultPrefabAssetName = "Plaque_Prefab";
        /// <summary>
        /// Every spawned instance is renamed to this, so it is also the root segment of paths that
        /// GetTransformPath reports for anything under the plaque.
        /// </summary>
        private const string SpawnedObjectName = "RTI Van Plaque";
        private const string DefaultPlaqueUrl = "https://www.twitch.tv/example_streamer";

        /// <summary>
        /// Used only when no truck anchor is found. It is applied with no parent, so these are true
        /// world coordinates and the 0.4 scale is also the world scale.
        /// </summary>
        private static readonly Vector3 PlaqueWorldPosition = new Vector3(2.2253f, 2.3873f, -22.5111f);
        private static readonly Vector3 PlaqueWorldRotationEuler = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// Offset in the anchor's local space, so the anchor's own rotation and scale change where
        /// this lands in the world. The 180 degrees about Y turns the plaque to face opposite the
        /// anchor's forward axis.
        /// </summary>
        private static readonly Vector3 PlaqueTruckAnchorLocalPosition = new Vector3(6.3301f, 1.3773f, 2.2254f);
        private static readonly Vector3 PlaqueTruckAnchorLocalRotationEuler = new Vector3(0f, 180f, 0f);
        private const float PlaqueUniformScale = 0.4f;
        /// <summary>
        /// Compared only after NormalizePlaqueAnchorName, so case, spaces and punctuation do not
        /// matter: "Truck_Interior-Back" and this constant both become "truckinteriorback".
        /// </summary>
        private const string PrimaryTruckAnchorName = "truck interior back";

        /// <summary>
        /// These properties return the constants above unchanged. AssetBundleFileName appears only
        /// in report text; the load itself goes through RepoAssets by prefab name alone.
        /// </summary>
        private static string AssetBundleFileName => DefaultAssetBundleFileName;
        private static string PrefabAssetName => DefaultPrefabAssetName;
        private static string PlaqueUrl => DefaultPlaqueUrl;
        private static Vector3 HardcodedWorldPosition => PlaqueWorldPosition;
        private static Vector3 HardcodedWorldRotationEuler => PlaqueWorldRotationEuler;
        private static Vector3 TruckAnchorLocalPosition => PlaqueTruckAnchorLocalPosition;
        private static Vector3 TruckAnchorLocalRotationEuler => PlaqueTruckAnchorLocalRotationEuler;
        private static float HardcodedUniformScale => PlaqueUniformScale;

        /// <summary>
        /// Set on the first successful load and returned by later loads without touching the bundle
        /// again. Nothing in this class clears it.
        /// </summary>
        private static GameObject cachedPrefab;
        /// <summary>
        /// The single tracked plaque. Unity's overloaded == makes a destroyed object compare equal
        /// to null, so after a scene unload this reads as null, and the watcher then spawns a fresh
        /// plaque.
        /// </summary>
        private static GameObject spawnedPlaque;
        /// <summary>
        /// Guards StartAutoSpawnWatcher so only one watcher coroutine runs. Nothing in this class
        /// resets it.
        /// </summary>
        private static bool autoSpawnWatcherStarted;
        /// <summary>
        /// Makes the "prefab not found" warning log once. It is cleared again after a successful
        /// load.
        /// </summary>
        private static bool loadWarningLogged;
        /// <summary>
        /// Serialises the read-check-write of the two debounce fields below in
        /// TryClaimPlaqueOpenWindow.
        /// </summary>
        private static readonly object PlaqueOpenLock = new object();
        /// <summary>
        /// -1 never equals a real Time.frameCount, so the first open is not blocked by the
        /// same-frame check.
        /// </summary>
        private static int lastPlaqueOpenFrame = -1;
        private static float nextAllowedPlaqueOpenTime;
        /// <summary>
        /// After a link opens, further opens are refused for this many seconds of real time.
        /// </summary>
        private const float PlaqueOpenDebounceSeconds = 2.0f;

        // ---------------------------------------------------------------------
        // PUBLIC ENTRY POINTS
        // ---------------------------------------------------------------------
        public static void BindConfigs(ConfigFile config)
        {
            // Intentionally hardcoded. Kept this method so existing callers compile cleanly.
        }

        /// <summary>
        /// Starts the persistent spawn-and-maintain coroutine on the first call only. A later call
        /// does nothing, so only the first caller's reason ever appears in the watcher's log text.
        /// </summary>
        public static void StartAutoSpawnWatcher(string reason)
        {
            if (autoSpawnWatcherStarted)
                return;

            // The flag is set before the coroutine is handed to MainThreadDispatcher, so a second
            // call made during that hand-off still returns early.
            autoSpawnWatcherStarted = true;
            MainThreadDispatcher.StartRoutine(AutoSpawnWhenReady(reason));
        }

        /// <summary>
        /// Runs one spawn attempt and logs its report. Success is logged only when extended logging
        /// is on; failure is always logged as a warning, including the "scene not ready" case.
        /// </summary>
        public static void EnsureSpawnedFromTruckScreenText(object truckScreenTextInstance, string reason)
        {
            if (EnsureSpawned(reason, forceRefresh: false, out var report))
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogInfo(report);
            }
            else
            {
                Plugin.Log.LogWarning(report);
            }
        }

        /// <summary>
        /// Always delegates to EnsureSpawnedAtHardcodedWorldPosition. Despite that method's name,
        /// it prefers the truck anchor placement and uses the world pose only as a fallback.
        /// </summary>
        public static bool EnsureSpawned(string reason, bool forceRefresh, out string report)
        {
            report = "";

            return EnsureSpawnedAtHardcodedWorldPosition(forceRefresh, reason, out report);
        }

        /// <summary>
        /// Destroys the tracked plaque if there is one and clears the reference. A later
        /// EnsureSpawned call will then build a new instance and configure it again.
        /// </summary>
        public static void Despawn(string reason)
        {
            if (spawnedPlaque == null)
                return;

            try
            {
                // Unity defers Destroy to the end of the frame. Because the field below is cleared
                // at once, a spawn in the same frame (as forceRefresh does) creates a new instance
                // while the old one still briefly exists.
                UnityEngine.Object.Destroy(spawnedPlaque);
            }
            catch
            {
                // Ignore cleanup issues during scene transitions.
            }

            spawnedPlaque = null;

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                Plugin.Log.LogInfo("RTI van plaque despawned. Reason: " + reason);
        }

        /// <summary>
        /// Builds a multi-line snapshot of the hardcoded settings and cache state. The live
        /// transform lines are added only while a plaque exists.
        /// </summary>
        public static string BuildStatusReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("RTI Van Plaque status:");
            sb.AppendLine("  Settings Source: hardcoded calibrated truck-relative placement");
            sb.AppendLine("  Asset Bundle File Name: " + AssetBundleFileName);
            sb.AppendLine("  Prefab Asset Name: " + PrefabAssetName);
            sb.AppendLine("  Preferred Placement: truck-relative when anchor is available");
            sb.AppendLine("  Truck Anchor Name: " + PrimaryTruckAnchorName);
            sb.AppendLine("  Truck Anchor Local Position: " + TruckAnchorLocalPosition);
            sb.AppendLine("  Truck Anchor Local Rotation: " + TruckAnchorLocalRotationEuler);
            sb.AppendLine("  Fallback World Position: " + HardcodedWorldPosition);
            sb.AppendLine("  Fallback World Rotation: " + HardcodedWorldRotationEuler);
            sb.AppendLine("  Scale: " + HardcodedUniformScale.ToString("0.###"));
            sb.AppendLine("  Plaque URL: " + PlaqueUrl);
            sb.AppendLine("  Cached Prefab: " + (cachedPrefab == null ? "none" : cachedPrefab.name));
            sb.AppendLine("  Spawned Plaque: " + (spawnedPlaque == null ? "none" : spawnedPlaque.name));

            if (spawnedPlaque != null)
            {
                var t = spawnedPlaque.transform;
                sb.AppendLine("  Spawned Parent: " + (t.parent == null ? "none" : t.parent.name));
                sb.AppendLine("  Spawned World Position: " + t.position);
                sb.AppendLine("  Spawned World Rotation: " + t.rotation.eulerAngles);
                sb.AppendLine("  Spawned Local Scale: " + t.localScale);
            }

            // Drops the final line break that the last AppendLine added.
            return sb.ToString().TrimEnd();
        }

        // ---------------------------------------------------------------------
        // AUTO-SPAWN WATCHER
        // ---------------------------------------------------------------------
        private static IEnumerator AutoSpawnWhenReady(string reason)
        {
            // Counts every loop pass, not just failures. It is used both for the retry delay and
            // for log throttling, and it keeps rising after the plaque has spawned.
            int attempt = 0;

            // Never exits. The coroutine lives as long as its host, switching between spawning
            // while the plaque is missing and maintaining it once it exists.
            while (true)
            {
                attempt++;

                // Also true once a scene change has destroyed the plaque, so the watcher respawns
                // it in the next loaded run scene.
                if (spawnedPlaque == null)
                {
                    // Failed attempts are logged only on attempt 1 and on every 15th attempt (15,
                    // 30, 45...), and only with extended logging on, to keep the log quiet while
                    // waiting for a run scene.
                    if (EnsureSpawned(reason + " persistent auto-spawn watcher attempt " + attempt, forceRefresh: false, out var report))
                    {
                        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                            Plugin.Log.LogInfo(report);
                    }
                    else if (attempt == 1 || attempt % 15 == 0)
                    {
                        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "RTI van plaque persistent auto-spawn watcher has not spawned the plaque yet.\n" +
                                "  Attempt: " + attempt + "\n" +
                                "  Report: " + report);
                        }
                    }

                    // Polls quickly at first, then backs off. Attempts 1 to 5 each wait 1 s, so
                    // attempt 6 comes about 5 s in; from then on each wait is 15 s, so attempt 7
                    // comes about 20 s in.
                    yield return new WaitForSeconds(attempt <= 5 ? 1.0f : 15.0f);
                }
                else
                {
                    try
                    {
                        // Repair is done only when the plaque is not under the anchor or its link
                        // setup is incomplete. A plaque already in place is left untouched.
                        if (DoesSpawnedPlaqueNeedMaintenance(spawnedPlaque))
                        {
                            // If the anchor is still missing, this puts the plaque back at the
                            // world fallback pose. It therefore stays "in need of maintenance" and
                            // is re-placed every 15 s.
                            ApplyHardcodedWorldTransform(spawnedPlaque.transform);

                            // Interaction setup is repeated only when the root link or the grab
                            // handler is missing, or the link has no URL, so a healthy plaque is
                            // not reconfigured.
                            if (!HasUsablePlaqueInteraction(spawnedPlaque))
                                ConfigurePlaqueInteraction(spawnedPlaque);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup/maintenance exceptions caused by scene transitions.
                    }

                    // Maintenance checks run every 15 s. A destroyed plaque is therefore noticed
                    // within about 15 s, and the spawn branch then takes over.
                    yield return new WaitForSeconds(15.0f);
                }
            }
        }
        /// <summary>
        /// Returns true when the plaque exists but is not parented to a truck anchor, or when its
        /// link setup is unusable. A null plaque returns false, because respawning is the spawn
        /// branch's job.
        /// </summary>
        private static bool DoesSpawnedPlaqueNeedMaintenance(GameObject plaqueObject)
        {
            if (plaqueObject == null)
                return false;

            if (!IsPlaqueParentedToTruckAnchor(plaqueObject))
                return true;

            return !HasUsablePlaqueInteraction(plaqueObject);
        }

        /// <summary>
        /// Checks only the direct parent's name, matching either the exact normalized anchor name
        /// or any name that contains "truck", "interior" and "back". This mirrors the name tiers of
        /// ScoreTruckPlaqueAnchorCandidate but ignores path bonuses.
        /// </summary>
        private static bool IsPlaqueParentedToTruckAnchor(GameObject plaqueObject)
        {
            if (plaqueObject == null)
                return false;

            Transform parent = plaqueObject.transform.parent;
            if (parent == null)
                return false;

            string parentName = parent.name ?? "";
            string normalizedParent = NormalizePlaqueAnchorName(parentName);
            string normalizedTarget = NormalizePlaqueAnchorName(PrimaryTruckAnchorName);

            bool directPrimaryMatch =
                string.Equals(normalizedParent, normalizedTarget, StringComparison.OrdinalIgnoreCase);

            // Plain substring checks on the normalized name. For example, "Truck Interior Back
            // (1)" becomes "truckinteriorback1", fails the exact test, but passes here.
            bool softTruckBackMatch =
                normalizedParent.Contains("truck") &&
                normalizedParent.Contains("interior") &&
                normalizedParent.Contains("back");

            return directPrimaryMatch || softTruckBackMatch;
        }

        /// <summary>
        /// Usable means the root carries a browser link whose URL is set, and a grab handler exists
        /// somewhere under the plaque. Whether the handler points at that link is not checked.
        /// </summary>
        private static bool HasUsablePlaqueInteraction(GameObject plaqueObject)
        {
            if (plaqueObject == null)
                return false;

            RtiVanPlaqueBrowserLink browserLink = plaqueObject.GetComponent<RtiVanPlaqueBrowserLink>();
            if (browserLink == null || !browserLink.HasConfiguredUrl)
                return false;

            // The `true` argument includes inactive children. GetComponentInChildren also searches
            // the root itself.
            RtiVanPlaqueOpenLinkOnGrab grabClickHandler = plaqueObject.GetComponentInChildren<RtiVanPlaqueOpenLinkOnGrab>(true);
            if (grabClickHandler == null)
                return false;

            return true;
        }

        // ---------------------------------------------------------------------
        // SPAWNING
        // ---------------------------------------------------------------------
        private static bool EnsureSpawnedAtHardcodedWorldPosition(bool forceRefresh, string reason, out string report)
        {
            // The single spawn routine. It gates on scene readiness, then either refreshes the
            // existing plaque or loads, instantiates, places and wires a new one, returning a
            // report string either way. Nothing is created unless the scene check passes and the
            // prefab loads.
            report = "";

            // The readiness check runs before any instance is touched. While the run scene is
            // missing, an existing plaque is neither refreshed nor replaced.
            if (!IsSceneReadyForPlaque(out var sceneReport))
            {
                report =
                    "RTI van plaque scene is not ready for spawning yet.\n" +
                    "  Reason: " + reason + "\n" +
                    "  Scene readiness: " + sceneReport;
                return false;
            }

            if (spawnedPlaque != null)
            {
                // With forceRefresh set, the old plaque is despawned and execution falls through
                // to build a new one. Without it, the existing plaque is only re-placed and
                // re-wired.
                if (forceRefresh)
                {
                    Despawn("refresh before hardcoded world-position spawn. Reason: " + reason);
                }
                else
                {
                    // Each non-forced call re-places and reconfigures the existing plaque. Calling
                    // this often is therefore repeated work, though it never creates a duplicate
                    // instance.
                    ApplyHardcodedWorldTransform(spawnedPlaque.transform);
                    string interactionReport = ConfigurePlaqueInteraction(spawnedPlaque);

                    report =
                        "RTI van plaque was already spawned; calibrated truck-relative transform was refreshed when possible.\n" +
                        "  Reason: " + reason + "\n" +
                        "  Parent: " + (spawnedPlaque.transform.parent == null ? "none" : GetTransformPath(spawnedPlaque.transform.parent)) + "\n" +
                        "  World Position: " + spawnedPlaque.transform.position + "\n" +
                        "  World Rotation: " + spawnedPlaque.transform.rotation.eulerAngles + "\n" +
                        "  Local Position: " + spawnedPlaque.transform.localPosition + "\n" +
                        "  Local Rotation: " + spawnedPlaque.transform.localRotation.eulerAngles + "\n" +
                        "  Scale: " + spawnedPlaque.transform.localScale + "\n" +
                        "  Interaction: " + interactionReport;
                    return true;
                }
            }

            // Returns the cached prefab after the first success, so in the common case only the
            // first spawn reads from the bundle.
            GameObject prefab = LoadPlaquePrefab(out var loadReport);
            if (prefab == null)
            {
                report = "Could not spawn RTI van plaque because the hardcoded prefab could not be loaded.\n  Reason: " + reason + "\n  Load report: " + loadReport;
                return false;
            }

            GameObject instance;
            try
            {
                // A failed instantiate leaves spawnedPlaque unchanged, so the watcher will try
                // again on its next pass.
                instance = UnityEngine.Object.Instantiate(prefab);
            }
            catch (Exception ex)
            {
                report = "Exception while instantiating RTI van plaque prefab: " + ex.Message + "\n  Reason: " + reason + "\n  Load report: " + loadReport;
                return false;
            }

            instance.name = SpawnedObjectName;
            // Placement happens before the instance is recorded, so the instance is already under
            // the anchor, or at the world pose, when ConfigurePlaqueInteraction runs.
            ApplyHardcodedWorldTransform(instance.transform);

            // Recorded before interaction setup, so callbacks raised during setup already see this
            // plaque in IsObjectPartOfSpawnedPlaque.
            spawnedPlaque = instance;
            string interactionSetupReport = ConfigurePlaqueInteraction(instance);

            report =
                "RTI van plaque spawned at calibrated truck-relative transform when possible.\n" +
                "  Reason: " + reason + "\n" +
                "  Parent: " + (instance.transform.parent == null ? "none" : GetTransformPath(instance.transform.parent)) + "\n" +
                "  World Position: " + instance.transform.position + "\n" +
                "  World Rotation: " + instance.transform.rotation.eulerAngles + "\n" +
                "  Local Position: " + instance.transform.localPosition + "\n" +
                "  Local Rotation: " + instance.transform.localRotation.eulerAngles + "\n" +
                "  Scale: " + instance.transform.localScale + "\n" +
                "  URL: " + PlaqueUrl + "\n" +
                "  Interaction: " + interactionSetupReport + "\n" +
                "  Load report: " + loadReport;
            return true;
        }

        private static bool IsSceneReadyForPlaque(out string report)
        {
            // Treats the scene as ready when either marker object exists, since GameObject.Find
            // only sees active objects. For example, a scene with only "Run Manager PUN" active
            // still passes.
            report = "";

            try
            {
                Scene scene = SceneManager.GetActiveScene();
                string sceneName = scene.IsValid() ? scene.name : "unknown";

                GameObject levelGenerator = GameObject.Find("Level Generator");
                GameObject runManagerPun = GameObject.Find("Run Manager PUN");

                // Only the case where both markers are missing blocks spawning.
                if (levelGenerator == null && runManagerPun == null)
                {
                    report = "Active scene '" + sceneName + "' does not appear to be the loaded run scene yet. Level Generator and Run Manager PUN were not found.";
                    return false;
                }

                report =
                    "Active scene '" + sceneName + "' is ready. " +
                    "Level Generator found=" + (levelGenerator != null) +
                    ", Run Manager PUN found=" + (runManagerPun != null) + ".";
                return true;
            }
            catch (Exception ex)
            {
                // Do not block spawning if readiness inspection itself fails unexpectedly.
                report = "Scene readiness check failed: " + ex.Message;
                // A failure inside the check itself counts as ready, so spawning still proceeds
                // and the report carries the exception message.
                return true;
            }
        }

        // ---------------------------------------------------------------------
        // ASSET LOADING
        // ---------------------------------------------------------------------
        private static GameObject LoadPlaquePrefab(out string report)
        {
            // Loads the prefab once through RepoAssets and caches it. A miss logs one warning
            // until a later success. An exception is returned only in the report: it is neither
            // logged here nor cached, so the next call tries again.
            report = "";

            if (cachedPrefab != null)
            {
                report = "Using cached plaque prefab: " + cachedPrefab.name;
                return cachedPrefab;
            }

            string bundleFileName = AssetBundleFileName;
            string prefabAssetName = PrefabAssetName;

            try
            {
                // Use the shared RTI AssetBundle.
                GameObject prefab = RepoAssets.LoadAssetExact<GameObject>(prefabAssetName);
                if (prefab == null)
                {
                    report =
                        "Prefab '" + prefabAssetName + "' was not found in the shared RTI asset bundle '" + bundleFileName + "'. " +
                        "Make sure the prefab is assigned to that AssetBundle in Unity and that its prefab asset name is exactly '" + prefabAssetName + "'.";

                    // Keeps the 1 s retry loop from repeating the same warning on every attempt.
                    if (!loadWarningLogged)
                    {
                        Plugin.Log.LogWarning(report);
                        loadWarningLogged = true;
                    }

                    return null;
                }

                cachedPrefab = prefab;
                // Re-arms the warning, so a later miss after a success is logged again. In
                // practice a cached prefab is returned before this point is reached.
                loadWarningLogged = false;
                report = "Loaded prefab '" + prefabAssetName + "' from shared RTI asset bundle '" + bundleFileName + "'.";
                return cachedPrefab;
            }
            catch (Exception ex)
            {
                report = "Exception while loading plaque prefab '" + prefabAssetName + "': " + ex.Message;
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // HARDCODED PLACEMENT
        // ---------------------------------------------------------------------
        private static void ApplyHardcodedWorldTransform(Transform plaqueTransform)
        {
            // Anchor placement is preferred on every call. Because the anchor is searched afresh
            // each time, a plaque that was placed at the world pose moves under the anchor once
            // the anchor appears.
            if (plaqueTransform == null)
                return;

            if (TryFindTruckPlaqueAnchor(out Transform truckAnchor, out string anchorReport))
            {
                // With worldPositionStays false, the plaque keeps its local values when
                // reparented; the three lines below then overwrite them. The final world scale is
                // 0.4 times the anchor's scale.
                plaqueTransform.SetParent(truckAnchor, false);
                plaqueTransform.localPosition = TruckAnchorLocalPosition;
                plaqueTransform.localRotation = Quaternion.Euler(TruckAnchorLocalRotationEuler);
                plaqueTransform.localScale = Vector3.one * HardcodedUniformScale;
            }
            else
            {
                // Detaches the plaque from any parent before the world pose is written, so a
                // plaque left under an anchor that has since been disabled is moved back to the
                // fixed world spot.
                plaqueTransform.SetParent(null, true);
                plaqueTransform.position = HardcodedWorldPosition;
                plaqueTransform.rotation = Quaternion.Euler(HardcodedWorldRotationEuler);
                plaqueTransform.localScale = Vector3.one * HardcodedUniformScale;
            }
        }

        /// <summary>
        /// Scans every Transform in loaded scenes for the highest-scoring active anchor candidate.
        /// It returns false with a report when nothing scores above zero, or when the scan throws.
        /// </summary>
        private static bool TryFindTruckPlaqueAnchor(out Transform anchor, out string report)
        {
            anchor = null;
            report = "";

            try
            {
                // Inactive objects are included in the query but skipped in the loop below, so
                // only anchors that are active in the hierarchy can win.
                Transform[] allTransforms = UnityEngine.Object.FindObjectsByType<Transform>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.InstanceID);

                Transform best = null;
                int bestScore = int.MinValue;
                string bestPath = "";

                foreach (var candidate in allTransforms)
                {
                    if (candidate == null || candidate.gameObject == null)
                        continue;

                    // Ignore inactive objects.
                    if (!candidate.gameObject.activeInHierarchy)
                        continue;

                    int score = ScoreTruckPlaqueAnchorCandidate(candidate, out var path);
                    // A score of zero means the name matched neither tier, so that object is not
                    // an anchor candidate at all.
                    if (score <= 0)
                        continue;

                    // Strict greater-than, so among equal scores the first candidate in InstanceID
                    // order wins.
                    if (score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                        bestPath = path;
                    }
                }

                if (best == null)
                {
                    report = "Could not find an active truck plaque anchor named '" + PrimaryTruckAnchorName + "'.";
                    return false;
                }

                anchor = best;
                report =
                    "Found truck plaque anchor. " +
                    "Name: " + best.name + "; " +
                    "Score: " + bestScore + "; " +
                    "Path: " + bestPath;

                return true;
            }
            catch (Exception ex)
            {
                report = "Truck plaque anchor search failed: " + ex.Message;
                return false;
            }
        }

        private static int ScoreTruckPlaqueAnchorCandidate(Transform candidate, out string path)
        {
            // The path is built before the null check; GetTransformPath returns "null" for a null
            // transform, so the out value is always set.
            path = GetTransformPath(candidate);

            if (candidate == null)
                return 0;

            string name = NormalizePlaqueAnchorName(candidate.name);
            string normalizedPath = NormalizePlaqueAnchorName(path);
            string normalizedTarget = NormalizePlaqueAnchorName(PrimaryTruckAnchorName);

            int score = 0;

            // Prefer the exact anchor.
            if (string.Equals(name, normalizedTarget, StringComparison.OrdinalIgnoreCase))
            {
                // The exact normalized name earns 1000 and the loose "truck/interior/back" name
                // earns 800. Path bonuses add at most 135, so an exact match always outranks a
                // loose one (1000 > 800 + 135).
                score += 1000;
            }
            else if (name.Contains("truck") && name.Contains("interior") && name.Contains("back"))
            {
                score += 800;
            }
            else
            {
                // A name that matches neither tier scores zero, whatever its path contains.
                return 0;
            }

            // Strong path preference.
            if (normalizedPath.Contains("truckrun"))
                score += 100;

            // Bonuses search the whole normalized path, the candidate's own name included. For
            // example, an exact anchor at "Level Generator/Truck Run/Mesh/truck interior back"
            // scores 1000 + 100 + 25 + 10 = 1135.
            if (normalizedPath.Contains("mesh"))
                score += 25;

            if (normalizedPath.Contains("levelgenerator"))
                score += 10;

            return score;
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them invariantly, so "Truck Interior-Back"
        /// gives "truckinteriorback". Null, empty and whitespace-only input all give "".
        /// </summary>
        private static string NormalizePlaqueAnchorName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            var sb = new StringBuilder();

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }

            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        // INTERACTION SETUP
        // ---------------------------------------------------------------------
        private static string ConfigurePlaqueInteraction(GameObject plaqueObject)
        {
            // Attaches a browser link with the URL to the plaque root and to the Button child, and
            // puts a grab handler on the Button. Any handler on the root is then removed, so the
            // Button's handler is the one that stays. It is repeatable: existing components are
            // reused and reconfigured, not duplicated.
            if (plaqueObject == null)
                return "Skipped because plaque object was null.";

            var report = new StringBuilder();

            // The root link is the one HasUsablePlaqueInteraction inspects, so it must exist and
            // hold the URL for the plaque to count as usable.
            RtiVanPlaqueBrowserLink browserLink = plaqueObject.GetComponent<RtiVanPlaqueBrowserLink>();
            if (browserLink == null)
                browserLink = plaqueObject.AddComponent<RtiVanPlaqueBrowserLink>();

            if (browserLink == null)
                return "Failed to attach root browser link component.";

            browserLink.Configure(PlaqueUrl);

            // Native REPO grab-hand setup on a static "Button" child.
            GameObject grabProxy = EnsureStaticGrabButton(plaqueObject, out string grabProxyReport);
            // EnsureStaticGrabButton returns null only for a null plaque. A missing Button is
            // created rather than treated as failure.
            if (grabProxy != null)
            {
                RtiVanPlaqueBrowserLink grabBrowserLink = grabProxy.GetComponent<RtiVanPlaqueBrowserLink>();
                if (grabBrowserLink == null)
                    grabBrowserLink = grabProxy.AddComponent<RtiVanPlaqueBrowserLink>();

                if (grabBrowserLink != null)
                    grabBrowserLink.Configure(PlaqueUrl);

                RtiVanPlaqueOpenLinkOnGrab grabClickHandler = grabProxy.GetComponent<RtiVanPlaqueOpenLinkOnGrab>();
                if (grabClickHandler == null)
                    grabClickHandler = grabProxy.AddComponent<RtiVanPlaqueOpenLinkOnGrab>();

                // The handler prefers the Button's own link and falls back to the root link if
                // adding one failed.
                if (grabClickHandler != null)
                    grabClickHandler.Configure(grabBrowserLink ?? browserLink, plaqueObject);
            }

            // Destroy is deferred, so a root handler can still be found, including by
            // HasUsablePlaqueInteraction, until the end of this frame.
            RtiVanPlaqueOpenLinkOnGrab rootClickHandler = plaqueObject.GetComponent<RtiVanPlaqueOpenLinkOnGrab>();
            if (rootClickHandler != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(rootClickHandler);
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }

            // The returned text is only for logs; callers do not parse it.
            report.Append("Browser links attached; URL=" + PlaqueUrl + ".");

            report.Append(" Static grab setup: " + grabProxyReport + ".");

            report.Append(" Link opening is debounced centrally so duplicate native/widget callbacks only open one browser tab.");

            return report.ToString();
        }



        /// <summary>
        /// Entry point for grab callbacks. It ignores any object that is not the spawned plaque
        /// root or one of its descendants, then finds the nearest browser link and passes it to
        /// TryOpenPlaqueLink.
        /// </summary>
        internal static bool TryOpenPlaqueLinkFromNativeInteraction(GameObject sourceObject, string reason)
        {
            if (sourceObject == null)
                return false;

            if (spawnedPlaque == null)
                return false;

            if (!IsObjectPartOfSpawnedPlaque(sourceObject))
                return false;

            // Lookup order: the source itself, then its ancestors (GetComponentInParent includes
            // the source), then anywhere under the plaque, inactive objects included. A grab on
            // the Button therefore uses the Button's own link before the root's.
            RtiVanPlaqueBrowserLink browserLink = sourceObject.GetComponent<RtiVanPlaqueBrowserLink>();
            if (browserLink == null)
                browserLink = sourceObject.GetComponentInParent<RtiVanPlaqueBrowserLink>();

            if (browserLink == null && spawnedPlaque != null)
                browserLink = spawnedPlaque.GetComponentInChildren<RtiVanPlaqueBrowserLink>(true);

            return TryOpenPlaqueLink(
                browserLink,
                sourceObject,
                "native static grab interaction: " + reason);
        }
        /// <summary>
        /// Opens the link at most once per debounce window. It returns false only when there is no
        /// link component or the URL is blank; a suppressed duplicate still returns true, so the
        /// caller treats the grab as handled.
        /// </summary>
        internal static bool TryOpenPlaqueLink(
            RtiVanPlaqueBrowserLink browserLink,
            GameObject sourceObject,
            string reason)
        {
            if (browserLink == null)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI van plaque interaction was detected, but no browser link component was found.\n" +
                        "  Source: " + (sourceObject == null ? "null" : GetTransformPath(sourceObject.transform)) + "\n" +
                        "  Reason: " + reason);
                }

                return false;
            }

            if (!browserLink.HasConfiguredUrl)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI van plaque interaction was detected, but the browser link URL was blank.\n" +
                        "  Source: " + (sourceObject == null ? "null" : GetTransformPath(sourceObject.transform)) + "\n" +
                        "  Reason: " + reason);
                }

                return false;
            }

            // Several callbacks can fire for the same interaction; collapse all plaque callbacks
            // within the same frame/debounce window into exactly one browser tab.
            if (!TryClaimPlaqueOpenWindow(reason))
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI van plaque duplicate link open suppressed.\n" +
                        "  Source: " + (sourceObject == null ? "null" : GetTransformPath(sourceObject.transform)) + "\n" +
                        "  Reason: " + reason);
                }

                // True here means "handled". Callers should not fall back to another open path
                // just because this grab did not open a tab.
                return true;
            }

            // Debouncing has already been done centrally above, so the link's own non-debounced
            // open is called to avoid a second, separate throttle.
            browserLink.OpenLinkWithoutDebounce();

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI van plaque link opened from interaction.\n" +
                    "  Source: " + (sourceObject == null ? "null" : GetTransformPath(sourceObject.transform)) + "\n" +
                    "  Reason: " + reason);
            }

            return true;
        }

        /// <summary>
        /// Grants one open per frame and per 2 s of real time. For example, an open at t = 10.0 s
        /// in frame 500 claims the window; a second call in frame 500 is refused, one at t = 11.5 s
        /// is refused, and one at t = 12.0 s or later succeeds.
        /// </summary>
        private static bool TryClaimPlaqueOpenWindow(string reason)
        {
            // realtimeSinceStartup is not affected by Time.timeScale, so the window still expires
            // while the game is paused or slowed.
            float now = Time.realtimeSinceStartup;
            int frame = Time.frameCount;

            lock (PlaqueOpenLock)
            {
                // Catches several callbacks in one frame even when no time has passed between
                // them.
                if (lastPlaqueOpenFrame == frame)
                    return false;

                if (now < nextAllowedPlaqueOpenTime)
                    return false;

                lastPlaqueOpenFrame = frame;
                // Both values are updated together inside the lock, so two racing callers cannot
                // both claim the same window.
                nextAllowedPlaqueOpenTime = now + PlaqueOpenDebounceSeconds;
                return true;
            }
        }

        /// <summary>
        /// Returns true when the source is the plaque root or any descendant of it. Objects outside
        /// the plaque, or any source while no plaque exists, return false.
        /// </summary>
        private static bool IsObjectPartOfSpawnedPlaque(GameObject sourceObject)
        {
            if (sourceObject == null || spawnedPlaque == null)
                return false;

            Transform source = sourceObject.transform;
            Transform spawnedRoot = spawnedPlaque.transform;

            if (source == spawnedRoot)
                return true;

            return source.IsChildOf(spawnedRoot);
        }

        /// <summary>
        /// Finds or creates a "Button" child (matched case-insensitively anywhere under the
        /// plaque), tags, layers and collides it, then does the same for a "Semi Grab Area" child
        /// beneath it. It also adds PhotonViews where missing. StaticGrabObject and
        /// PhysGrabObjectGrabArea are only checked for and reported, never added. It returns the
        /// Button object and fills a report.
        /// </summary>
        private static GameObject EnsureStaticGrabButton(GameObject plaqueObject, out string report)
        {
            report = "";

            if (plaqueObject == null)
            {
                report = "plaque object was null";
                return null;
            }

            var sb = new StringBuilder();

            // The grab setup lives on a child named "Button" with the
            // "Phys Grab Object" tag, the "PhysGrabObject" layer and a BoxCollider.
            Transform existingButton = FindChildTransformByName(plaqueObject.transform, "Button");
            GameObject buttonObject;
            bool createdButton = false;

            if (existingButton == null)
            {
                // A created Button sits exactly on the plaque root pose, so its collider is
                // centred on the plaque.
                buttonObject = new GameObject("Button");
                buttonObject.transform.SetParent(plaqueObject.transform, false);
                buttonObject.transform.localPosition = Vector3.zero;
                buttonObject.transform.localRotation = Quaternion.identity;
                buttonObject.transform.localScale = Vector3.one;
                createdButton = true;
            }
            else
            {
                buttonObject = existingButton.gameObject;
            }

            // Runs for found children as well, so a Button that the prefab ships disabled is
            // switched on.
            buttonObject.SetActive(true);

            // Tags/layers can be unavailable at runtime, so assign only when supported.
            SafeSetTag(buttonObject, "Phys Grab Object", sb);
            SafeSetLayer(buttonObject, "PhysGrabObject", sb);

            var boxCollider = buttonObject.GetComponent<BoxCollider>();
            bool createdBoxCollider = false;
            // Collider center and size are written only when this code created the collider, so a
            // collider sized in the prefab keeps its authored dimensions.
            if (boxCollider == null)
            {
                boxCollider = buttonObject.AddComponent<BoxCollider>();
                createdBoxCollider = true;
            }

            if (boxCollider != null)
            {
                boxCollider.enabled = true;
                boxCollider.isTrigger = false;

                if (createdBoxCollider)
                {
                    boxCollider.center = Vector3.zero;
                    // The size is in the Button's local units, so with the default 0.4 plaque
                    // scale the world box is about 0.76 x 0.288 x 0.024.
                    boxCollider.size = new Vector3(1.90f, 0.72f, 0.06f);
                }
            }

            // Both the root and the Button get a PhotonView if they lack one. A failure comes back
            // as report text rather than an exception.
            string visualRootReport = EnsurePhotonViewIfMissing(plaqueObject, "plaque root");
            string buttonReport = EnsurePhotonViewIfMissing(buttonObject, "Button");

            // Matched by type name, including base types, so the check works without referencing
            // those component types directly.
            Component existingStaticGrabObject = FindComponentByTypeName(buttonObject, "StaticGrabObject");
            Component existingGrabArea = FindComponentByTypeName(buttonObject, "PhysGrabObjectGrabArea");

            Transform existingSemiGrabArea = FindChildTransformByName(buttonObject.transform, "Semi Grab Area");
            GameObject semiGrabAreaObject;
            bool createdSemiGrabArea = false;

            if (existingSemiGrabArea == null)
            {
                // The created child's scale (1.35, 0.215, 0.1), combined with its unit-size
                // collider below, makes its box that size in Button space, offset 0.05 along local
                // Z.
                semiGrabAreaObject = new GameObject("Semi Grab Area");
                semiGrabAreaObject.transform.SetParent(buttonObject.transform, false);
                semiGrabAreaObject.transform.localPosition = new Vector3(0f, 0f, 0.05f);
                semiGrabAreaObject.transform.localRotation = Quaternion.identity;
                semiGrabAreaObject.transform.localScale = new Vector3(1.35f, 0.215f, 0.1f);
                createdSemiGrabArea = true;
            }
            else
            {
                semiGrabAreaObject = existingSemiGrabArea.gameObject;
            }

            semiGrabAreaObject.SetActive(true);

            // The semi grab area uses the grab-area tag and the ignore-raycast layer.
            SafeSetTag(semiGrabAreaObject, "Grab Area", sb);
            SafeSetLayer(semiGrabAreaObject, "Ignore Raycast", sb);

            var semiGrabCollider = semiGrabAreaObject.GetComponent<BoxCollider>();
            bool createdSemiGrabCollider = false;
            if (semiGrabCollider == null)
            {
                semiGrabCollider = semiGrabAreaObject.AddComponent<BoxCollider>();
                createdSemiGrabCollider = true;
            }

            if (semiGrabCollider != null)
            {
                semiGrabCollider.enabled = true;
                semiGrabCollider.isTrigger = false;

                if (createdSemiGrabCollider)
                {
                    semiGrabCollider.center = Vector3.zero;
                    // A unit collider makes the child's own localScale set the box's actual
                    // extent.
                    semiGrabCollider.size = Vector3.one;
                }
            }

            // Tag and layer entries were appended to the builder earlier, so they come first in
            // the report, before this Button summary.
            sb.Append(createdButton ? "created Button" : "found Button");
            sb.Append("; Button path=");
            sb.Append(GetTransformPath(buttonObject.transform));

            sb.Append("; Button collider=");
            sb.Append(boxCollider == null ? "missing" : createdBoxCollider ? "created" : "found");

            sb.Append("; StaticGrabObject=");
            sb.Append(existingStaticGrabObject == null ? "missing" : "found");

            sb.Append("; PhysGrabObjectGrabArea=");
            sb.Append(existingGrabArea == null ? "missing" : "found");

            sb.Append("; ");
            sb.Append(visualRootReport);
            sb.Append("; ");
            sb.Append(buttonReport);

            sb.Append("; ");
            sb.Append(createdSemiGrabArea ? "created Semi Grab Area" : "found Semi Grab Area");
            sb.Append("; Semi Grab Area path=");
            sb.Append(GetTransformPath(semiGrabAreaObject.transform));
            sb.Append("; Semi collider=");
            sb.Append(semiGrabCollider == null ? "missing" : createdSemiGrabCollider ? "created" : "found");

            Component gizmo = FindComponentByTypeName(semiGrabAreaObject, "DrawGizmoCube");
            sb.Append("; DrawGizmoCube=");
            sb.Append(gizmo == null ? "missing" : "found");

            // Extra guidance is appended only when at least one of the two grab components is
            // absent from the Button.
            if (existingStaticGrabObject == null || existingGrabArea == null)
            {
                sb.Append(". Native grab-hand components were not both found. Make sure the AssetBundle prefab contains Button/StaticGrabObject and Button/PhysGrabObjectGrabArea using matching REPO stub scripts.");
            }

            if (semiGrabCollider == null)
            {
                sb.Append(". Semi Grab Area has no BoxCollider, so the native grab area may not work.");
            }

            report = sb.ToString();
            return buttonObject;
        }

        /// <summary>
        /// Adds a PhotonView to the target only if it has none, and reports found, created, null or
        /// failed. Exceptions from AddComponent are caught and turned into that report.
        /// </summary>
        private static string EnsurePhotonViewIfMissing(GameObject target, string label)
        {
            if (target == null)
                return "PhotonView " + label + ": target null";

            try
            {
                PhotonView existing = target.GetComponent<PhotonView>();
                if (existing != null)
                    return "PhotonView " + label + ": found";

                PhotonView created = target.AddComponent<PhotonView>();
                if (created == null)
                    return "PhotonView " + label + ": add returned null";

                return "PhotonView " + label + ": created";
            }
            catch (Exception ex)
            {
                return "PhotonView " + label + ": failed to create (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Sets the tag and records the outcome in the builder if one is given. Unity throws when
        /// the tag is not defined in the project; that is caught and recorded, and the object keeps
        /// its previous tag.
        /// </summary>
        private static void SafeSetTag(GameObject gameObject, string tagName, StringBuilder reportBuilder)
        {
            if (gameObject == null || string.IsNullOrWhiteSpace(tagName))
                return;

            try
            {
                gameObject.tag = tagName;
                if (reportBuilder != null)
                {
                    reportBuilder.Append("; tag ");
                    reportBuilder.Append(gameObject.name);
                    reportBuilder.Append("=");
                    reportBuilder.Append(tagName);
                }
            }
            catch (Exception ex)
            {
                if (reportBuilder != null)
                {
                    reportBuilder.Append("; tag ");
                    reportBuilder.Append(gameObject.name);
                    reportBuilder.Append(" could not be set to '");
                    reportBuilder.Append(tagName);
                    reportBuilder.Append("' (");
                    reportBuilder.Append(ex.Message);
                    reportBuilder.Append(")");
                }
            }
        }

        /// <summary>
        /// Resolves the layer by name and records the outcome. LayerMask.NameToLayer returns -1 for
        /// an unknown name, in which case the layer is left unchanged and only a note is added.
        /// </summary>
        private static void SafeSetLayer(GameObject gameObject, string layerName, StringBuilder reportBuilder)
        {
            if (gameObject == null || string.IsNullOrWhiteSpace(layerName))
                return;

            try
            {
                int layerIndex = LayerMask.NameToLayer(layerName);
                if (layerIndex < 0)
                {
                    if (reportBuilder != null)
                    {
                        reportBuilder.Append("; layer ");
                        reportBuilder.Append(gameObject.name);
                        reportBuilder.Append(" could not be set because layer '");
                        reportBuilder.Append(layerName);
                        reportBuilder.Append("' was not found");
                    }

                    return;
                }

                gameObject.layer = layerIndex;

                if (reportBuilder != null)
                {
                    reportBuilder.Append("; layer ");
                    reportBuilder.Append(gameObject.name);
                    reportBuilder.Append("=");
                    reportBuilder.Append(layerName);
                }
            }
            catch (Exception ex)
            {
                if (reportBuilder != null)
                {
                    reportBuilder.Append("; layer ");
                    reportBuilder.Append(gameObject.name);
                    reportBuilder.Append(" could not be set to '");
                    reportBuilder.Append(layerName);
                    reportBuilder.Append("' (");
                    reportBuilder.Append(ex.Message);
                    reportBuilder.Append(")");
                }
            }
        }

        /// <summary>
        /// Returns the first component on this object (children are not searched) whose runtime
        /// type, or any base type, has the given short or full name, ignoring case. Null
        /// components, such as missing scripts, are skipped.
        /// </summary>
        private static Component FindComponentByTypeName(GameObject gameObject, string typeName)
        {
            if (gameObject == null || string.IsNullOrWhiteSpace(typeName))
                return null;

            Component[] components = gameObject.GetComponents<Component>();
            foreach (var component in components)
            {
                if (component == null)
                    continue;

                Type type = component.GetType();
                while (type != null)
                {
                    if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds or creates a "GrabProxy" child at the plaque root pose, copies the root's layer,
        /// sets the tag to "Untagged", and ensures an enabled solid BoxCollider sized 1.2 x 0.15 x
        /// 0.8 if this code created it. It returns the proxy with a report.
        /// </summary>
        private static GameObject EnsureGrabProxy(GameObject plaqueObject, out string report)
        {
            report = "";

            if (plaqueObject == null)
            {
                report = "plaque object was null";
                return null;
            }

            Transform existing = FindChildTransformByName(plaqueObject.transform, "GrabProxy");
            GameObject grabProxy;
            bool created = false;

            if (existing == null)
            {
                grabProxy = new GameObject("GrabProxy");
                grabProxy.transform.SetParent(plaqueObject.transform, false);
                grabProxy.transform.localPosition = Vector3.zero;
                grabProxy.transform.localRotation = Quaternion.identity;
                grabProxy.transform.localScale = Vector3.one;
                created = true;
            }
            else
            {
                grabProxy = existing.gameObject;
            }

            grabProxy.SetActive(true);
            // The root's layer is copied on every call, so later layer changes on the root are
            // carried over to the proxy.
            grabProxy.layer = plaqueObject.layer;
            grabProxy.tag = "Untagged";

            BoxCollider box = grabProxy.GetComponent<BoxCollider>();
            bool boxCreated = false;
            if (box == null)
            {
                box = grabProxy.AddComponent<BoxCollider>();
                boxCreated = true;
            }

            if (box != null)
            {
                box.enabled = true;
                box.isTrigger = false;

                if (boxCreated)
                {
                    box.center = Vector3.zero;
                    box.size = new Vector3(1.2f, 0.15f, 0.8f);
                }
            }

            report = (created ? "created GrabProxy" : "found GrabProxy") +
                     "; " + (boxCreated ? "created BoxCollider" : "using existing BoxCollider") +
                     "; path=" + GetTransformPath(grabProxy.transform);

            return grabProxy;
        }

        /// <summary>
        /// Ensures a solid collider and a locked Rigidbody on the proxy. It returns the Rigidbody
        /// when one exists, otherwise the collider, or null for a null proxy.
        /// </summary>
        private static Component EnsureGrabProxyRuntimePhysics(GameObject grabProxyObject, out string report)
        {
            report = "";

            if (grabProxyObject == null)
            {
                report = "GrabProxy was null.";
                return null;
            }

            // Make sure the raycast surface exists.
            BoxCollider boxCollider = grabProxyObject.GetComponent<BoxCollider>();
            bool boxCreated = false;
            if (boxCollider == null)
            {
                boxCollider = grabProxyObject.AddComponent<BoxCollider>();
                boxCollider.center = Vector3.zero;
                boxCollider.size = new Vector3(1.2f, 0.15f, 0.8f);
                boxCreated = true;
            }

            if (boxCollider != null)
            {
                boxCollider.enabled = true;
                boxCollider.isTrigger = false;
            }

            // PhysGrabObject is not added at runtime; only a locked Rigidbody is.
            Rigidbody existingRigidbody = grabProxyObject.GetComponent<Rigidbody>();
            bool rigidbodyCreated = false;

            if (existingRigidbody == null)
            {
                try
                {
                    existingRigidbody = grabProxyObject.AddComponent<Rigidbody>();
                    rigidbodyCreated = true;
                }
                catch (Exception ex)
                {
                    report =
                        "Collider " + (boxCreated ? "created" : "found") +
                        ", but failed to add locked Rigidbody to GrabProxy: " + ex.Message +
                        ". The raycast interaction will still be attempted.";
                    // If adding the Rigidbody throws, only the collider is returned and the report
                    // says the interaction will still be attempted.
                    return boxCollider;
                }
            }

            if (existingRigidbody != null)
                ConfigureLockedRigidbody(existingRigidbody);

            report =
                "Collider " + (boxCreated ? "created" : "found") +
                ", locked Rigidbody " + (rigidbodyCreated ? "created" : "found") +
                ". PhysGrabObject was not added at runtime because its Awake() requires native REPO prefab setup and can throw NullReferenceException on plain spawned objects.";

            // The cast is needed so both branches of the conditional share the type Component.
            return existingRigidbody != null ? (Component)existingRigidbody : boxCollider;
        }

        /// <summary>
        /// Makes a body that stays non-kinematic, has no gravity, starts at rest, and is very heavy
        /// and heavily damped. With every position and rotation axis frozen, it still takes part in
        /// contacts but cannot be moved by them. Failures are ignored.
        /// </summary>
        private static void ConfigureLockedRigidbody(Rigidbody rigidbody)
        {
            if (rigidbody == null)
                return;

            try
            {
                rigidbody.useGravity = false;
                rigidbody.isKinematic = false;
                rigidbody.detectCollisions = true;

                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;

                rigidbody.mass = 999f;
                rigidbody.linearDamping = 999f;
                rigidbody.angularDamping = 999f;

                // Freeze translation and rotation so normal impacts do not shove the plaque around.
                rigidbody.constraints =
                    RigidbodyConstraints.FreezePositionX |
                    RigidbodyConstraints.FreezePositionY |
                    RigidbodyConstraints.FreezePositionZ |
                    RigidbodyConstraints.FreezeRotation;
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Tries a fixed list of candidate member names on the component by reflection, trying the
        /// rigidbody and collider names only when those arguments are non-null. The report gives
        /// successes over attempts: with both arguments set there are 12 attempts, so if only "rb"
        /// and "grabbed" exist it reads "2/12 reflected member assignments applied".
        /// </summary>
        private static void TryConfigurePhysGrabObjectRuntimeMembers(
            PhysGrabObject physGrabObject,
            Rigidbody rigidbody,
            Collider collider,
            out string report)
        {
            int attempted = 0;
            int succeeded = 0;

            if (physGrabObject == null)
            {
                report = "PhysGrabObject was null";
                return;
            }

            // These member names are deliberately soft. They are only set if they exist on the
            // loaded PhysGrabObject implementation.
            if (rigidbody != null)
            {
                TrySetRuntimeMemberValue(physGrabObject, "rigidbody", rigidbody, ref attempted, ref succeeded);
                TrySetRuntimeMemberValue(physGrabObject, "rb", rigidbody, ref attempted, ref succeeded);
                TrySetRuntimeMemberValue(physGrabObject, "physRigidbody", rigidbody, ref attempted, ref succeeded);
                TrySetRuntimeMemberValue(physGrabObject, "objectRigidbody", rigidbody, ref attempted, ref succeeded);
            }

            if (collider != null)
            {
                TrySetRuntimeMemberValue(physGrabObject, "collider", collider, ref attempted, ref succeeded);
                TrySetRuntimeMemberValue(physGrabObject, "mainCollider", collider, ref attempted, ref succeeded);
                TrySetRuntimeMemberValue(physGrabObject, "grabCollider", collider, ref attempted, ref succeeded);

                Collider[] grabColliders = new Collider[] { collider };
                TrySetRuntimeMemberValue(physGrabObject, "colliders", grabColliders, ref attempted, ref succeeded);
            }

            TrySetRuntimeMemberValue(physGrabObject, "grabbed", false, ref attempted, ref succeeded);
            TrySetRuntimeMemberValue(physGrabObject, "grabbable", true, ref attempted, ref succeeded);
            TrySetRuntimeMemberValue(physGrabObject, "grabable", true, ref attempted, ref succeeded);
            TrySetRuntimeMemberValue(physGrabObject, "grabEnabled", true, ref attempted, ref succeeded);

            // The report is a count only; it does not say which names matched.
            report = succeeded + "/" + attempted + " reflected member assignments applied";
        }

        /// <summary>
        /// Counts this as one attempt, and as one success only when the reflective write succeeds.
        /// The failure reason is discarded.
        /// </summary>
        private static void TrySetRuntimeMemberValue(
            object target,
            string memberName,
            object value,
            ref int attemptedAssignments,
            ref int successfulAssignments)
        {
            attemptedAssignments++;
            if (TrySetRuntimeMemberValue(target, memberName, value, out var ignoredReport))
                successfulAssignments++;
        }

        /// <summary>
        /// Walks from the runtime type up through base types. At each level a field is tried before
        /// a writable property, and the first member found settles the result: a failed conversion
        /// or write returns false without checking base types further.
        /// </summary>
        private static bool TrySetRuntimeMemberValue(object target, string memberName, object value, out string report)
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            Type type = target.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (field != null)
                {
                    try
                    {
                        object coercedValue = ConvertRuntimeValue(value, field.FieldType);
                        // A static field is written with a null target. Otherwise the write
                        // applies to this instance.
                        field.SetValue(field.IsStatic ? null : target, coercedValue);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        MethodInfo setMethod = property.GetSetMethod(true);
                        object coercedValue = ConvertRuntimeValue(value, property.PropertyType);

                        // The setter is fetched with nonPublic true so that private setters count.
                        // Its IsStatic flag decides whether the target is passed.
                        property.SetValue(setMethod != null && setMethod.IsStatic ? null : target, coercedValue);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                // Moving to the base type finds private members declared there, which the lookup
                // on the derived type does not return.
                type = type.BaseType;
            }

            report = "Member was not found or was not writable.";
            return false;
        }

        /// <summary>
        /// Converts a value to the member's type. Assignable values pass through unchanged; float,
        /// double, int, bool and string use the matching Convert call; anything else goes to
        /// Convert.ChangeType. For example, the int 1 becomes 1f for a float field.
        /// </summary>
        private static object ConvertRuntimeValue(object value, Type targetType)
        {
            if (targetType == null)
                return value;

            // Null becomes the type's default value for value types (0 for int, false for bool)
            // and stays null for reference types.
            if (value == null)
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;

            Type sourceType = value.GetType();

            if (targetType.IsAssignableFrom(sourceType))
                return value;

            if (targetType == typeof(float))
                return Convert.ToSingle(value);

            if (targetType == typeof(double))
                return Convert.ToDouble(value);

            if (targetType == typeof(int))
                return Convert.ToInt32(value);

            if (targetType == typeof(bool))
                return Convert.ToBoolean(value);

            if (targetType == typeof(string))
                return Convert.ToString(value) ?? "";

            // Throws for values that cannot be converted; TrySetRuntimeMemberValue catches that
            // and reports it.
            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Depth-first search over the root and all descendants, inactive ones included, returning
        /// the first name match ignoring case. Because the root is included, a root named like the
        /// child would match itself.
        /// </summary>
        private static Transform FindChildTransformByName(Transform root, string childName)
        {
            if (root == null || string.IsNullOrWhiteSpace(childName))
                return null;

            var transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (var transform in transforms)
            {
                if (transform == null)
                    continue;

                if (string.Equals(transform.name, childName, StringComparison.OrdinalIgnoreCase))
                    return transform;
            }

            return null;
        }

        /// <summary>
        /// Applies ConfigureLockedRigidbody to every Rigidbody on the root and its descendants,
        /// inactive ones included, and returns how many were processed. A null root returns 0.
        /// </summary>
        private static int LockExistingRigidbodyMotion(GameObject root)
        {
            if (root == null)
                return 0;

            int lockedCount = 0;
            var rigidbodies = root.GetComponentsInChildren<Rigidbody>(true);

            foreach (var rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                    continue;

                ConfigureLockedRigidbody(rigidbody);
                lockedCount++;
            }

            return lockedCount;
        }

        /// <summary>
        /// Returns the first component on the root or any descendant, inactive ones included, whose
        /// type or a base type is named "PhysGrabObject" (ignoring case). Matching by name means no
        /// direct reference to that type is needed.
        /// </summary>
        private static Component FindPhysGrabObjectComponent(GameObject root)
        {
            if (root == null)
                return null;

            var components = root.GetComponentsInChildren<Component>(true);

            foreach (var component in components)
            {
                if (component == null)
                    continue;

                Type type = component.GetType();
                while (type != null)
                {
                    if (string.Equals(type.Name, "PhysGrabObject", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type.FullName, "PhysGrabObject", StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a root-first path by walking up the parents. For example, a transform C under B
        /// under A gives "A/B/C". A null transform gives the literal "null".
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
                return "null";

            var names = new List<string>();
            Transform current = transform;

            while (current != null)
            {
                names.Add(current.name);
                current = current.parent;
            }

            names.Reverse();
            return string.Join("/", names.ToArray());
        }
    }
}
