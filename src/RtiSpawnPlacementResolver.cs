/*
 * Picks a spawn position near a target point or transform, and settles spawned objects onto the
 * floor. ResolveNearPoint builds an ordered list of horizontal probes: the preferred spot first,
 * then small rings around it, then wider rings around the origin. It drops each probe onto
 * floor-like ground with a downward raycast, optionally nudges it toward the NavMesh, lifts it by
 * a size-dependent amount, and accepts the first probe whose hard-blocker and clutter boxes are
 * both clear. If none passes, it falls back to the grounded preferred position, or to a lifted
 * one. Collider classifications are cached per active scene in a shared static dictionary, and
 * static hit buffers are reused by every physics query. StabilizeSpawnedObject lifts an object out
 * of the floor and zeroes its velocities, once at once and again two frames later.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    internal static class RtiSpawnPlacementResolver
    {
        /// <summary>
        /// The ground ray starts 8 units above the higher of the probe and origin heights and
        /// travels 32 units down. It can reach 24 units below that higher point, which is well past
        /// the accepted floor window set further down.
        /// </summary>
        private const float GroundRayStartHeight = 8.0f;
        private const float GroundRayDistance = 32.0f;
        /// <summary>
        /// Hits whose normal has a y below 0.45 are treated as walls or steep slopes. acos(0.45) is
        /// about 63 degrees, so surfaces tilted more than that from horizontal are never used as
        /// ground.
        /// </summary>
        private const float MinimumGroundNormalY = 0.45f;
        private const float NavMeshSampleRadius = 2.75f;
        /// <summary>
        /// These are the three radii around the preferred position. Each one adds up to eight
        /// probes (four axis directions and four diagonals), so the local search yields at most 24
        /// probes.
        /// </summary>
        private const float PreferredLocalSearchRadiusA = 0.75f;
        private const float PreferredLocalSearchRadiusB = 1.35f;
        private const float PreferredLocalSearchRadiusC = 2.10f;
        /// <summary>
        /// A floor hit is accepted only if it lies no more than 1.75 above and no more than 3.5
        /// below the origin height. With origin.y = 1, floors from y = -2.5 to y = 2.75 qualify.
        /// </summary>
        private const float MaximumGroundHeightAboveOrigin = 1.75f;
        private const float MaximumGroundHeightBelowOrigin = 3.50f;
        /// <summary>
        /// A NavMesh-nudged point is used only if its reprojected ground differs from the original
        /// ground height by at most 0.65.
        /// </summary>
        private const float MaximumNavMeshVerticalAdjustment = 0.65f;
        /// <summary>
        /// The settle step keeps the object's lowest bound 0.08 above the chosen floor.
        /// </summary>
        private const float SpawnedObjectGroundClearance = 0.08f;
        /// <summary>
        /// The settle ray starts 2 units above the object and travels 8, so it covers floors up to
        /// about 6 units below the object's top.
        /// </summary>
        private const float SpawnedObjectFloorRayStartPadding = 2.0f;
        private const float SpawnedObjectFloorRayDistance = 8.0f;
        /// <summary>
        /// Lifts larger than 3 units are treated as implausible and skipped rather than applied.
        /// </summary>
        private const float MaximumSpawnedObjectLiftCorrection = 3.00f;

        private const int MaximumCandidateReports = 8;
        /// <summary>
        /// When the classification cache reaches 4096 entries it is cleared entirely, rather than
        /// trimmed.
        /// </summary>
        private const int MaximumColliderClassificationCacheEntries = 4096;
        /// <summary>
        /// Bounds for hierarchy walks. Up to 8 transforms are checked upward, starting with the
        /// collider's own. Children are searched down to depth 3 below the collider, capped at 32
        /// visited transforms per walk.
        /// </summary>
        private const int ColliderClassificationParentDepth = 8;
        private const int ColliderClassificationChildDepth = 3;
        private const int ColliderClassificationMaximumChildTransforms = 32;

        /// <summary>
        /// Ground rays, settle rays and hard-block boxes only see the Default layer.
        /// </summary>
        private static readonly int DefaultLayerMask = LayerMask.GetMask("Default");
        /// <summary>
        /// A mask of -1 sets every bit, so the clutter box sees colliders on all layers.
        /// </summary>
        private static readonly int SpawnBlockerLayerMask = -1;

        /// <summary>
        /// The non-alloc queries fill these arrays up to their length and drop any extra hits. For
        /// example, a ground ray that crosses more than 16 colliders only evaluates the first 16
        /// returned.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
        private static readonly RaycastHit[] SpawnedObjectFloorHits = new RaycastHit[24];
        /// <summary>
        /// This buffer is shared by the hard-block and clutter overlaps. Each overlap overwrites
        /// it, so results must be consumed before the next query.
        /// </summary>
        private static readonly Collider[] ClearanceHits = new Collider[64];
        /// <summary>
        /// The cache is keyed by collider instance ID. Each entry also keeps the collider
        /// reference, so a lookup can confirm the entry belongs to the same object.
        /// </summary>
        private static readonly Dictionary<int, ColliderClassificationCacheEntry> ColliderClassificationCache =
            new Dictionary<int, ColliderClassificationCacheEntry>();
        /// <summary>
        /// int.MinValue is both the starting value and the value used when no valid active scene
        /// exists. An invalid scene on the first call therefore does not trigger a clear.
        /// </summary>
        private static int colliderClassificationSceneHandle = int.MinValue;

        /// <summary>
        /// These are the ring distances around the origin. Each one is combined with all eight
        /// angles below, giving up to 48 probes after the local ones.
        /// </summary>
        private static readonly float[] TargetRingDistances =
        {
            1.45f,
            2.15f,
            3.00f,
            4.00f,
            5.25f,
            6.50f
        };

        /// <summary>
        /// Angles are in degrees around world up, relative to the flattened forward. They alternate
        /// sides so that directions closer to forward are tried first. In Unity, a positive angle
        /// turns forward toward the right.
        /// </summary>
        private static readonly float[] DirectionAngles =
        {
            0.0f,
            -35.0f,
            35.0f,
            -70.0f,
            70.0f,
            -110.0f,
            110.0f,
            180.0f
        };

        /// <summary>
        /// This holds two axis-aligned boxes per size. The hard box is checked against any
        /// Default-layer collider, and the wider clutter box against physics objects. SpawnLift
        /// raises the accepted ground point. "Radius" is the box's horizontal half-extent, so the
        /// box is square.
        /// </summary>
        private sealed class Footprint
        {
            public float HardRadius { get; set; }
            public float HardHeight { get; set; }
            public float ClutterRadius { get; set; }
            public float ClutterHeight { get; set; }
            public float SpawnLift { get; set; }
        }

        /// <summary>
        /// PlayerOrAvatar is set on its own. When it applies, classification stops and the other
        /// two flags are never added, while those two can both be set together.
        /// </summary>
        [Flags]
        private enum ColliderClassification
        {
            None = 0,
            PlayerOrAvatar = 1,
            PhysGrabObject = 2,
            PhysicsClutterHierarchy = 4
        }

        /// <summary>
        /// Each cache entry pairs a classification with the collider it was computed for, so stale
        /// entries under a reused key can be detected.
        /// </summary>
        private sealed class ColliderClassificationCacheEntry
        {
            public Collider Collider { get; set; } = null;
            public ColliderClassification Classification { get; set; }
        }

        /// <summary>
        /// If the target or its Avatar is null, the preferred position becomes the origin and world
        /// forward is used as the facing direction.
        /// </summary>
        public static Vector3 ResolveNearTarget(
            RtiTargetPlayerInfo target,
            Vector3 preferredPosition,
            RtiSafeSpawnPlacementSize size,
            string context,
            out string report)
        {
            Transform targetTransform = ResolveTargetTransform(target);
            Vector3 origin = targetTransform == null ? preferredPosition : targetTransform.position;
            Vector3 forward = targetTransform == null ? Vector3.forward : targetTransform.forward;

            return ResolveNearPoint(origin, forward, preferredPosition, size, context, out report);
        }

        /// <summary>
        /// This is the same as ResolveNearTarget, but starts from an arbitrary transform. A null
        /// transform gives the same fallback, with the preferred position as origin and world
        /// forward as facing.
        /// </summary>
        public static Vector3 ResolveNearTransform(
            Transform targetTransform,
            Vector3 preferredPosition,
            RtiSafeSpawnPlacementSize size,
            string context,
            out string report)
        {
            Vector3 origin = targetTransform == null ? preferredPosition : targetTransform.position;
            Vector3 forward = targetTransform == null ? Vector3.forward : targetTransform.forward;

            return ResolveNearPoint(origin, forward, preferredPosition, size, context, out report);
        }

        /// <summary>
        /// This method always returns a position. It uses the first candidate that passes grounding
        /// and clearance; failing that, the grounded preferred position; and failing that, a
        /// vertically lifted preferred position. The report describes which path was taken, and
        /// includes rejection reasons for the fallbacks.
        /// </summary>
        public static Vector3 ResolveNearPoint(
            Vector3 origin,
            Vector3 forward,
            Vector3 preferredPosition,
            RtiSafeSpawnPlacementSize size,
            string context,
            out string report)
        {
            Footprint footprint = GetFootprint(size);
            // Probe order sets priority. The preferred position itself is candidate 1, so it wins
            // whenever it passes.
            List<Vector3> probes = BuildCandidateProbes(origin, forward, preferredPosition);
            StringBuilder rejectionBuilder = new StringBuilder();

            int candidateIndex = 0;
            foreach (Vector3 probe in probes)
            {
                candidateIndex++;

                Vector3 candidate;
                string candidateReport;

                if (TryResolveCandidate(probe, origin, footprint, out candidate, out candidateReport))
                {
                    // Even candidate 1 can count as changed, because the NavMesh step may shift
                    // its x/z. Only a horizontal shift above 0.35 is flagged.
                    bool preferredPositionChanged =
                        Vector2.Distance(new Vector2(preferredPosition.x, preferredPosition.z), new Vector2(candidate.x, candidate.z)) > 0.35f;

                    report =
                        "Safe spawn placement accepted.\n" +
                        "    Context: " + (string.IsNullOrWhiteSpace(context) ? "unknown" : context) + "\n" +
                        "    Size: " + size.ToString() + "\n" +
                        "    Preferred position: " + preferredPosition.ToString() + "\n" +
                        "    Resolved position: " + candidate.ToString() + "\n" +
                        "    Preferred position changed: " + preferredPositionChanged.ToString() + "\n" +
                        "    Candidate: " + candidateIndex.ToString() + "/" + probes.Count.ToString() + "\n" +
                        "    Candidate report: " + candidateReport;

                    return candidate;
                }

                // Rejections are collected only for the fallback reports. AppendLimitedRejection
                // stops adding text once the builder grows large.
                AppendLimitedRejection(
                    rejectionBuilder,
                    "Candidate " + candidateIndex.ToString() + " at " + probe.ToString() + ": " + candidateReport);
            }

            Vector3 fallbackGround;
            string fallbackGroundReport;

            // This first fallback ignores clearance entirely. It only requires that the preferred
            // x/z has floor-like ground within the height window, and then adds the footprint
            // lift.
            if (TryProjectToGround(preferredPosition, origin, out fallbackGround, out fallbackGroundReport))
            {
                Vector3 fallback = fallbackGround + Vector3.up * footprint.SpawnLift;
                report =
                    "Safe spawn clearance candidates were rejected; using a grounded preferred-position fallback.\n" +
                    "    Context: " + (string.IsNullOrWhiteSpace(context) ? "unknown" : context) + "\n" +
                    "    Size: " + size.ToString() + "\n" +
                    "    Preferred position: " + preferredPosition.ToString() + "\n" +
                    "    Grounded fallback: " + fallback.ToString() + "\n" +
                    "    Ground report: " + fallbackGroundReport + "\n" +
                    "    Candidates tested: " + candidateIndex.ToString() + "\n" +
                    "    Rejections:\n" + rejectionBuilder.ToString().TrimEnd();

                return fallback;
            }

            // This last resort keeps the preferred x/z and raises y to at least origin height plus
            // lift. Example: preferred y = 0, origin y = 2, lift 0.45 gives y = 2.45. A preferred
            // y of 3 stays at 3.
            Vector3 liftedFallback = preferredPosition;
            liftedFallback.y = Mathf.Max(preferredPosition.y, origin.y + footprint.SpawnLift);

            report =
                "Safe spawn placement found no valid ground; using a vertically lifted preferred-position fallback.\n" +
                "    Context: " + (string.IsNullOrWhiteSpace(context) ? "unknown" : context) + "\n" +
                "    Size: " + size.ToString() + "\n" +
                "    Preferred position: " + preferredPosition.ToString() + "\n" +
                "    Lifted fallback: " + liftedFallback.ToString() + "\n" +
                "    Ground report: " + fallbackGroundReport + "\n" +
                "    Candidates tested: " + candidateIndex.ToString() + "\n" +
                "    Rejections:\n" + rejectionBuilder.ToString().TrimEnd();

            return liftedFallback;
        }

        /// <summary>
        /// A null object is ignored. Stabilization runs at once, and a second pass is scheduled two
        /// frames later; if scheduling throws, only the immediate pass happens.
        /// </summary>
        public static void StabilizeSpawnedObject(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return;
            }

            StabilizeSpawnedObjectNow(spawnedObject);

            try
            {
                MainThreadDispatcher.StartRoutine(
                    StabilizeSpawnedObjectAfterSpawnDelay(spawnedObject));
            }
            catch
            {
                // If the dispatcher is unavailable, the immediate stabilization above still ran.
            }
        }

        /// <summary>
        /// Each yield of null resumes on the next frame, so the second pass runs two frames after
        /// scheduling.
        /// </summary>
        private static IEnumerator StabilizeSpawnedObjectAfterSpawnDelay(GameObject spawnedObject)
        {
            yield return null;
            yield return null;

            // Unity's null check also catches an object destroyed during the wait, which ends the
            // routine without touching it.
            if (spawnedObject == null)
            {
                yield break;
            }

            StabilizeSpawnedObjectNow(spawnedObject);
        }

        private static void StabilizeSpawnedObjectNow(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return;
            }

            // The lift happens before velocities are zeroed, so the body does not keep any motion
            // it had while overlapping the floor.
            TryLiftSpawnedObjectAboveGround(spawnedObject);

            try
            {
                // Passing true includes bodies on inactive children.
                Rigidbody[] bodies = spawnedObject.GetComponentsInChildren<Rigidbody>(true);

                foreach (Rigidbody body in bodies)
                {
                    // Only non-kinematic bodies have their velocities cleared.
                    if (body == null || body.isKinematic)
                    {
                        continue;
                    }

                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
                // Object may not have a rigidbody. That is normal depending on the prefab.
            }
        }

        /// <summary>
        /// The object is moved upward only, never down. This happens only when a floor-like surface
        /// is found under its bounds centre and the object's lowest bound sits less than 0.08 above
        /// it.
        /// </summary>
        private static void TryLiftSpawnedObjectAboveGround(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return;
            }

            Bounds objectBounds;
            if (!TryGetSpawnedObjectBounds(spawnedObject, out objectBounds))
            {
                return;
            }

            // The ray starts above both the bounds top and the pivot, so it begins outside the
            // object and passes down through it to the floor.
            Vector3 rayOrigin = new Vector3(
                objectBounds.center.x,
                Mathf.Max(objectBounds.max.y, spawnedObject.transform.position.y) + SpawnedObjectFloorRayStartPadding,
                objectBounds.center.z);

            int hitCount = Physics.RaycastNonAlloc(
                rayOrigin,
                Vector3.down,
                SpawnedObjectFloorHits,
                SpawnedObjectFloorRayDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            bool foundFloor = false;
            RaycastHit bestHit = new RaycastHit();
            float bestDistanceFromBoundsMin = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = SpawnedObjectFloorHits[i];

                if (hit.collider == null || hit.normal.y < MinimumGroundNormalY)
                {
                    continue;
                }

                // The ray crosses the object's own colliders first, so those hits are skipped.
                if (IsColliderPartOfSpawnedObject(hit.collider, spawnedObject))
                {
                    continue;
                }

                // Hits on physics clutter, such as other loose objects, are not treated as floor.
                if (IsPhysicsClutterCollider(hit.collider, spawnedObject.transform.position))
                {
                    continue;
                }

                // The winning hit is the one nearest the object's current bottom, not the highest.
                // A floor just under a slightly sunk object beats a shelf further above it.
                float distanceFromBoundsMin = Mathf.Abs(hit.point.y - objectBounds.min.y);

                if (distanceFromBoundsMin < bestDistanceFromBoundsMin)
                {
                    bestDistanceFromBoundsMin = distanceFromBoundsMin;
                    bestHit = hit;
                    foundFloor = true;
                }
            }

            if (!foundFloor)
            {
                return;
            }

            // Example: floor at y = 1.0 and bounds min at 0.5 gives a required min of 1.08 and a
            // lift of 0.58. A bounds min of 1.1 already satisfies the check and nothing moves.
            float requiredMinY = bestHit.point.y + SpawnedObjectGroundClearance;

            if (objectBounds.min.y >= requiredMinY)
            {
                return;
            }

            float liftAmount = requiredMinY - objectBounds.min.y;

            // A lift above 3 units is skipped. In that case the chosen surface is probably not the
            // floor the object belongs on.
            if (liftAmount <= 0.0f || liftAmount > MaximumSpawnedObjectLiftCorrection)
            {
                return;
            }

            spawnedObject.transform.position += Vector3.up * liftAmount;
        }

        /// <summary>
        /// This returns the union of the object's solid collider bounds. Renderer bounds are used
        /// only if no usable collider bounds exist. It returns false when neither source gives a
        /// non-degenerate box.
        /// </summary>
        private static bool TryGetSpawnedObjectBounds(GameObject spawnedObject, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;

            try
            {
                Collider[] colliders = spawnedObject.GetComponentsInChildren<Collider>(true);

                foreach (Collider collider in colliders)
                {
                    // Disabled colliders and triggers are left out, so the bounds reflect only
                    // surfaces that can rest on the floor.
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }

                    Bounds candidateBounds = collider.bounds;

                    // Near-zero boxes are skipped so they cannot stretch the union toward an
                    // unrelated point.
                    if (candidateBounds.size.sqrMagnitude <= 0.0001f)
                    {
                        continue;
                    }

                    if (!found)
                    {
                        bounds = candidateBounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(candidateBounds);
                    }
                }
            }
            catch
            {
                // Fall through to renderer bounds below.
            }

            if (found)
            {
                return true;
            }

            // Renderer bounds are reached only when no collider contributed. Colliders and
            // renderers are never mixed in one result.
            try
            {
                Renderer[] renderers = spawnedObject.GetComponentsInChildren<Renderer>(true);

                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled)
                    {
                        continue;
                    }

                    Bounds candidateBounds = renderer.bounds;

                    if (candidateBounds.size.sqrMagnitude <= 0.0001f)
                    {
                        continue;
                    }

                    if (!found)
                    {
                        bounds = candidateBounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(candidateBounds);
                    }
                }
            }
            catch
            {
                // Nothing else we can do.
            }

            return found;
        }

        /// <summary>
        /// This checks whether the hit collider sits on the spawned object itself or anywhere
        /// beneath it in the transform hierarchy.
        /// </summary>
        private static bool IsColliderPartOfSpawnedObject(Collider collider, GameObject spawnedObject)
        {
            if (collider == null || spawnedObject == null)
            {
                return false;
            }

            Transform colliderTransform = collider.transform;
            Transform spawnedTransform = spawnedObject.transform;

            return colliderTransform == spawnedTransform || colliderTransform.IsChildOf(spawnedTransform);
        }

        /// <summary>
        /// Only the Avatar's transform is used. A target without an Avatar yields null, and callers
        /// then fall back to the preferred position.
        /// </summary>
        private static Transform ResolveTargetTransform(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return null;
            }

            if (target.Avatar != null)
            {
                return target.Avatar.transform;
            }

            return null;
        }

        /// <summary>
        /// Probes come in this order: the preferred position, 24 local probes in three radii, then
        /// 48 origin-ring probes. Probes within 0.2 horizontally of an earlier one are dropped, so
        /// there are at most 73. Local probes keep the preferred y and ring probes keep the origin
        /// y; grounding later replaces y.
        /// </summary>
        private static List<Vector3> BuildCandidateProbes(Vector3 origin, Vector3 forward, Vector3 preferredPosition)
        {
            List<Vector3> probes = new List<Vector3>();

            AddUniqueProbe(probes, preferredPosition);

            Vector3 flatForward = forward;
            flatForward.y = 0.0f;

            // A forward that points straight up or down has no horizontal part. The direction from
            // origin to the preferred position is tried next, and world forward is the final
            // fallback.
            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = preferredPosition - origin;
                flatForward.y = 0.0f;
            }

            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = Vector3.forward;
            }

            flatForward.Normalize();

            // Rotating the flat forward a quarter turn in the horizontal plane gives the right
            // vector: forward (0,0,1) yields right (1,0,0).
            Vector3 flatRight = new Vector3(flatForward.z, 0.0f, -flatForward.x);

            AddPreferredLocalProbes(probes, preferredPosition, flatForward, flatRight, PreferredLocalSearchRadiusA);
            AddPreferredLocalProbes(probes, preferredPosition, flatForward, flatRight, PreferredLocalSearchRadiusB);
            AddPreferredLocalProbes(probes, preferredPosition, flatForward, flatRight, PreferredLocalSearchRadiusC);

            foreach (float distance in TargetRingDistances)
            {
                foreach (float angle in DirectionAngles)
                {
                    Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * flatForward;
                    AddUniqueProbe(probes, origin + direction.normalized * distance);
                }
            }

            return probes;
        }

        private static void AddPreferredLocalProbes(
            List<Vector3> probes,
            Vector3 preferredPosition,
            Vector3 flatForward,
            Vector3 flatRight,
            float radius)
        {
            AddUniqueProbe(probes, preferredPosition + flatForward * radius);
            AddUniqueProbe(probes, preferredPosition - flatForward * radius);
            AddUniqueProbe(probes, preferredPosition + flatRight * radius);
            AddUniqueProbe(probes, preferredPosition - flatRight * radius);

            // Diagonals are normalized so they sit on the same radius as the axis probes, instead
            // of about 1.41 times farther out.
            AddUniqueProbe(probes, preferredPosition + (flatForward + flatRight).normalized * radius);
            AddUniqueProbe(probes, preferredPosition + (flatForward - flatRight).normalized * radius);
            AddUniqueProbe(probes, preferredPosition + (-flatForward + flatRight).normalized * radius);
            AddUniqueProbe(probes, preferredPosition + (-flatForward - flatRight).normalized * radius);
        }

        /// <summary>
        /// Two probes count as duplicates when their x/z positions are within 0.2. Height is
        /// ignored, and the first probe added keeps its place in the order.
        /// </summary>
        private static void AddUniqueProbe(List<Vector3> probes, Vector3 probe)
        {
            if (probes == null)
            {
                return;
            }

            Vector2 probe2 = new Vector2(probe.x, probe.z);

            foreach (Vector3 existing in probes)
            {
                Vector2 existing2 = new Vector2(existing.x, existing.z);

                if ((existing2 - probe2).sqrMagnitude <= 0.20f * 0.20f)
                {
                    return;
                }
            }

            probes.Add(probe);
        }

        /// <summary>
        /// The probe is grounded, optionally shifted toward the NavMesh, lifted by the footprint,
        /// and then checked for clearance. Only a failed grounding or failed clearance rejects it;
        /// a failed NavMesh step just leaves the physical ground point in use.
        /// </summary>
        private static bool TryResolveCandidate(
            Vector3 probe,
            Vector3 origin,
            Footprint footprint,
            out Vector3 candidate,
            out string report)
        {
            candidate = probe;
            report = "";

            Vector3 groundedProbe;
            string groundReport;

            if (!TryProjectToGround(probe, origin, out groundedProbe, out groundReport))
            {
                report = groundReport;
                return false;
            }

            Vector3 finalPoint = groundedProbe;
            string navMeshReport = "NavMesh adjustment skipped.";

            NavMeshHit navMeshHit;

            // This finds the nearest NavMesh point within 2.75 of the grounded probe, across all
            // areas.
            if (NavMesh.SamplePosition(groundedProbe, out navMeshHit, NavMeshSampleRadius, NavMesh.AllAreas))
            {
                // Only the NavMesh x/z is taken. Height is re-derived from physical ground,
                // because the NavMesh surface can sit above or below the colliders.
                Vector3 sampled = new Vector3(navMeshHit.position.x, groundedProbe.y, navMeshHit.position.z);
                Vector3 sampledGround;
                string sampledGroundReport;

                if (TryProjectToGround(sampled, origin, out sampledGround, out sampledGroundReport))
                {
                    float verticalDelta = Mathf.Abs(sampledGround.y - groundedProbe.y);

                    // Example: grounded y = 0.0. A reprojected y of 0.5 (delta 0.5) is accepted,
                    // while 1.0 (delta 1.0) exceeds 0.65 and the original grounded point is kept.
                    if (verticalDelta <= MaximumNavMeshVerticalAdjustment)
                    {
                        finalPoint = sampledGround;
                        navMeshReport =
                            "NavMesh adjusted horizontal placement and the adjusted point was reprojected onto physical ground. Vertical adjustment: " +
                            verticalDelta.ToString("0.###") + ". " + sampledGroundReport;
                    }
                    else
                    {
                        navMeshReport =
                            "NavMesh adjustment ignored because the reprojected physical ground changed height by " +
                            verticalDelta.ToString("0.###") + ", above limit " +
                            MaximumNavMeshVerticalAdjustment.ToString("0.###") + ".";
                    }
                }
                else
                {
                    navMeshReport =
                        "NavMesh adjustment ignored because its horizontal position could not be reprojected onto physical ground. " +
                        sampledGroundReport;
                }
            }

            // The lift is added before the clearance test, so the boxes are measured from the
            // lifted spawn point, not the floor.
            candidate = finalPoint + Vector3.up * footprint.SpawnLift;

            string clearanceReport;
            if (!IsPlacementClear(candidate, footprint, out clearanceReport))
            {
                report = groundReport + " " + navMeshReport + " Clearance rejected. " + clearanceReport;
                return false;
            }

            report = groundReport + " " + navMeshReport + " Clearance accepted. " + clearanceReport;
            return true;
        }

        /// <summary>
        /// This casts straight down at the probe's x/z on the Default layer, ignoring triggers.
        /// Among floor-like hits inside the height window, it picks the one closest to the origin
        /// height. On failure, groundPoint stays equal to the probe.
        /// </summary>
        private static bool TryProjectToGround(Vector3 probe, Vector3 origin, out Vector3 groundPoint, out string report)
        {
            groundPoint = probe;
            report = "";

            // Starting above the higher of probe and origin keeps low probes from beginning under
            // a floor the origin stands on.
            Vector3 rayOrigin = new Vector3(
                probe.x,
                Mathf.Max(probe.y, origin.y) + GroundRayStartHeight,
                probe.z);

            int hitCount = Physics.RaycastNonAlloc(
                rayOrigin,
                Vector3.down,
                GroundHits,
                GroundRayDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            if (hitCount <= 0)
            {
                report = "No ground raycast hit.";
                return false;
            }

            bool foundAcceptableHit = false;
            RaycastHit bestHit = new RaycastHit();
            float bestDistanceFromOriginY = float.MaxValue;
            StringBuilder rejectedHeightHitBuilder = new StringBuilder();

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = GroundHits[i];

                if (hit.collider == null)
                {
                    continue;
                }

                if (hit.normal.y < MinimumGroundNormalY)
                {
                    continue;
                }

                // Only one of the two deltas can be positive. Each is compared with its own limit,
                // giving an asymmetric window around the origin height.
                float deltaAbove = hit.point.y - origin.y;
                float deltaBelow = origin.y - hit.point.y;

                if (deltaAbove > MaximumGroundHeightAboveOrigin || deltaBelow > MaximumGroundHeightBelowOrigin)
                {
                    // Rejected-hit text is capped near 420 characters. The check happens before
                    // appending, so the final entry may run a little past that.
                    if (rejectedHeightHitBuilder.Length < 420)
                    {
                        if (rejectedHeightHitBuilder.Length > 0)
                        {
                            rejectedHeightHitBuilder.Append("; ");
                        }

                        rejectedHeightHitBuilder.Append(hit.collider.name);
                        rejectedHeightHitBuilder.Append(" y=");
                        rejectedHeightHitBuilder.Append(hit.point.y.ToString("0.###"));
                        rejectedHeightHitBuilder.Append(" originDelta=");
                        rejectedHeightHitBuilder.Append((hit.point.y - origin.y).ToString("0.###"));
                    }

                    continue;
                }

                // The hit closest to the origin height wins, rather than the first or highest hit.
                // Where floors are stacked, the floor at the origin's level beats one above or
                // below it.
                float distanceFromOriginY = Mathf.Abs(hit.point.y - origin.y);

                if (distanceFromOriginY < bestDistanceFromOriginY)
                {
                    bestHit = hit;
                    bestDistanceFromOriginY = distanceFromOriginY;
                    foundAcceptableHit = true;
                }
            }

            if (!foundAcceptableHit)
            {
                report =
                    "No acceptable floor-like ground hit was found within height limits. Rejected height hits: " +
                    rejectedHeightHitBuilder.ToString();
                return false;
            }

            groundPoint = bestHit.point;

            report =
                "Ground hit " + bestHit.collider.name +
                " at " + groundPoint.ToString() +
                "; origin height delta " +
                (groundPoint.y - origin.y).ToString("0.###") + ".";

            return true;
        }

        /// <summary>
        /// The hard check runs first and the clutter check only if it passes. A rejection report
        /// therefore holds just the first failing check.
        /// </summary>
        private static bool IsPlacementClear(Vector3 candidate, Footprint footprint, out string report)
        {
            report = "";

            string hardReport;
            if (IsHardBlocked(candidate, footprint, out hardReport))
            {
                report = hardReport;
                return false;
            }

            string clutterReport;
            if (IsTooCloseToPhysicsClutter(candidate, footprint, out clutterReport))
            {
                report = clutterReport;
                return false;
            }

            report = "Hard clearance clear. " + hardReport + " Clutter clearance clear. " + clutterReport;
            return true;
        }

        /// <summary>
        /// The box's bottom sits 0.05 above the candidate. Example for SmallItem: candidate y =
        /// 1.35 gives a centre at 1.825 and a box spanning y 1.40 to 2.25, 0.35 each way
        /// horizontally. The box is axis-aligned.
        /// </summary>
        private static bool IsHardBlocked(Vector3 candidate, Footprint footprint, out string report)
        {
            Vector3 center = candidate + Vector3.up * (0.05f + footprint.HardHeight * 0.5f);
            Vector3 halfExtents = new Vector3(footprint.HardRadius, footprint.HardHeight * 0.5f, footprint.HardRadius);

            int hitCount = Physics.OverlapBoxNonAlloc(
                center,
                halfExtents,
                ClearanceHits,
                Quaternion.identity,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = ClearanceHits[i];

                // Any enabled, active, non-trigger Default-layer collider that is not a thin floor
                // piece blocks the spot, including walls and props.
                if (!IsColliderRelevantForHardBlock(collider, candidate))
                {
                    continue;
                }

                report = "Hard clearance blocked by " + DescribeCollider(collider) + ".";
                return true;
            }

            report = "Hard hit count: " + hitCount.ToString() + ".";
            return false;
        }

        /// <summary>
        /// This uses a wider, taller box on all layers, and includes triggers. Only colliders
        /// classified as physics clutter cause rejection; the first such collider ends the check.
        /// </summary>
        private static bool IsTooCloseToPhysicsClutter(Vector3 candidate, Footprint footprint, out string report)
        {
            Vector3 center = candidate + Vector3.up * (0.05f + footprint.ClutterHeight * 0.5f);
            Vector3 halfExtents = new Vector3(footprint.ClutterRadius, footprint.ClutterHeight * 0.5f, footprint.ClutterRadius);

            int hitCount = Physics.OverlapBoxNonAlloc(
                center,
                halfExtents,
                ClearanceHits,
                Quaternion.identity,
                SpawnBlockerLayerMask,
                QueryTriggerInteraction.Collide);

            int relevantClutterCount = 0;

            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = ClearanceHits[i];

                // Colliders that pass the earlier filters but are not clutter, such as players and
                // static geometry, do not block here.
                if (!IsPhysicsClutterCollider(collider, candidate))
                {
                    continue;
                }

                relevantClutterCount++;
                report = "Too close to spawn-blocking physics clutter: " + DescribeCollider(collider) + ".";
                return true;
            }

            report =
                "Clutter hit count across all layers: " + hitCount.ToString() +
                "; relevant clutter: " + relevantClutterCount.ToString() + ".";
            return false;
        }

        /// <summary>
        /// Thin surfaces at or below the candidate are excluded, so the floor under the spawn point
        /// never blocks its own box.
        /// </summary>
        private static bool IsColliderRelevantForHardBlock(Collider collider, Vector3 candidate)
        {
            if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (IsFloorLikeCollider(collider, candidate))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Players and avatars are never clutter. Cached PhysGrabObject or clutter-hierarchy flags
        /// always are. Any other collider with a rigidbody counts unless it is floor-like, and this
        /// test ignores isTrigger.
        /// </summary>
        private static bool IsPhysicsClutterCollider(Collider collider, Vector3 candidate)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
            {
                return false;
            }

            ColliderClassification classification = GetCachedColliderClassification(collider);

            if ((classification & ColliderClassification.PlayerOrAvatar) != 0)
            {
                return false;
            }

            if ((classification & ColliderClassification.PhysGrabObject) != 0 ||
                (classification & ColliderClassification.PhysicsClutterHierarchy) != 0)
            {
                return true;
            }

            if (collider.attachedRigidbody != null && !IsFloorLikeCollider(collider, candidate))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The classification is computed once per collider per scene and served from the cache
        /// afterwards. The scene check runs first so entries never outlive a scene change.
        /// </summary>
        private static ColliderClassification GetCachedColliderClassification(Collider collider)
        {
            if (collider == null)
            {
                return ColliderClassification.None;
            }

            RefreshColliderClassificationCacheForScene();

            int instanceId = collider.GetInstanceID();
            ColliderClassificationCacheEntry cachedEntry;

            // The stored reference must match the queried collider; otherwise the entry belongs to
            // another object under the same key and is recomputed.
            if (ColliderClassificationCache.TryGetValue(instanceId, out cachedEntry) &&
                cachedEntry != null &&
                cachedEntry.Collider == collider)
            {
                return cachedEntry.Classification;
            }

            ColliderClassification classification = ComputeColliderClassification(collider);

            // Clearing everything at the cap keeps memory bounded without tracking entry age.
            // Later lookups simply recompute.
            if (ColliderClassificationCache.Count >= MaximumColliderClassificationCacheEntries)
            {
                ColliderClassificationCache.Clear();
            }

            ColliderClassificationCache[instanceId] = new ColliderClassificationCacheEntry
            {
                Collider = collider,
                Classification = classification
            };

            return classification;
        }

        /// <summary>
        /// The cache is cleared whenever the active scene handle differs from the last one seen. If
        /// reading the scene throws, the handle falls back to int.MinValue.
        /// </summary>
        private static void RefreshColliderClassificationCacheForScene()
        {
            int sceneHandle = int.MinValue;

            try
            {
                Scene activeScene = SceneManager.GetActiveScene();
                sceneHandle = activeScene.IsValid() ? activeScene.handle : int.MinValue;
            }
            catch
            {
                sceneHandle = int.MinValue;
            }

            if (sceneHandle == colliderClassificationSceneHandle)
            {
                return;
            }

            colliderClassificationSceneHandle = sceneHandle;
            ColliderClassificationCache.Clear();
        }

        /// <summary>
        /// A player or avatar match returns at once with only that flag. Otherwise the
        /// PhysGrabObject and clutter-hierarchy checks both run and can both set their flags.
        /// </summary>
        private static ColliderClassification ComputeColliderClassification(Collider collider)
        {
            ColliderClassification classification = ColliderClassification.None;

            if (ComputeIsPlayerOrAvatarCollider(collider))
            {
                classification |= ColliderClassification.PlayerOrAvatar;
                return classification;
            }

            if (HasComponentInBoundedHierarchy<PhysGrabObject>(collider))
            {
                classification |= ColliderClassification.PhysGrabObject;
            }

            if (HierarchyLooksLikePhysicsClutter(collider))
            {
                classification |= ColliderClassification.PhysicsClutterHierarchy;
            }

            return classification;
        }

        /// <summary>
        /// This returns true if a PlayerAvatar or PlayerController component appears within the
        /// bounded ancestor or descendant walk. Failing that, it returns true if the collider's
        /// transform or up to seven ancestors have "Player" or "Avatar" anywhere in their name, in
        /// any letter case.
        /// </summary>
        private static bool ComputeIsPlayerOrAvatarCollider(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            if (HasComponentInBoundedHierarchy<PlayerAvatar>(collider) ||
                HasComponentInBoundedHierarchy<PlayerController>(collider))
            {
                return true;
            }

            Transform transform = collider.transform;
            int depth = 0;

            while (transform != null && depth < ColliderClassificationParentDepth)
            {
                string name = transform.name ?? "";

                if (name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Avatar", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                transform = transform.parent;
                depth++;
            }

            return false;
        }

        /// <summary>
        /// Every component on the collider's transform and up to seven ancestors is checked first,
        /// then a bounded descendant search. A component that fails to enumerate is treated as
        /// having no components.
        /// </summary>
        private static bool HierarchyLooksLikePhysicsClutter(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            Transform transform = collider.transform;
            int depth = 0;

            while (transform != null && depth < ColliderClassificationParentDepth)
            {
                Component[] components;

                try
                {
                    components = transform.GetComponents<Component>();
                }
                catch
                {
                    components = Array.Empty<Component>();
                }

                foreach (Component component in components)
                {
                    if (ComponentLooksLikePhysicsClutter(component))
                    {
                        return true;
                    }
                }

                transform = transform.parent;
                depth++;
            }

            int visitedTransforms = 0;
            return ChildHierarchyLooksLikePhysicsClutter(collider.transform, 0, ref visitedTransforms);
        }

        /// <summary>
        /// Depths 0 through 3 are searched, which is four levels counting the collider's own
        /// transform. The shared visited counter caps the whole search at 32 transforms, so wide
        /// hierarchies are only partly scanned.
        /// </summary>
        private static bool ChildHierarchyLooksLikePhysicsClutter(Transform transform, int depth, ref int visitedTransforms)
        {
            if (transform == null || depth > ColliderClassificationChildDepth || visitedTransforms >= ColliderClassificationMaximumChildTransforms)
            {
                return false;
            }

            visitedTransforms++;

            Component[] components;

            try
            {
                components = transform.GetComponents<Component>();
            }
            catch
            {
                components = Array.Empty<Component>();
            }

            foreach (Component component in components)
            {
                if (ComponentLooksLikePhysicsClutter(component))
                {
                    return true;
                }
            }

            int childCount = transform.childCount;

            for (int i = 0; i < childCount; i++)
            {
                if (visitedTransforms >= ColliderClassificationMaximumChildTransforms)
                {
                    break;
                }

                Transform child = transform.GetChild(i);

                if (ChildHierarchyLooksLikePhysicsClutter(child, depth + 1, ref visitedTransforms))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The upward walk checks the collider's transform and up to seven parents. The downward
        /// walk reuses the same depth and 32-transform caps as the clutter search. A GetComponent
        /// that throws on one transform is skipped without stopping the walk.
        /// </summary>
        private static bool HasComponentInBoundedHierarchy<T>(Collider collider) where T : Component
        {
            if (collider == null)
            {
                return false;
            }

            Transform transform = collider.transform;
            int parentDepth = 0;

            while (transform != null && parentDepth < ColliderClassificationParentDepth)
            {
                try
                {
                    if (transform.GetComponent<T>() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Some collider parents can contain broken or editor-only components.
                }

                transform = transform.parent;
                parentDepth++;
            }

            int visitedTransforms = 0;
            return HasComponentInBoundedChildren<T>(collider.transform, 0, ref visitedTransforms);
        }

        /// <summary>
        /// The counter is passed by reference so every branch draws from one budget. Once 32
        /// transforms are visited, the remaining siblings are skipped.
        /// </summary>
        private static bool HasComponentInBoundedChildren<T>(Transform transform, int depth, ref int visitedTransforms) where T : Component
        {
            if (transform == null || depth > ColliderClassificationChildDepth || visitedTransforms >= ColliderClassificationMaximumChildTransforms)
            {
                return false;
            }

            visitedTransforms++;

            try
            {
                if (transform.GetComponent<T>() != null)
                {
                    return true;
                }
            }
            catch
            {
                // Some child objects can contain broken or editor-only components.
            }

            int childCount = transform.childCount;

            for (int i = 0; i < childCount; i++)
            {
                if (visitedTransforms >= ColliderClassificationMaximumChildTransforms)
                {
                    break;
                }

                Transform child = transform.GetChild(i);

                if (HasComponentInBoundedChildren<T>(child, depth + 1, ref visitedTransforms))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matching is by substring of the runtime type name, ignoring case, so any component whose
        /// type name contains one of these words marks the hierarchy as clutter.
        /// </summary>
        private static bool ComponentLooksLikePhysicsClutter(Component component)
        {
            if (component == null)
            {
                return false;
            }

            Type type = component.GetType();
            string typeName = type == null ? "" : type.Name;

            return typeName.IndexOf("PhysGrab", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("Valuable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("Cart", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A collider counts as floor-like when its top is at most 0.12 above the candidate and it
        /// is no taller than 0.5. A 0.3-tall slab topping out at candidate.y + 0.1 qualifies; a
        /// 0.6-tall crate does not.
        /// </summary>
        private static bool IsFloorLikeCollider(Collider collider, Vector3 candidate)
        {
            if (collider == null)
            {
                return false;
            }

            Bounds bounds = collider.bounds;

            return bounds.max.y <= candidate.y + 0.12f && bounds.size.y <= 0.50f;
        }

        /// <summary>
        /// This builds the collider name, its type and its rigidbody state, for use in rejection
        /// text.
        /// </summary>
        private static string DescribeCollider(Collider collider)
        {
            if (collider == null)
            {
                return "null collider";
            }

            Rigidbody body = collider.attachedRigidbody;
            string bodyText = body == null ? "no rigidbody" : "rigidbody " + body.name + ", kinematic=" + body.isKinematic;

            return collider.name + " (" + collider.GetType().Name + ", " + bodyText + ")";
        }

        /// <summary>
        /// Sizes other than the three listed all get the default footprint, whose dimensions sit
        /// between SmallItem and Valuable. Each call returns a new instance.
        /// </summary>
        private static Footprint GetFootprint(RtiSafeSpawnPlacementSize size)
        {
            if (size == RtiSafeSpawnPlacementSize.SmallItem)
            {
                return new Footprint
                {
                    HardRadius = 0.35f,
                    HardHeight = 0.85f,
                    ClutterRadius = 0.85f,
                    ClutterHeight = 1.05f,
                    SpawnLift = 0.35f
                };
            }

            if (size == RtiSafeSpawnPlacementSize.Valuable)
            {
                return new Footprint
                {
                    HardRadius = 0.65f,
                    HardHeight = 1.15f,
                    ClutterRadius = 1.35f,
                    ClutterHeight = 1.25f,
                    SpawnLift = 0.55f
                };
            }

            if (size == RtiSafeSpawnPlacementSize.LargeValuable)
            {
                return new Footprint
                {
                    HardRadius = 0.90f,
                    HardHeight = 1.40f,
                    ClutterRadius = 1.75f,
                    ClutterHeight = 1.55f,
                    SpawnLift = 0.75f
                };
            }

            return new Footprint
            {
                HardRadius = 0.50f,
                HardHeight = 1.00f,
                ClutterRadius = 1.10f,
                ClutterHeight = 1.15f,
                SpawnLift = 0.45f
            };
        }

        /// <summary>
        /// Nothing more is appended once the builder passes 1600 characters. The last entry may
        /// push it well beyond that, and every entry after it is dropped.
        /// </summary>
        private static void AppendLimitedRejection(StringBuilder builder, string reason)
        {
            if (builder == null)
            {
                return;
            }

            if (builder.Length > 1600)
            {
                return;
            }

            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.Append("    - ");
            builder.Append(reason);
        }
    }
}
