/*
 * Builds and serves a per-level cache of teleport destination points on the NavMesh. A hidden
 * object that survives scene loads checks once a second, waits until the same ready level key has
 * been seen for a settling delay, and then runs a coroutine. The coroutine measures the level from
 * its geometry, seeds points at player positions, probes a jittered grid and then random spots
 * across those bounds, and projects each probe onto the NavMesh. It keeps only points that are not
 * near-duplicates, have standing room and have no hurt collider below, and it accepts the set only
 * if it spans enough of the level and covers the local player. Readers take copies of the points
 * under CacheLock, and TryGetFurthestReachableFlatDistance tests them from farthest outward for a
 * complete NavMesh path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration
{
    internal static class RtiTeleportLocationCache
    {
        /// <summary>
        /// Per-frame driver that throttles cache checks to at most one per second and hands all the
        /// work to UpdateRuntime.
        /// </summary>
        private sealed class RtiTeleportLocationCacheRuntime : MonoBehaviour
        {
            private float nextCheckTime;

            private void Update()
            {
                // Time.time is scaled game time, so while the time scale is zero it stops
                // advancing and no further checks run.
                if (Time.time < nextCheckTime)
                {
                    return;
                }

                // Schedules the next check one scaled second ahead, so a build finishing
                // mid-second is noticed on the following tick at the latest.
                nextCheckTime = Time.time + 1.0f;
                RtiTeleportLocationCache.UpdateRuntime();
            }
        }

        /// <summary>
        /// Horizontal (XZ) radius inside which a new point counts as a duplicate of an existing
        /// one; it is compared squared, as 1.44.
        /// </summary>
        private const float DuplicatePointDistance = 1.2f;
        /// <summary>
        /// Height added above the NavMesh hit so stored points sit slightly above the surface
        /// rather than exactly on it.
        /// </summary>
        private const float CacheCandidateLift = 0.100f;
        /// <summary>
        /// The rebuild coroutine yields one frame after every this many probes, counted across both
        /// the grid pass and the random fill.
        /// </summary>
        private const int SamplesPerFrame = 50;
        /// <summary>
        /// Real-time seconds a newly seen ready level key must wait before the first build starts.
        /// </summary>
        private const float LevelReadyDelaySeconds = 2.5f;
        /// <summary>
        /// Added to the source bounds through Expand, which grows the size by the given amount, so
        /// each X and Z side moves out by 4 units (8 in total).
        /// </summary>
        private const float BoundsPadding = 4.0f;
        private const float NavMeshSampleRadius = 7.0f;
        /// <summary>
        /// A credible cache needs at least one point within this horizontal distance of the local
        /// player.
        /// </summary>
        private const float PlayerRegionRequiredRadius = 18.0f;
        /// <summary>
        /// Minimum share of the source span the points must cover: with a 100-unit source span, the
        /// points must span at least 18 units.
        /// </summary>
        private const float MinimumUsablePointSpanRatio = 0.18f;
        /// <summary>
        /// Radius used to snap the query origin onto the NavMesh before pathing.
        /// </summary>
        private const float ReachabilityOriginSampleRadius = 7.0f;
        /// <summary>
        /// Radius used to snap each cached point back onto the NavMesh during a reachability query;
        /// it is tighter than the build-time radius of 7.
        /// </summary>
        private const float ReachabilityPointSampleRadius = 1.5f;
        /// <summary>
        /// Cached points whose height differs from the query origin by more than this are skipped
        /// before any distance or path work.
        /// </summary>
        private const float ReachabilityMaximumVerticalDifference = 12.0f;

        /// <summary>
        /// Guards the cached fields and the status text that public readers copy, and is taken
        /// around each write of a new build result.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Reused result buffer for the clearance overlap; only the returned count is read, so a
        /// full buffer still reports the point as blocked.
        /// </summary>
        private static readonly Collider[] CacheClearanceHits = new Collider[24];
        private static readonly int DefaultLayerMask = LayerMask.GetMask("Default");
        private static readonly int DefaultAndTriggersLayerMask = LayerMask.GetMask("Default", "Triggers");

        /// <summary>
        /// Holder for the runtime component, kept across scene loads and recreated by EnsureRuntime
        /// if it has been destroyed.
        /// </summary>
        private static GameObject runtimeObject;
        private static RtiTeleportLocationCacheRuntime runtimeComponent;
        private static string cachedLevelKey = "";
        private static string cachedStatus = "Teleport location cache has not been built yet.";
        /// <summary>
        /// Points of the last accepted build; the list is replaced wholesale rather than mutated,
        /// and an empty list means no usable cache.
        /// </summary>
        private static List<Vector3> cachedPoints = new List<Vector3>();
        /// <summary>
        /// Bounds that enclose the accepted points; they start empty so the first point alone sets
        /// them.
        /// </summary>
        private static Bounds cachedBounds;
        private static Bounds cachedSourceBounds = default(Bounds);
        /// <summary>
        /// Larger of the X and Z extents of cachedBounds, and 0 when there is no accepted build.
        /// </summary>
        private static float cachedNavigableSpan;
        /// <summary>
        /// Incremented at the end of every completed build, whether it was accepted or rejected.
        /// </summary>
        private static int cachedGeneration;
        /// <summary>
        /// True from the start of the rebuild coroutine until it publishes a result, which stops
        /// UpdateRuntime and StartRebuild from starting a second build.
        /// </summary>
        private static bool isBuilding;
        /// <summary>
        /// Last ready level key seen by UpdateRuntime; a different key restarts the settling delay.
        /// </summary>
        private static string pendingLevelKey = "";
        /// <summary>
        /// Real-time moment after which a build for pendingLevelKey may start; a rejected build
        /// pushes it 1.5 seconds later.
        /// </summary>
        private static float pendingLevelReadyAtRealtime;

        /// <summary>
        /// Idempotent: creates the runtime object only when it or its component is missing, and
        /// Unity's null check also catches objects that have been destroyed.
        /// </summary>
        public static void EnsureRuntime()
        {
            if (runtimeObject != null && runtimeComponent != null)
            {
                return;
            }

            runtimeObject = new GameObject("RTI Teleport Location Cache Runtime");
            // Hides the object from the hierarchy and keeps it out of saved scenes.
            runtimeObject.hideFlags = HideFlags.HideAndDontSave;
            // Lets the object survive scene loads, so one runtime serves every level.
            UnityEngine.Object.DontDestroyOnLoad(runtimeObject);
            runtimeComponent = runtimeObject.AddComponent<RtiTeleportLocationCacheRuntime>();

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Teleport location cache runtime spawned.");
            }
        }

        /// <summary>
        /// Returns a private copy of the cached points so callers can change it freely; with no
        /// points it gives an empty list and the raw status and returns false.
        /// </summary>
        public static bool TryGetPointSnapshot(out List<Vector3> points, out string report)
        {
            EnsureRuntime();

            lock (CacheLock)
            {
                if (cachedPoints == null || cachedPoints.Count == 0)
                {
                    points = new List<Vector3>();
                    report = cachedStatus;
                    return false;
                }

                points = new List<Vector3>(cachedPoints);
                report = GetStatusForLogLocked();
                return true;
            }
        }

        private sealed class ReachableDistanceCandidate
        {
            public Vector3 Point { get; set; }
            public float FlatDistance { get; set; }
        }

        /// <summary>
        /// Finds the farthest cached point, by horizontal distance, that has a complete NavMesh
        /// path from the origin. It snapshots the points, drops those too far above or below, sorts
        /// the rest by descending flat distance and returns the first that passes the safety,
        /// sampling and path checks. On failure the distance stays 0, the point stays the origin,
        /// and the report holds counts of why candidates were rejected.
        /// </summary>
        public static bool TryGetFurthestReachableFlatDistance(Vector3 origin, out float furthestReachableDistance, out Vector3 furthestReachablePoint, out string report)
        {
            EnsureRuntime();

            furthestReachableDistance = 0.0f;
            furthestReachablePoint = origin;
            report = "";

            List<Vector3> pointsSnapshot;
            string statusSnapshot;
            // The points are copied under the lock so that the slow path checks below run without
            // holding it.
            lock (CacheLock)
            {
                if (cachedPoints == null || cachedPoints.Count == 0)
                {
                    report = cachedStatus;
                    return false;
                }

                pointsSnapshot = new List<Vector3>(cachedPoints);
                statusSnapshot = GetStatusForLogLocked();
            }

            NavMeshHit originHit;
            // Paths start from the snapped origin position, not the raw origin, which may lie off
            // the mesh.
            if (!NavMesh.SamplePosition(origin, out originHit, ReachabilityOriginSampleRadius, NavMesh.AllAreas))
            {
                report = "Could not sample the target origin onto the NavMesh within " + ReachabilityOriginSampleRadius.ToString("0.###") + " units. Origin: " + origin + ". Cache: " + statusSnapshot;
                return false;
            }

            List<ReachableDistanceCandidate> candidates = new List<ReachableDistanceCandidate>();
            foreach (Vector3 point in pointsSnapshot)
            {
                // Uses the raw origin height: with the origin at y = 0, a point at y = 13 is
                // skipped and one at y = 11 is kept.
                float verticalDifference = Mathf.Abs(point.y - origin.y);
                if (verticalDifference > ReachabilityMaximumVerticalDifference)
                {
                    continue;
                }

                Vector2 originFlat = new Vector2(origin.x, origin.z);
                Vector2 pointFlat = new Vector2(point.x, point.z);
                float flatDistance = Vector2.Distance(originFlat, pointFlat);
                // Points at or almost on the origin (within 0.01 units) give no useful distance,
                // so they are skipped.
                if (flatDistance <= 0.01f)
                {
                    continue;
                }

                candidates.Add(new ReachableDistanceCandidate
                {
                    Point = point,
                    FlatDistance = flatDistance
                });
            }

            // Sorts in descending order so the first candidate that passes every check is the
            // farthest reachable one; ties have no guaranteed order.
            candidates.Sort(delegate (ReachableDistanceCandidate left, ReachableDistanceCandidate right)
            {
                return right.FlatDistance.CompareTo(left.FlatDistance);
            });

            // One path object is reused for every attempt and its corners are cleared before each
            // calculation.
            NavMeshPath path = new NavMeshPath();
            int unsafeCandidateCount = 0;
            int targetSampleFailureCount = 0;
            int incompletePathCount = 0;
            int pathAttemptCount = 0;

            foreach (ReachableDistanceCandidate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                // Safety is checked again at query time because the physics state around a point
                // can differ from when it was cached.
                if (!IsGloballySafeCachePoint(candidate.Point))
                {
                    unsafeCandidateCount++;
                    continue;
                }

                NavMeshHit pointHit;
                if (!NavMesh.SamplePosition(candidate.Point, out pointHit, ReachabilityPointSampleRadius, NavMesh.AllAreas))
                {
                    targetSampleFailureCount++;
                    continue;
                }

                path.ClearCorners();
                pathAttemptCount++;
                bool pathCalculated = NavMesh.CalculatePath(originHit.position, pointHit.position, NavMesh.AllAreas, path);
                // A partial or invalid path counts as unreachable even if CalculatePath returned
                // true.
                if (!pathCalculated || path.status != NavMeshPathStatus.PathComplete)
                {
                    incompletePathCount++;
                    continue;
                }

                // Because candidates are sorted by descending distance, the first success ends the
                // search.
                furthestReachableDistance = candidate.FlatDistance;
                furthestReachablePoint = candidate.Point;
                report = "Resolved the furthest currently safe cached NavMesh point with a complete path from the target origin. Origin: " + origin +
                    "; sampled origin: " + originHit.position +
                    "; furthest point: " + furthestReachablePoint +
                    "; flat distance: " + furthestReachableDistance.ToString("0.###") +
                    "; cached points: " + pointsSnapshot.Count +
                    "; distance candidates: " + candidates.Count +
                    "; path attempts: " + pathAttemptCount +
                    "; unsafe candidates skipped: " + unsafeCandidateCount +
                    "; target sample failures: " + targetSampleFailureCount +
                    "; incomplete paths: " + incompletePathCount +
                    ". Cache: " + statusSnapshot;
                return true;
            }

            report = "No currently safe cached NavMesh point had a complete path from the target origin. Origin: " + origin +
                "; sampled origin: " + originHit.position +
                "; cached points: " + pointsSnapshot.Count +
                "; distance candidates: " + candidates.Count +
                "; path attempts: " + pathAttemptCount +
                "; unsafe candidates skipped: " + unsafeCandidateCount +
                "; target sample failures: " + targetSampleFailureCount +
                "; incomplete paths: " + incompletePathCount +
                ". Cache: " + statusSnapshot;
            return false;
        }

        public static string GetStatusForLog()
        {
            lock (CacheLock)
            {
                return GetStatusForLogLocked();
            }
        }

        /// <summary>
        /// Caller must already hold CacheLock; GetStatusForLog is the locking wrapper.
        /// </summary>
        private static string GetStatusForLogLocked()
        {
            return cachedStatus +
                " Level key: " + (string.IsNullOrWhiteSpace(cachedLevelKey) ? "unknown" : cachedLevelKey) +
                "; points: " + (cachedPoints == null ? 0 : cachedPoints.Count) +
                "; span: " + cachedNavigableSpan.ToString("0.###") +
                "; source bounds centre: " + cachedSourceBounds.center +
                "; source bounds size: " + cachedSourceBounds.size +
                "; generation: " + cachedGeneration +
                "; building: " + isBuilding + ".";
        }

        /// <summary>
        /// Runs the level-readiness state machine: when the level is not ready it clears, when the
        /// key changes it sets a delay, when the delay has passed and no points exist for that key
        /// it builds, and otherwise it does nothing.
        /// </summary>
        private static void UpdateRuntime()
        {
            // Never overlaps a build that is still running; the next tick checks again.
            if (isBuilding)
            {
                return;
            }

            string readyLevelKey;
            string stateReport;

            if (!TryGetReadyLevelKey(out readyLevelKey, out stateReport))
            {
                // Resetting the pending key means that when the level becomes ready again, even
                // with the same key, the full settling delay applies once more.
                pendingLevelKey = "";
                pendingLevelReadyAtRealtime = 0.0f;
                ClearCacheIfNeeded("level state was not ready: " + stateReport);
                return;
            }

            if (!string.Equals(readyLevelKey, pendingLevelKey, StringComparison.OrdinalIgnoreCase))
            {
                pendingLevelKey = readyLevelKey;
                // Example: a key first seen at real time 100 cannot build before 102.5, and with
                // one-second ticks the build begins on the first tick at or after that.
                pendingLevelReadyAtRealtime = Time.realtimeSinceStartup + LevelReadyDelaySeconds;
                ClearCacheIfNeeded("ready level changed to " + readyLevelKey);
                lock (CacheLock)
                {
                    cachedStatus = "Teleport location cache waiting for level NavMesh to settle. Level key: " + readyLevelKey + "; delay seconds: " + LevelReadyDelaySeconds.ToString("0.###") + ".";
                }
                return;
            }

            if (Time.realtimeSinceStartup < pendingLevelReadyAtRealtime)
            {
                return;
            }

            lock (CacheLock)
            {
                // A key that already has points is left alone; a rejected build leaves the list
                // empty, so the same key is rebuilt once its retry time passes.
                if (cachedPoints != null && cachedPoints.Count > 0 && string.Equals(cachedLevelKey, readyLevelKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            StartRebuild("ready generated level detected");
        }

        /// <summary>
        /// Starts the rebuild coroutine on the persistent runtime component, so the build keeps
        /// running across scene changes of other objects.
        /// </summary>
        private static void StartRebuild(string reason)
        {
            EnsureRuntime();

            if (runtimeComponent == null || isBuilding)
            {
                return;
            }

            runtimeComponent.StartCoroutine(RebuildCacheCoroutine(reason));
        }

        /// <summary>
        /// Builds a candidate point set over several frames and publishes it under the lock only if
        /// IsCacheCredible accepts it, otherwise it stores an empty set and schedules a retry.
        /// </summary>
        private static IEnumerator RebuildCacheCoroutine(string reason)
        {
            // Set before the first yield so that UpdateRuntime, which checks this flag, cannot
            // start a second build meanwhile.
            isBuilding = true;

            string levelKey;
            string stateReport;
            // Readiness is evaluated again here; if it fails, the cache is wiped and the flag
            // cleared in one locked step.
            if (!TryGetReadyLevelKey(out levelKey, out stateReport))
            {
                lock (CacheLock)
                {
                    cachedPoints = new List<Vector3>();
                    cachedBounds = default(Bounds);
                    cachedSourceBounds = default(Bounds);
                    cachedNavigableSpan = 0.0f;
                    cachedLevelKey = "";
                    cachedStatus = "Teleport location cache rebuild skipped because the level was not ready: " + stateReport + ".";
                    isBuilding = false;
                }
                yield break;
            }

            lock (CacheLock)
            {
                cachedStatus = "Teleport location cache rebuild started. Reason: " + (reason ?? "unknown") + "; level key: " + levelKey + ".";
            }

            // Lets two frames pass before geometry is read.
            yield return null;
            yield return null;

            Bounds sourceBounds;
            string sourceReport;
            if (!TryBuildLevelSourceBounds(out sourceBounds, out sourceReport))
            {
                // Without geometry bounds, probing falls back to a fixed area around the player.
                sourceBounds = BuildFallbackPlayerCentredBounds();
                sourceReport = "Level geometry bounds were unavailable; using player-centred fallback bounds. " + sourceReport;
            }

            // Pads only X and Z; the height range is left unchanged because probe heights come
            // from GetReferenceY, not from the bounds.
            sourceBounds.Expand(new Vector3(BoundsPadding * 2.0f, 0.0f, BoundsPadding * 2.0f));

            List<Vector3> points = new List<Vector3>();
            Bounds pointBounds = default(Bounds);
            bool hasPointBounds = false;
            string sampleFailureReport = "";

            // Player positions are added first, so grid probes near players are rejected as
            // duplicates of them.
            TrySeedKnownPlayerPoints(points, ref pointBounds, ref hasPointBounds);

            int wantedPoints = RtiTeleportEventOptions.LocationCacheSampleCount;
            // Example: 100 wanted points gives a 10x10 grid, and 50 gives ceil(7.07) = 8, that is
            // 64 grid probes; a setting of 0 or below still yields a 1x1 grid.
            int gridResolution = Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(1, wantedPoints)));
            int expectedGridProbes = gridResolution * gridResolution;
            // The random fill may make up to twice the wanted count in probes, and stops early
            // once the target is reached; for 0 or negative settings it makes none.
            int randomFillProbeCount = Mathf.Max(wantedPoints, wantedPoints * 2);
            int totalProbesAttempted = 0;

            for (int gridZ = 0; gridZ < gridResolution; gridZ++)
            {
                for (int gridX = 0; gridX < gridResolution; gridX++)
                {
                    Vector3 probe = BuildGridProbePoint(sourceBounds, gridX, gridZ, gridResolution);
                    TryAddSampledCachePoint(probe, points, ref pointBounds, ref hasPointBounds, ref sampleFailureReport);
                    totalProbesAttempted++;

                    // The modulo uses the shared counter, so the frame budget carries over from
                    // the grid pass into the random fill.
                    if ((totalProbesAttempted % SamplesPerFrame) == 0)
                    {
                        yield return null;
                    }
                }
            }

            // Fill if duplicates or failed projections left the deterministic grid thin.
            for (int probeIndex = 0; probeIndex < randomFillProbeCount && points.Count < wantedPoints; probeIndex++)
            {
                // Random probes cover the whole padded bounds, with no grid structure.
                Vector3 probe = BuildRandomProbePoint(sourceBounds);
                TryAddSampledCachePoint(probe, points, ref pointBounds, ref hasPointBounds, ref sampleFailureReport);
                totalProbesAttempted++;

                if ((totalProbesAttempted % SamplesPerFrame) == 0)
                {
                    yield return null;
                }
            }

            string credibilityReason;
            // The credibility test compares the point spread with the source bounds and requires
            // coverage near the local player.
            bool cacheIsCredible = IsCacheCredible(points, hasPointBounds, pointBounds, sourceBounds, out credibilityReason);

            lock (CacheLock)
            {
                // The key and generation are recorded even when the result is rejected, and the
                // empty point list still makes UpdateRuntime rebuild.
                cachedLevelKey = levelKey;
                cachedGeneration = cachedGeneration + 1;

                if (cacheIsCredible)
                {
                    cachedPoints = points;
                    cachedBounds = pointBounds;
                    cachedSourceBounds = sourceBounds;
                    // The span is the larger horizontal extent of the accepted points, for example
                    // 60 when they spread 60 by 35 units.
                    cachedNavigableSpan = Mathf.Max(cachedBounds.size.x, cachedBounds.size.z);
                    cachedStatus = "Teleport location cache built from level geometry sampling. Bounds centre: " + cachedBounds.center +
                        "; bounds size: " + cachedBounds.size +
                        "; cached valid points: " + points.Count +
                        "; sample count setting: " + RtiTeleportEventOptions.LocationCacheSampleCount +
                        "; source: " + sourceReport +
                        "; credibility: " + credibilityReason + ".";
                }
                else
                {
                    // A rejected build publishes no points, but keeps the source bounds so the
                    // status log shows what was measured.
                    cachedPoints = new List<Vector3>();
                    cachedBounds = default(Bounds);
                    cachedSourceBounds = sourceBounds;
                    cachedNavigableSpan = 0.0f;
                        string rejectionNotes = string.IsNullOrWhiteSpace(sampleFailureReport) ? "" : "; sampling notes: " + sampleFailureReport;
                        cachedStatus = "Teleport location cache build was rejected because it did not represent the playable level. Source bounds centre: " + sourceBounds.center +
                        "; source bounds size: " + sourceBounds.size +
                            "; sampled points: " + points.Count +
                            "; reason: " + credibilityReason + rejectionNotes + ". It will rebuild on the next cache check.";
                    // Because the key has not changed, UpdateRuntime waits until this moment and
                    // then starts a rebuild.
                    pendingLevelReadyAtRealtime = Time.realtimeSinceStartup + 1.5f;
                }

                // Cleared inside the same lock as the published result, so the point list and this
                // flag change together for readers.
                isBuilding = false;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(GetStatusForLog());
            }
        }

        /// <summary>
        /// Tries one probe in order of cost: NavMesh projection, then the duplicate scan, then the
        /// physics safety checks. Any exception only makes the probe fail, and only the first
        /// exception message is kept in failureReport.
        /// </summary>
        private static bool TryAddSampledCachePoint(Vector3 probe, List<Vector3> points, ref Bounds pointBounds, ref bool hasPointBounds, ref string failureReport)
        {
            try
            {
                Vector3 candidate;
                if (TryResolveCachePoint(probe, out candidate) && !IsDuplicatePoint(points, candidate) && IsGloballySafeCachePoint(candidate))
                {
                    AddCachePoint(points, candidate, ref pointBounds, ref hasPointBounds);
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (string.IsNullOrWhiteSpace(failureReport))
                {
                    failureReport = "Cache sampling exception: " + exception.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds NavMesh points at the local avatar and at every resolved player, so the areas
        /// players occupy are covered even if random probes miss them. The local avatar can appear
        /// twice, once directly and once among all players, and the duplicate check drops the
        /// second entry. Failures in either lookup or per seed are swallowed, so a seed that cannot
        /// be read is simply not added.
        /// </summary>
        private static void TrySeedKnownPlayerPoints(List<Vector3> points, ref Bounds pointBounds, ref bool hasPointBounds)
        {
            List<Vector3> seedPositions = new List<Vector3>();

            try
            {
                if (PlayerAvatar.instance != null)
                {
                    seedPositions.Add(PlayerAvatar.instance.transform.position);
                }
            }
            catch
            {
            }

            try
            {
                List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
                foreach (RtiTargetPlayerInfo player in players)
                {
                    if (player == null || player.Avatar == null)
                    {
                        continue;
                    }

                    seedPositions.Add(player.Avatar.transform.position);
                }
            }
            catch
            {
            }

            foreach (Vector3 seedPos in seedPositions)
            {
                try
                {
                    Vector3 candidate;
                    if (TryResolveCachePoint(seedPos, out candidate) && !IsDuplicatePoint(points, candidate) && IsGloballySafeCachePoint(candidate))
                    {
                        AddCachePoint(points, candidate, ref pointBounds, ref hasPointBounds);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The first point starts zero-size bounds at itself rather than encapsulating into default
        /// bounds, which would wrongly include the world origin.
        /// </summary>
        private static void AddCachePoint(List<Vector3> points, Vector3 candidate, ref Bounds pointBounds, ref bool hasPointBounds)
        {
            if (points == null)
            {
                return;
            }

            points.Add(candidate);

            if (!hasPointBounds)
            {
                pointBounds = new Bounds(candidate, Vector3.zero);
                hasPointBounds = true;
            }
            else
            {
                pointBounds.Encapsulate(candidate);
            }
        }

        /// <summary>
        /// Places the probe at the centre of grid cell (gridX, gridZ), shifts it by up to 35% of a
        /// cell on each axis, and clamps it into the bounds. Example: with resolution 10 and gridX
        /// 3, the normalized X is 0.35 plus or minus 0.035, a value between 0.315 and 0.385.
        /// </summary>
        private static Vector3 BuildGridProbePoint(Bounds bounds, int gridX, int gridZ, int gridResolution)
        {
            float res = Mathf.Max(1, gridResolution);
            float normalizedX = (gridX + 0.5f) / res;
            float normalizedZ = (gridZ + 0.5f) / res;

            // Small jitter within the cell prevents regular geometric patterns/aliasing
            // from repeatedly failing in the same area.
            normalizedX += UnityEngine.Random.Range(-0.35f, 0.35f) / res;
            normalizedZ += UnityEngine.Random.Range(-0.35f, 0.35f) / res;
            normalizedX = Mathf.Clamp01(normalizedX);
            normalizedZ = Mathf.Clamp01(normalizedZ);

            // Probe height is taken from the local player where available, so the NavMesh snap
            // favours the player's floor.
            return new Vector3(
                Mathf.Lerp(bounds.min.x, bounds.max.x, normalizedX),
                GetReferenceY(bounds),
                Mathf.Lerp(bounds.min.z, bounds.max.z, normalizedZ));
        }

        private static Vector3 BuildRandomProbePoint(Bounds bounds)
        {
            return new Vector3(
                UnityEngine.Random.Range(bounds.min.x, bounds.max.x),
                GetReferenceY(bounds),
                UnityEngine.Random.Range(bounds.min.z, bounds.max.z));
        }

        /// <summary>
        /// Returns the local avatar's height, or the bounds centre height when there is no avatar
        /// or reading it throws.
        /// </summary>
        private static float GetReferenceY(Bounds bounds)
        {
            try
            {
                if (PlayerAvatar.instance != null)
                {
                    return PlayerAvatar.instance.transform.position.y;
                }
            }
            catch
            {
            }

            return bounds.center.y;
        }

        /// <summary>
        /// On failure the output is the unmodified input point, and the method returns false.
        /// </summary>
        private static bool TryResolveCachePoint(Vector3 point, out Vector3 candidate)
        {
            candidate = point;

            NavMeshHit hit;
            // Finds the nearest NavMesh position within 7 units of the probe in 3D, so a probe set
            // at the player's height can land on a floor just above or below it.
            if (!NavMesh.SamplePosition(point, out hit, NavMeshSampleRadius, NavMesh.AllAreas))
            {
                return false;
            }

            candidate = hit.position + (Vector3.up * CacheCandidateLift);
            return true;
        }

        /// <summary>
        /// The test is horizontal only, so points stacked on different floors at the same XZ count
        /// as duplicates. Example: existing (0, 0, 0) and candidate (1, 5, 0.5) are 1.118 apart
        /// flat, which is within 1.2, so the candidate is rejected.
        /// </summary>
        private static bool IsDuplicatePoint(List<Vector3> points, Vector3 candidate)
        {
            if (points == null || points.Count == 0)
            {
                return false;
            }

            float duplicateDistanceSqr = DuplicatePointDistance * DuplicatePointDistance;
            foreach (Vector3 existing in points)
            {
                Vector2 existingFlat = new Vector2(existing.x, existing.z);
                Vector2 candidateFlat = new Vector2(candidate.x, candidate.z);
                if ((existingFlat - candidateFlat).sqrMagnitude <= duplicateDistanceSqr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A point is usable only if a player-sized capsule fits above it and no hurt collider lies
        /// within 2.5 units below it.
        /// </summary>
        private static bool IsGloballySafeCachePoint(Vector3 candidate)
        {
            if (IsPlayerClearanceBlocked(candidate))
            {
                return false;
            }

            if (HasHurtColliderBelow(candidate, 2.5f))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The capsule axis runs from 0.75 to 1.8 above the point with radius 0.35, so its volume
        /// starts about 0.4 above the floor; this lets floor contact pass while solid Default-layer
        /// objects at body height block the point. Triggers are ignored.
        /// </summary>
        private static bool IsPlayerClearanceBlocked(Vector3 candidate)
        {
            Vector3 bottom = candidate + (Vector3.up * 0.75f);
            Vector3 top = candidate + (Vector3.up * 1.8f);

            int hitCount = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                0.35f,
                CacheClearanceHits,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            return hitCount > 0;
        }

        /// <summary>
        /// Casts straight down and includes triggers, but only the nearest hit is examined, so a
        /// hurt collider hidden under another collider is not found.
        /// </summary>
        private static bool HasHurtColliderBelow(Vector3 position, float maxDistance)
        {
            RaycastHit hit;
            if (!Physics.Raycast(position, Vector3.down, out hit, maxDistance, DefaultAndTriggersLayerMask, QueryTriggerInteraction.Collide))
            {
                return false;
            }

            return hit.collider.GetComponent<HurtCollider>() != null || hit.collider.GetComponentInParent<HurtCollider>() != null;
        }

        /// <summary>
        /// Rejects an empty set; then, when the source span exceeds 20, rejects points whose larger
        /// horizontal extent is below 18% of it, and finally requires a point near the local
        /// player. Example: a source span of 120 needs a point span of at least 21.6.
        /// </summary>
        private static bool IsCacheCredible(List<Vector3> points, bool hasPointBounds, Bounds pointBounds, Bounds sourceBounds, out string report)
        {
            report = "";

            if (points == null || points.Count == 0 || !hasPointBounds)
            {
                report = "no valid NavMesh points were sampled";
                return false;
            }

            float pointSpan = Mathf.Max(pointBounds.size.x, pointBounds.size.z);
            float sourceSpan = Mathf.Max(sourceBounds.size.x, sourceBounds.size.z);
            // Small sources, 20 units or less, skip the ratio test entirely.
            if (sourceSpan > 20.0f && pointSpan < (sourceSpan * MinimumUsablePointSpanRatio))
            {
                report = "sampled NavMesh span was too small compared with level geometry. Point span: " + pointSpan.ToString("0.###") + "; source span: " + sourceSpan.ToString("0.###") + "; required ratio: " + MinimumUsablePointSpanRatio.ToString("0.###");
                return false;
            }

            if (!HasCachePointNearLocalPlayer(points, PlayerRegionRequiredRadius))
            {
                report = "sampled NavMesh did not include the local player region within " + PlayerRegionRequiredRadius.ToString("0.###") + " units";
                return false;
            }

            report = "accepted. Point span: " + pointSpan.ToString("0.###") + "; source span: " + sourceSpan.ToString("0.###") + "; local player region included: True";
            return true;
        }

        /// <summary>
        /// Passes when there is no local avatar or its position cannot be read, so that case cannot
        /// cause a rejection; otherwise it needs a point within the radius on the XZ plane.
        /// </summary>
        private static bool HasCachePointNearLocalPlayer(List<Vector3> points, float radius)
        {
            if (points == null || points.Count == 0)
            {
                return false;
            }

            Vector3 playerPosition;
            try
            {
                if (PlayerAvatar.instance == null)
                {
                    return true;
                }

                playerPosition = PlayerAvatar.instance.transform.position;
            }
            catch
            {
                return true;
            }

            float radiusSqr = radius * radius;
            Vector2 playerFlat = new Vector2(playerPosition.x, playerPosition.z);
            foreach (Vector3 point in points)
            {
                Vector2 pointFlat = new Vector2(point.x, point.z);
                if ((pointFlat - playerFlat).sqrMagnitude <= radiusSqr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects bounds first from everything under the level generator, with no name filter.
        /// Only if that yields nothing does it scan every renderer and collider in the scene, and
        /// then it keeps only objects whose path looks level-like. Both passes still drop UI,
        /// player, enemy and similar objects.
        /// </summary>
        private static bool TryBuildLevelSourceBounds(out Bounds bounds, out string report)
        {
            bounds = default(Bounds);
            report = "";

            bool hasBounds = false;
            int rendererCount = 0;
            int colliderCount = 0;

            try
            {
                if (LevelGenerator.Instance != null)
                {
                    // Any exception while walking the generator hierarchy is swallowed, and the
                    // scene-wide scan then decides.
                    AddBoundsFromHierarchy(LevelGenerator.Instance.gameObject, ref bounds, ref hasBounds, ref rendererCount, ref colliderCount);
                }
            }
            catch
            {
            }

            if (!hasBounds)
            {
                try
                {
                    Renderer[] renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                    foreach (Renderer renderer in renderers)
                    {
                        TryAddRendererBounds(renderer, true, ref bounds, ref hasBounds, ref rendererCount);
                    }
                }
                catch
                {
                }

                try
                {
                    Collider[] colliders = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
                    foreach (Collider collider in colliders)
                    {
                        TryAddColliderBounds(collider, true, ref bounds, ref hasBounds, ref colliderCount);
                    }
                }
                catch
                {
                }
            }

            if (!hasBounds)
            {
                report = "No eligible level renderers or colliders were found.";
                return false;
            }

            report = "level geometry bounds; renderers: " + rendererCount + "; colliders: " + colliderCount + "; centre: " + bounds.center + "; size: " + bounds.size;
            return true;
        }

        /// <summary>
        /// Includes inactive children in the search, but TryAddRendererBounds and
        /// TryAddColliderBounds then drop anything disabled or inactive in the hierarchy.
        /// </summary>
        private static void AddBoundsFromHierarchy(GameObject root, ref Bounds bounds, ref bool hasBounds, ref int rendererCount, ref int colliderCount)
        {
            if (root == null)
            {
                return;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                TryAddRendererBounds(renderer, false, ref bounds, ref hasBounds, ref rendererCount);
            }

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                TryAddColliderBounds(collider, false, ref bounds, ref hasBounds, ref colliderCount);
            }
        }

        /// <summary>
        /// Ignores missing, disabled, inactive or near-empty renderers (a bounds size vector no
        /// longer than 0.01) before applying the name filter.
        /// </summary>
        private static void TryAddRendererBounds(Renderer renderer, bool requireLevelLikeName, ref Bounds bounds, ref bool hasBounds, ref int rendererCount)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.bounds.size.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            if (!ShouldUseObjectForLevelBounds(renderer.gameObject, requireLevelLikeName))
            {
                return;
            }

            AddBounds(renderer.bounds, ref bounds, ref hasBounds);
            rendererCount++;
        }

        private static void TryAddColliderBounds(Collider collider, bool requireLevelLikeName, ref Bounds bounds, ref bool hasBounds, ref int colliderCount)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.bounds.size.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            if (!ShouldUseObjectForLevelBounds(collider.gameObject, requireLevelLikeName))
            {
                return;
            }

            AddBounds(collider.bounds, ref bounds, ref hasBounds);
            colliderCount++;
        }

        /// <summary>
        /// The first bounds are copied as they are rather than encapsulated into default bounds, so
        /// the world origin is not pulled in.
        /// </summary>
        private static void AddBounds(Bounds candidate, ref Bounds bounds, ref bool hasBounds)
        {
            if (!hasBounds)
            {
                bounds = candidate;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(candidate);
            }
        }

        /// <summary>
        /// Works by substring search on the lowercased transform path, so any ancestor name
        /// containing one of the excluded fragments rejects the object. For example "ui" also
        /// matches inside "building".
        /// </summary>
        private static bool ShouldUseObjectForLevelBounds(GameObject gameObject, bool requireLevelLikeName)
        {
            if (gameObject == null)
            {
                return false;
            }

            string path = BuildTransformPath(gameObject.transform).ToLowerInvariant();

            if (path.IndexOf("rti") >= 0 ||
                path.IndexOf("ui") >= 0 ||
                path.IndexOf("hud") >= 0 ||
                path.IndexOf("canvas") >= 0 ||
                path.IndexOf("menu") >= 0 ||
                path.IndexOf("player") >= 0 ||
                path.IndexOf("avatar") >= 0 ||
                path.IndexOf("enemy") >= 0 ||
                path.IndexOf("valuable") >= 0 ||
                path.IndexOf("item") >= 0 ||
                path.IndexOf("boon") >= 0 ||
                path.IndexOf("nameplate") >= 0 ||
                path.IndexOf("status") >= 0)
            {
                return false;
            }

            // The generator hierarchy passes false here, so only the exclusion list applies to it.
            if (!requireLevelLikeName)
            {
                return true;
            }

            // In the scene-wide fallback, an object counts only if some part of its path contains
            // one of these level-like fragments.
            return path.IndexOf("module") >= 0 ||
                path.IndexOf("level") >= 0 ||
                path.IndexOf("room") >= 0 ||
                path.IndexOf("corridor") >= 0 ||
                path.IndexOf("museum") >= 0 ||
                path.IndexOf("arctic") >= 0 ||
                path.IndexOf("manor") >= 0 ||
                path.IndexOf("arena") >= 0 ||
                path.IndexOf("extraction") >= 0 ||
                path.IndexOf("floor") >= 0 ||
                path.IndexOf("tile") >= 0;
        }

        /// <summary>
        /// Builds a "parent/child" path from at most 12 ancestors plus the object itself; anything
        /// above that is left out of the path.
        /// </summary>
        private static string BuildTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(transform.name ?? "");
            Transform parent = transform.parent;
            int depth = 0;
            while (parent != null && depth < 12)
            {
                builder.Insert(0, parent.name + "/");
                parent = parent.parent;
                depth++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Makes 160 by 20 by 160 bounds centred on the local avatar, or on the world origin when
        /// there is no avatar.
        /// </summary>
        private static Bounds BuildFallbackPlayerCentredBounds()
        {
            Vector3 center = Vector3.zero;
            try
            {
                if (PlayerAvatar.instance != null)
                {
                    center = PlayerAvatar.instance.transform.position;
                }
            }
            catch
            {
            }

            return new Bounds(center, new Vector3(40.0f * 4.0f, 20.0f, 40.0f * 4.0f));
        }

        private static bool TryGetReadyLevelKey(out string levelKey, out string report)
        {
            return RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out levelKey, out report);
        }

        /// <summary>
        /// When nothing has been built and no key is set, only the status text is updated;
        /// otherwise the points, bounds, span and key are all reset together.
        /// </summary>
        private static void ClearCacheIfNeeded(string reason)
        {
            lock (CacheLock)
            {
                if ((cachedPoints == null || cachedPoints.Count == 0) && string.IsNullOrWhiteSpace(cachedLevelKey))
                {
                    cachedStatus = "Teleport location cache has not been built yet. Last state: " + (reason ?? "unknown") + ".";
                }
                else
                {
                    cachedPoints = new List<Vector3>();
                    cachedBounds = default(Bounds);
                    cachedSourceBounds = default(Bounds);
                    cachedNavigableSpan = 0.0f;
                    cachedLevelKey = "";
                    cachedStatus = "Teleport location cache cleared because " + (reason ?? "unknown") + ".";
                }
            }
        }
    }
}
