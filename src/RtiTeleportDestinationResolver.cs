/*
 * Picks a safe spot to teleport a player, either at a random distance band around an origin or
 * near a requested point. Each search checks the pre-collected point snapshot from
 * RtiTeleportLocationCache first, then falls back to live queries: a downward raycast finds ground
 * and NavMesh.SamplePosition snaps it to the NavMesh. Every candidate, from any source, must pass
 * IsCandidateValid, which checks flat distance, height difference, a HurtCollider probe and a
 * player-sized capsule. The random search walks a list of distance ranges, the configured one
 * first. Every step writes a readable report, and failure reports gather rejection reasons up to a
 * size cap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration
{
    internal static class RtiTeleportDestinationResolver
    {
        /// <summary>
        /// Shared buffer for the ground raycast: RaycastNonAlloc writes at most 24 hits into it,
        /// and any further hits are dropped. Because every call reuses it, hits must be read before
        /// the next query.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[24];
        /// <summary>
        /// Shared buffer for the clearance overlap; only the hit count is read, so a single hit is
        /// enough to block.
        /// </summary>
        private static readonly Collider[] ClearanceHits = new Collider[32];
        private static readonly int DefaultLayerMask = LayerMask.GetMask("Default");
        /// <summary>
        /// Used only by the HurtCollider probe, which also has to hit trigger colliders on the
        /// "Triggers" layer.
        /// </summary>
        private static readonly int DefaultAndTriggersLayerMask = LayerMask.GetMask("Default", "Triggers");

        /// <summary>
        /// Random directions and distances tried for each search range before moving on to the next
        /// range.
        /// </summary>
        private const int AttemptsPerRange = 80;
        private const int CachedCandidateAttempts = 30;
        /// <summary>
        /// The ground ray starts 20 above the desired point and travels 90, so it covers heights
        /// from 20 above to 70 below that point.
        /// </summary>
        private const float RaycastStartHeight = 20f;
        private const float RaycastDistance = 90f;
        /// <summary>
        /// Snap radius used after a ground hit; it is kept small so the point stays close to the
        /// surface that was hit.
        /// </summary>
        private const float NavMeshSampleDistance = 3f;
        /// <summary>
        /// Wider snap radius used when no ground hit exists. It is also the extra maximum-distance
        /// slack given to those candidates in IsCandidateValid.
        /// </summary>
        private const float DesiredPointNavMeshSearchDistance = 10f;
        /// <summary>
        /// Hits whose surface normal has a y below 0.45 are treated as walls or steep slopes; this
        /// rejects surfaces steeper than about 63 degrees.
        /// </summary>
        private const float MinimumGroundNormalY = 0.45f;
        /// <summary>
        /// Limits the height difference from the origin, both for ground hits and for final
        /// candidates.
        /// </summary>
        private const float MaxVerticalDifferenceFromOrigin = 12f;
        /// <summary>
        /// Capsule radius; the capsule spans from 0.75 to 1.8 above the candidate, so including its
        /// end caps it fills 0.4 to 2.15.
        /// </summary>
        private const float PlayerClearanceRadius = 0.35f;
        private const float PlayerClearanceBottom = 0.75f;
        private const float PlayerClearanceHeight = 1.8f;
        /// <summary>
        /// Accepted points are raised this far above the NavMesh surface.
        /// </summary>
        private const float DestinationLift = 0.1f;

        /// <summary>
        /// Returns true with a validated destination. Cached points are tried first, then each
        /// search range in order with AttemptsPerRange random tries each. On failure, destination
        /// is left at origin and the report lists every range that was tried along with the
        /// rejections.
        /// </summary>
        public static bool TryFindDestination(
            Vector3 origin,
            float minimumDistance,
            float maximumDistance,
            out Vector3 destination,
            out string report)
        {
            destination = origin;
            report = "";

            // Negative bounds become 0 and reversed bounds are swapped, so a request of (30, 10)
            // is searched as 10 to 30.
            minimumDistance = Mathf.Max(0f, minimumDistance);
            maximumDistance = Mathf.Max(0f, maximumDistance);

            if (maximumDistance < minimumDistance)
            {
                float swap = minimumDistance;
                minimumDistance = maximumDistance;
                maximumDistance = swap;
            }

            // A band with maximum 0.01 or less cannot give a useful destination, so the search
            // ends before any physics queries run.
            if (maximumDistance <= 0.01f)
            {
                report = "Maximum distance was too small.";
                return false;
            }

            string cacheReport = "";
            // Whatever the outcome, cacheReport keeps the cache result so a later live success can
            // attach it.
            if (TryFindDestinationFromCache(origin, minimumDistance, maximumDistance, out destination, out cacheReport))
            {
                report = cacheReport;
                return true;
            }

            List<SearchRange> ranges = BuildSearchRanges(minimumDistance, maximumDistance);
            StringBuilder allReport = new StringBuilder();

            // Ranges are tried in list order, so the configured band wins over the fallback bands
            // whenever it yields a point.
            foreach (SearchRange range in ranges)
            {
                if (range == null)
                {
                    continue;
                }

                if (TryFindDestinationInRange(
                    origin,
                    range.Minimum,
                    range.Maximum,
                    range.Label,
                    out destination,
                    out report))
                {
                    // cacheReport only has text here if the cache search failed, so this records
                    // why the cache was skipped.
                    if (!string.IsNullOrWhiteSpace(cacheReport))
                    {
                        report += "\n    Cache: " + cacheReport;
                    }

                    return true;
                }

                // Each failed range adds its whole report as a single rejection line, capped by
                // AppendLimitedRejection.
                AppendLimitedRejection(allReport, report);
            }

            // The cache report is not part of this failure summary; only the range attempts are
            // listed.
            report =
                "No valid teleport destination was found.\n" +
                "    Origin: " + origin + "\n" +
                "    Configured minimum distance: " + minimumDistance.ToString("0.###") + "\n" +
                "    Configured maximum distance: " + maximumDistance.ToString("0.###") + "\n" +
                "    Search ranges tried: " + FormatSearchRanges(ranges) + "\n" +
                "    Attempts per range: " + AttemptsPerRange + "\n" +
                "    Rejections:\n" + allReport.ToString().TrimEnd();

            return false;
        }

        /// <summary>
        /// Finds a destination as close as possible to desiredPoint while still honoring the
        /// distance band around origin. It tries, in order: the cached points nearest desiredPoint,
        /// a ground-projected point, a wider NavMesh snap, and finally the general random resolver.
        /// desiredPoint itself does not have to lie inside the band, since every candidate is
        /// validated against origin.
        /// </summary>
        public static bool TryFindDestinationNearDesired(
            Vector3 origin,
            Vector3 desiredPoint,
            float minimumDistance,
            float maximumDistance,
            out Vector3 destination,
            out string report)
        {
            // This method has no 0.01 maximum check of its own; a tiny band simply fails
            // validation and is then rejected by TryFindDestination.
            destination = desiredPoint;
            report = "";

            minimumDistance = Mathf.Max(0f, minimumDistance);
            maximumDistance = Mathf.Max(0f, maximumDistance);

            if (maximumDistance < minimumDistance)
            {
                float swap = minimumDistance;
                minimumDistance = maximumDistance;
                maximumDistance = swap;
            }

            List<Vector3> cachedPointSnapshot;
            string cacheReport;
            // A failed or empty snapshot skips the cache stage completely and moves on to the live
            // queries.
            if (RtiTeleportLocationCache.TryGetPointSnapshot(out cachedPointSnapshot, out cacheReport)
                && cachedPointSnapshot.Count > 0)
            {
                List<Vector3> eligibleCachedPoints = new List<Vector3>();
                foreach (Vector3 cachedPoint in cachedPointSnapshot)
                {
                    float cachedFlatDistance = Vector2.Distance(
                        new Vector2(origin.x, origin.z),
                        new Vector2(cachedPoint.x, cachedPoint.z));

                    // The band is widened by 0.25 on both sides, the same slack IsCandidateValid
                    // uses, so no point that could pass validation is filtered out here.
                    if (cachedFlatDistance < minimumDistance - 0.25f
                        || cachedFlatDistance > maximumDistance + 0.25f)
                    {
                        continue;
                    }

                    eligibleCachedPoints.Add(cachedPoint);
                }

                // Points are sorted by squared 3D distance to desiredPoint, which avoids a square
                // root and keeps the same order; the nearest eligible point is tried first.
                eligibleCachedPoints.Sort(delegate(Vector3 left, Vector3 right)
                {
                    float leftDistance = (left - desiredPoint).sqrMagnitude;
                    float rightDistance = (right - desiredPoint).sqrMagnitude;
                    return leftDistance.CompareTo(rightDistance);
                });

                // At most the 30 nearest points are checked live, which bounds the cost of the
                // physics probes.
                int cachedAttempts = Math.Min(CachedCandidateAttempts, eligibleCachedPoints.Count);
                for (int i = 0; i < cachedAttempts; i++)
                {
                    Vector3 cachedCandidate = eligibleCachedPoints[i];
                    string cachedValidationReport;

                    // Cached points already lie on the NavMesh, so they get no extra
                    // maximum-distance tolerance.
                    if (!IsCandidateValid(
                        origin,
                        cachedCandidate,
                        minimumDistance,
                        maximumDistance,
                        0f,
                        out cachedValidationReport))
                    {
                        continue;
                    }

                    destination = cachedCandidate;
                    report =
                        "Accepted the cached NavMesh point nearest the desired destination. " +
                        "Desired: " + desiredPoint + "; destination: " + destination +
                        "; eligible cached points: " + eligibleCachedPoints.Count +
                        "; cache: " + cacheReport +
                        "; validation: " + cachedValidationReport;
                    return true;
                }
            }

            Vector3 groundedCandidate;
            string groundReport;
            // Unlike the random range search, a grounded candidate that fails validation still
            // falls through to the NavMesh search below.
            if (TryResolveCandidateFromGround(origin, desiredPoint, out groundedCandidate, out groundReport))
            {
                string groundedValidationReport;
                if (IsCandidateValid(
                    origin,
                    groundedCandidate,
                    minimumDistance,
                    maximumDistance,
                    DesiredPointNavMeshSearchDistance,
                    out groundedValidationReport))
                {
                    destination = groundedCandidate;
                    report =
                        "Accepted a grounded NavMesh destination near the requested point. " +
                        groundReport + " " + groundedValidationReport;
                    return true;
                }
            }

            Vector3 fallbackCandidate;
            string fallbackReport;
            // The NavMesh search is centered on desiredPoint itself, not on a ground hit, so it
            // can find NavMesh up to 10 away in any direction, including other floors.
            if (TryResolveCandidateFromNavMeshSearch(desiredPoint, out fallbackCandidate, out fallbackReport))
            {
                string fallbackValidationReport;
                if (IsCandidateValid(
                    origin,
                    fallbackCandidate,
                    minimumDistance,
                    maximumDistance,
                    DesiredPointNavMeshSearchDistance,
                    out fallbackValidationReport))
                {
                    destination = fallbackCandidate;
                    report =
                        "Accepted a NavMesh destination near the requested point. " +
                        fallbackReport + " " + fallbackValidationReport;
                    return true;
                }
            }

            string normalReport;
            // This call overwrites destination; on failure destination is reset to desiredPoint
            // below, because the call leaves it at origin.
            if (TryFindDestination(origin, minimumDistance, maximumDistance, out destination, out normalReport))
            {
                report =
                    "The desired tether destination was not usable, so the normal safe teleport resolver was used. " +
                    normalReport;
                return true;
            }

            destination = desiredPoint;
            report =
                "No safe destination could be resolved near the desired point or through the normal teleport resolver.";
            return false;
        }

        /// <summary>
        /// Draws random cached points whose flat distance from origin lies within the band, with
        /// 0.25 slack, and validates up to 30 of them live. It returns false, with a reason, when
        /// the snapshot is unavailable, empty, holds no point in the band, or every point tried
        /// fails validation.
        /// </summary>
        private static bool TryFindDestinationFromCache(
            Vector3 origin,
            float minimumDistance,
            float maximumDistance,
            out Vector3 destination,
            out string report)
        {
            destination = origin;
            report = "";

            List<Vector3> cachedPoints;
            string cacheReport;

            if (!RtiTeleportLocationCache.TryGetPointSnapshot(out cachedPoints, out cacheReport))
            {
                report = "Cached NavMesh destination search skipped. " + cacheReport;
                return false;
            }

            if (cachedPoints.Count == 0)
            {
                report = "Cached NavMesh destination search skipped because the cache was empty. " + cacheReport;
                return false;
            }

            List<Vector3> eligiblePoints = new List<Vector3>();

            foreach (Vector3 cachedPoint in cachedPoints)
            {
                float flatDistance = Vector2.Distance(
                    new Vector2(origin.x, origin.z),
                    new Vector2(cachedPoint.x, cachedPoint.z));

                if (flatDistance < minimumDistance - 0.25f)
                {
                    continue;
                }

                if (flatDistance > maximumDistance + 0.25f)
                {
                    continue;
                }

                eligiblePoints.Add(cachedPoint);
            }

            if (eligiblePoints.Count == 0)
            {
                report =
                    "Cached NavMesh destination search found no cached points inside the effective distance range. " +
                    "Cache points: " + cachedPoints.Count +
                    "; range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") +
                    ". " + cacheReport;
                return false;
            }

            // The eligible points are shuffled so repeated teleports from the same spot do not
            // always land on the same cached point.
            ShufflePoints(eligiblePoints);

            // With 12 eligible points, all 12 are tried; with 200, only the first 30 after
            // shuffling are tried.
            int attempts = Math.Min(CachedCandidateAttempts, eligiblePoints.Count);
            StringBuilder rejections = new StringBuilder();

            for (int i = 0; i < attempts; i++)
            {
                Vector3 cachedCandidate = eligiblePoints[i];
                string validationReport;

                if (IsCandidateValid(origin, cachedCandidate, minimumDistance, maximumDistance, 0f, out validationReport))
                {
                    destination = cachedCandidate;
                    report =
                        "Accepted teleport destination from cached NavMesh locations.\n" +
                        "    Search range: cached NavMesh\n" +
                        "    Origin: " + origin + "\n" +
                        "    Destination: " + destination + "\n" +
                        "    Minimum distance used: " + minimumDistance.ToString("0.###") + "\n" +
                        "    Maximum distance used: " + maximumDistance.ToString("0.###") + "\n" +
                        "    Eligible cached points: " + eligiblePoints.Count + "/" + cachedPoints.Count + "\n" +
                        "    Attempt: " + (i + 1) + "/" + attempts + "\n" +
                        "    Cache: " + cacheReport + "\n" +
                        "    Validation: " + validationReport;
                    return true;
                }

                AppendLimitedRejection(rejections, "Cached attempt " + (i + 1) + ": validation rejected. " + validationReport);
            }

            report =
                "Cached NavMesh destination search failed after live validation.\n" +
                "    Eligible cached points: " + eligiblePoints.Count + "/" + cachedPoints.Count + "\n" +
                "    Attempts: " + attempts + "\n" +
                "    Cache: " + cacheReport + "\n" +
                "    Rejections:\n" + rejections.ToString().TrimEnd();
            return false;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle; lists with fewer than two entries are left as they are.
        /// </summary>
        private static void ShufflePoints(List<Vector3> points)
        {
            if (points == null || points.Count <= 1)
            {
                return;
            }

            for (int i = points.Count - 1; i > 0; i--)
            {
                // The integer Random.Range excludes its upper bound, so i + 1 lets an element stay
                // where it is, which keeps every ordering equally likely.
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                Vector3 temp = points[i];
                points[i] = points[swapIndex];
                points[swapIndex] = temp;
            }
        }

        /// <summary>
        /// Runs up to AttemptsPerRange random tries inside one distance band. Each try picks a
        /// point on a circle around origin at origin's height and resolves it to a real floor
        /// position. The first candidate that validates is returned, and the report names the band
        /// and the attempt number.
        /// </summary>
        private static bool TryFindDestinationInRange(
            Vector3 origin,
            float minimumDistance,
            float maximumDistance,
            string rangeLabel,
            out Vector3 destination,
            out string report)
        {
            destination = origin;
            report = "";

            StringBuilder rejections = new StringBuilder();

            for (int attempt = 0; attempt < AttemptsPerRange; attempt++)
            {
                // A random point inside the unit circle is normalized to a direction. The
                // near-zero case is replaced with +x so Normalize never receives a zero vector.
                Vector2 flatOffset = UnityEngine.Random.insideUnitCircle;
                if (flatOffset.sqrMagnitude < 0.001f)
                {
                    flatOffset = Vector2.right;
                }

                flatOffset.Normalize();

                // With a band of 10 to 30, a distance such as 22 and direction (0.6, 0.8) give a
                // desired point 13.2 along x and 17.6 along z from origin.
                float distance = UnityEngine.Random.Range(minimumDistance, maximumDistance);
                Vector3 desiredPoint = origin + new Vector3(flatOffset.x, 0f, flatOffset.y) * distance;

                Vector3 candidate;
                string resolveReport;

                // A ground hit that snaps to the NavMesh but then fails validation counts as a
                // used-up attempt; the NavMesh fallback runs only when ground resolution itself
                // fails.
                if (TryResolveCandidateFromGround(origin, desiredPoint, out candidate, out resolveReport))
                {
                    string validationReport;
                    if (IsCandidateValid(
                        origin,
                        candidate,
                        minimumDistance,
                        maximumDistance,
                        DesiredPointNavMeshSearchDistance,
                        out validationReport))
                    {
                        destination = candidate;
                        report =
                            "Accepted teleport destination.\n" +
                            "    Search range: " + rangeLabel + "\n" +
                            "    Origin: " + origin + "\n" +
                            "    Desired point: " + desiredPoint + "\n" +
                            "    Destination: " + destination + "\n" +
                            "    Minimum distance used: " + minimumDistance.ToString("0.###") + "\n" +
                            "    Maximum distance used: " + maximumDistance.ToString("0.###") + "\n" +
                            "    Attempt: " + (attempt + 1) + "/" + AttemptsPerRange + "\n" +
                            "    Placement: " + resolveReport + "\n" +
                            "    Validation: " + validationReport;
                        return true;
                    }

                    AppendLimitedRejection(rejections, "Attempt " + (attempt + 1) + ": validation rejected. " + validationReport);
                    continue;
                }

                Vector3 fallbackCandidate;
                string fallbackReport;

                // Used when no acceptable ground hit or nearby NavMesh exists, for example when
                // the desired point sits inside a wall or outside the level.
                if (TryResolveCandidateFromNavMeshSearch(desiredPoint, out fallbackCandidate, out fallbackReport))
                {
                    string fallbackValidationReport;
                    if (IsCandidateValid(
                        origin,
                        fallbackCandidate,
                        minimumDistance,
                        maximumDistance,
                        DesiredPointNavMeshSearchDistance,
                        out fallbackValidationReport))
                    {
                        destination = fallbackCandidate;
                        report =
                            "Accepted teleport destination from NavMesh fallback.\n" +
                            "    Search range: " + rangeLabel + "\n" +
                            "    Origin: " + origin + "\n" +
                            "    Desired point: " + desiredPoint + "\n" +
                            "    Destination: " + destination + "\n" +
                            "    Minimum distance used: " + minimumDistance.ToString("0.###") + "\n" +
                            "    Maximum distance used: " + maximumDistance.ToString("0.###") + "\n" +
                            "    Attempt: " + (attempt + 1) + "/" + AttemptsPerRange + "\n" +
                            "    Placement: " + fallbackReport + "\n" +
                            "    Validation: " + fallbackValidationReport;
                        return true;
                    }

                    AppendLimitedRejection(rejections, "Attempt " + (attempt + 1) + ": NavMesh fallback validation rejected. " + fallbackValidationReport);
                    continue;
                }

                // fallbackReport holds only the NavMesh failure; the ground failure reason from
                // resolveReport is not recorded here.
                AppendLimitedRejection(rejections, "Attempt " + (attempt + 1) + ": no ground or NavMesh candidate near desired point " + desiredPoint + ". " + fallbackReport);
            }

            report =
                "Search range failed: " + rangeLabel +
                " (" + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") + ")\n" +
                rejections.ToString().TrimEnd();
            return false;
        }

        /// <summary>
        /// Raycasts down to a walkable ground hit, snaps it to the NavMesh within 3 units, and
        /// lifts the result by DestinationLift. On failure the report joins both stages so it shows
        /// which stage failed.
        /// </summary>
        private static bool TryResolveCandidateFromGround(
            Vector3 origin,
            Vector3 desiredPoint,
            out Vector3 candidate,
            out string report)
        {
            candidate = desiredPoint;
            report = "";

            Vector3 groundedPoint;
            string groundReport;

            if (!TryProjectToGround(origin, desiredPoint, out groundedPoint, out groundReport))
            {
                report = groundReport;
                return false;
            }

            Vector3 navMeshPoint;
            string navMeshReport;

            if (!TrySampleNavMesh(groundedPoint, out navMeshPoint, out navMeshReport))
            {
                report = groundReport + " " + navMeshReport;
                return false;
            }

            candidate = navMeshPoint + Vector3.up * DestinationLift;
            report = groundReport + " " + navMeshReport;
            return true;
        }

        /// <summary>
        /// Snaps desiredPoint straight to the NavMesh within 10 units, with no ground raycast, and
        /// lifts the result by DestinationLift.
        /// </summary>
        private static bool TryResolveCandidateFromNavMeshSearch(
            Vector3 desiredPoint,
            out Vector3 candidate,
            out string report)
        {
            candidate = desiredPoint;
            report = "";

            NavMeshHit hit;
            if (!NavMesh.SamplePosition(desiredPoint, out hit, DesiredPointNavMeshSearchDistance, NavMesh.AllAreas))
            {
                report =
                    "NavMesh.SamplePosition failed within " +
                    DesiredPointNavMeshSearchDistance.ToString("0.###") +
                    " of " + desiredPoint + ".";
                return false;
            }

            candidate = hit.position + Vector3.up * DestinationLift;
            report =
                "NavMesh fallback sampled position " + hit.position +
                " from desired point " + desiredPoint + ".";
            return true;
        }

        /// <summary>
        /// Casts one ray straight down through the column above desiredPoint and keeps the
        /// acceptable hit closest to the ray start, which is the highest walkable surface. A hit is
        /// acceptable when it is shallow enough and within 12 of origin's height. Trigger colliders
        /// are ignored.
        /// </summary>
        private static bool TryProjectToGround(
            Vector3 origin,
            Vector3 desiredPoint,
            out Vector3 groundedPoint,
            out string report)
        {
            groundedPoint = desiredPoint;
            report = "";

            // Starting 20 above the point lets the ray land on floors a little higher than the
            // sampled height, while the origin height filter keeps it from choosing a roof far
            // above.
            Vector3 rayOrigin = desiredPoint + Vector3.up * RaycastStartHeight;
            int hitCount = Physics.RaycastNonAlloc(
                rayOrigin,
                Vector3.down,
                GroundHits,
                RaycastDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            if (hitCount <= 0)
            {
                report = "No ground raycast hit.";
                return false;
            }

            bool found = false;
            RaycastHit best = new RaycastHit();
            float closestDistance = float.MaxValue;

            // RaycastNonAlloc does not sort its results, so the loop keeps the smallest distance
            // itself.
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

                // Example: with origin y = 0, a floor at y = -15 is skipped even if it is the only
                // surface under the point.
                if (Mathf.Abs(hit.point.y - origin.y) > MaxVerticalDifferenceFromOrigin)
                {
                    continue;
                }

                if (hit.distance < closestDistance)
                {
                    closestDistance = hit.distance;
                    best = hit;
                    found = true;
                }
            }

            if (!found)
            {
                report = "No acceptable ground hit was found.";
                return false;
            }

            groundedPoint = best.point;
            report =
                "Ground hit " + best.collider.name +
                " at " + best.point +
                ", normal " + best.normal + ".";
            return true;
        }

        /// <summary>
        /// Snaps a ground point to the nearest NavMesh position within 3 units across all areas;
        /// the result is not lifted here.
        /// </summary>
        private static bool TrySampleNavMesh(
            Vector3 groundedPoint,
            out Vector3 navMeshPoint,
            out string report)
        {
            navMeshPoint = groundedPoint;
            report = "";

            NavMeshHit hit;
            if (!NavMesh.SamplePosition(
                groundedPoint,
                out hit,
                NavMeshSampleDistance,
                NavMesh.AllAreas))
            {
                report = "NavMesh.SamplePosition failed near " + groundedPoint + ".";
                return false;
            }

            navMeshPoint = hit.position;
            report = "NavMesh sampled position " + navMeshPoint + ".";
            return true;
        }

        /// <summary>
        /// Runs the final checks every candidate must pass, cheapest first: flat distance band,
        /// height difference, HurtCollider below, and clearance capsule. The report gives the first
        /// reason for rejection or, on success, the measured distances.
        /// </summary>
        private static bool IsCandidateValid(
            Vector3 origin,
            Vector3 candidate,
            float minimumDistance,
            float maximumDistance,
            float maximumDistanceExtraTolerance,
            out string report)
        {
            report = "";

            float flatDistance = Vector2.Distance(
                new Vector2(origin.x, origin.z),
                new Vector2(candidate.x, candidate.z));

            // Distance is measured on the XZ plane only, so height differences do not change
            // whether a point is in the band.
            if (flatDistance < minimumDistance - 0.25f)
            {
                report =
                    "Candidate was below minimum flat distance. Distance: " +
                    flatDistance.ToString("0.###") +
                    ", minimum: " + minimumDistance.ToString("0.###") + ".";
                return false;
            }

            // Example: maximum 30 with tolerance 10 accepts flat distances up to 40.25; with
            // tolerance 0 the limit is 30.25. A negative tolerance is treated as 0.
            float effectiveMaximumDistance = maximumDistance + Mathf.Max(0f, maximumDistanceExtraTolerance);
            if (flatDistance > effectiveMaximumDistance + 0.25f)
            {
                report =
                    "Candidate was above maximum flat distance. Distance: " +
                    flatDistance.ToString("0.###") +
                    ", maximum: " + maximumDistance.ToString("0.###") +
                    ", extra tolerance: " + Mathf.Max(0f, maximumDistanceExtraTolerance).ToString("0.###") + ".";
                return false;
            }

            if (Mathf.Abs(candidate.y - origin.y) > MaxVerticalDifferenceFromOrigin)
            {
                report =
                    "Candidate vertical difference was too large. Difference: " +
                    Mathf.Abs(candidate.y - origin.y).ToString("0.###") + ".";
                return false;
            }

            // The probe reaches 2.5 below the candidate, well past the 0.1 lift, so a hazard under
            // the floor point is still hit.
            if (HasHurtColliderBelow(candidate, PlayerClearanceBottom + 1.75f))
            {
                report = "Candidate had a HurtCollider below it.";
                return false;
            }

            if (IsPlayerClearanceBlocked(candidate))
            {
                report = "Candidate player clearance capsule was blocked.";
                return false;
            }

            report =
                "Candidate passed. Flat distance: " + flatDistance.ToString("0.###") +
                ", vertical difference: " + Mathf.Abs(candidate.y - origin.y).ToString("0.###") + ".";
            return true;
        }

        /// <summary>
        /// Returns true when any non-trigger Default-layer collider overlaps a capsule about the
        /// size of a standing player at the candidate.
        /// </summary>
        private static bool IsPlayerClearanceBlocked(Vector3 candidate)
        {
            // The capsule starts 0.75 up instead of at the feet, so the floor the candidate stands
            // on does not count as an obstruction.
            Vector3 bottom = candidate + Vector3.up * PlayerClearanceBottom;
            Vector3 top = candidate + Vector3.up * PlayerClearanceHeight;

            int hitCount = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                PlayerClearanceRadius,
                ClearanceHits,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            return hitCount > 0;
        }

        /// <summary>
        /// Reports whether the first collider hit straight below position carries a HurtCollider on
        /// itself or on a parent. Triggers are included because the raycast uses
        /// QueryTriggerInteraction.Collide.
        /// </summary>
        private static bool HasHurtColliderBelow(Vector3 position, float maxDistance)
        {
            RaycastHit hit;
            if (!Physics.Raycast(
                position,
                Vector3.down,
                out hit,
                maxDistance,
                DefaultAndTriggersLayerMask,
                QueryTriggerInteraction.Collide))
            {
                return false;
            }

            // Only the nearest hit is checked, so a HurtCollider lying below some other surface is
            // not found.
            return hit.collider.GetComponent<HurtCollider>() != null
                || hit.collider.GetComponentInParent<HurtCollider>() != null;
        }

        /// <summary>
        /// Builds the ordered band list: the configured band, followed by four fixed fallback bands
        /// that shrink toward origin when the option is on.
        /// </summary>
        private static List<SearchRange> BuildSearchRanges(
            float configuredMinimum,
            float configuredMaximum)
        {
            List<SearchRange> ranges = new List<SearchRange>();

            // Configured range is always first when present.
            AddSearchRange(ranges, configuredMinimum, configuredMaximum, "configured");

            // Example: configured 20 to 60 with fallbacks on gives configured 20-60, then 10-40,
            // 5-25 and 3-15, because the matching "indoor fallback 1" band is dropped as a
            // duplicate.
            if (RtiTeleportEventOptions.UseIndoorFallbackRanges)
            {
                AddSearchRange(ranges, 20f, 60f, "indoor fallback 1");
                AddSearchRange(ranges, 10f, 40f, "indoor fallback 2");
                AddSearchRange(ranges, 5f, 25f, "indoor fallback 3");
                AddSearchRange(ranges, 3f, 15f, "nearby fallback");
            }

            return ranges;
        }

        /// <summary>
        /// Normalizes a band the same way the public entry points do, then appends it unless it is
        /// empty or matches an existing band within 0.01 at both ends. The first label wins for a
        /// duplicate, and an empty label becomes "range".
        /// </summary>
        private static void AddSearchRange(
            List<SearchRange> ranges,
            float minimum,
            float maximum,
            string label)
        {
            if (ranges == null)
            {
                return;
            }

            minimum = Mathf.Max(0f, minimum);
            maximum = Mathf.Max(0f, maximum);

            if (maximum < minimum)
            {
                float swap = minimum;
                minimum = maximum;
                maximum = swap;
            }

            if (maximum <= 0.01f)
            {
                return;
            }

            foreach (SearchRange existing in ranges)
            {
                if (existing == null)
                {
                    continue;
                }

                if (Mathf.Abs(existing.Minimum - minimum) < 0.01f
                    && Mathf.Abs(existing.Maximum - maximum) < 0.01f)
                {
                    return;
                }
            }

            ranges.Add(new SearchRange
            {
                Minimum = minimum,
                Maximum = maximum,
                Label = string.IsNullOrWhiteSpace(label) ? "range" : label
            });
        }

        /// <summary>
        /// Produces text such as "configured 5-25, nearby fallback 3-15" for failure reports, or
        /// "none" when there is nothing to list.
        /// </summary>
        private static string FormatSearchRanges(List<SearchRange> ranges)
        {
            if (ranges == null || ranges.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();
            foreach (SearchRange range in ranges)
            {
                if (range == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(range.Label);
                builder.Append(" ");
                builder.Append(range.Minimum.ToString("0.###"));
                builder.Append("-");
                builder.Append(range.Maximum.ToString("0.###"));
            }

            return builder.Length == 0 ? "none" : builder.ToString();
        }

        /// <summary>
        /// Adds one indented reason per line until the text passes 3500 characters. Because the
        /// check runs before appending, the final text can go somewhat over that size.
        /// </summary>
        private static void AppendLimitedRejection(StringBuilder builder, string reason)
        {
            if (builder == null)
            {
                return;
            }

            if (builder.Length > 3500)
            {
                return;
            }

            builder.AppendLine("    - " + reason);
        }

        /// <summary>
        /// Mutable description of one distance band; it is only created through AddSearchRange.
        /// </summary>
        private sealed class SearchRange
        {
            public float Minimum { get; set; }
            public float Maximum { get; set; }
            public string Label { get; set; } = "";
        }
    }
}
