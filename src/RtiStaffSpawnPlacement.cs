/*
 * Finds a spawn pose for a staff prefab near a target so that its whole physical collider volume
 * rests on ground without overlapping anything. TryCache merges the prefab's colliders into one
 * bounding box in the prefab root's frame and keeps it in static fields until a different prefab
 * is passed. TryResolve calls TryCache first, then tries up to 32 candidate spots around the
 * target. For each spot it raycasts for ground, lifts the root with GetGroundedRootPosition, and
 * rejects spots that are hidden from the target or whose padded box overlaps colliders.
 */
using System;
using UnityEngine;

namespace RepoTwitchIntegration {
internal static class RtiStaffSpawnPlacement {
    /// <summary>
    /// Ground rays and the visibility linecast hit only this layer, while the final overlap box
    /// tests every layer.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("Default");
    /// <summary>
    /// cachedBounds is valid only for cachedPrefab; both are written together and only after a
    /// successful merge, so a failed attempt is recomputed next call.
    /// </summary>
    private static GameObject cachedPrefab;
    private static Bounds cachedBounds;
    private const float Padding = 0.08f;

    internal static bool TryCache(PrefabRef prefabRef, out string report) {
        report = "";
        GameObject prefab = ((PrefabRef<GameObject>)prefabRef).Prefab;
        if (prefab == null) { report = "Staff prefab is unavailable."; return false; }
        if (cachedPrefab == prefab) { return true; }

        Transform root = prefab.transform;
        // Subtracting root.position and applying the inverse rotation expresses world points in
        // the root's frame without root scale.
        Quaternion inverseRoot = Quaternion.Inverse(root.rotation);
        Bounds combined = default;
        bool found = false;

        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
            // Inactive children are included, but triggers and disabled colliders add no volume.
            if (collider == null || collider.isTrigger || !collider.enabled) { continue; }

            Bounds colliderLocal;
            if (collider is BoxCollider box) {
                // Box and mesh bounds are in the collider's own space and are carried into the
                // root frame by the corner loop below.
                colliderLocal = new Bounds(box.center, box.size);
            } else if (collider is MeshCollider mesh && mesh.sharedMesh != null) {
                colliderLocal = mesh.sharedMesh.bounds;
            } else if (collider is SphereCollider sphere) {
                Vector3 scale = sphere.transform.lossyScale;
                // Scaling by the largest absolute axis gives an enclosing sphere, e.g. radius 0.5
                // with scale (1,2,1) becomes 1.0, a box of size 2.
                float radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                Vector3 sphereCenter = inverseRoot *
                    (sphere.transform.TransformPoint(sphere.center) - root.position);
                ExpandLocalBounds(ref combined, ref found,
                    new Bounds(sphereCenter, Vector3.one * (radius * 2f)));
                continue;
            } else if (collider is CapsuleCollider capsule) {
                Vector3 lossy = capsule.transform.lossyScale;
                lossy = new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
                int direction = capsule.direction;
                float radius = capsule.radius * Mathf.Max(lossy[(direction + 1) % 3], lossy[(direction + 2) % 3]);
                // Half the length of the segment between the cap centres, clamped at 0, e.g.
                // height 2 and radius 0.5 at unit scale give 0.5.
                float height = Mathf.Max(0f, capsule.height * lossy[direction] * 0.5f - radius);
                Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
                Vector3 worldAxis = inverseRoot * capsule.transform.TransformDirection(axis);
                Vector3 capsuleCenter = inverseRoot *
                    (capsule.transform.TransformPoint(capsule.center) - root.position);
                // The segment's span along each root axis plus the radius on every side; the unit
                // example gives half extent 1 along the capsule axis.
                Vector3 halfExtents = new Vector3(
                    Mathf.Abs(worldAxis.x), Mathf.Abs(worldAxis.y), Mathf.Abs(worldAxis.z))
                    * height + Vector3.one * radius;
                ExpandLocalBounds(ref combined, ref found,
                    new Bounds(capsuleCenter, halfExtents * 2f));
                continue;
            } else {
                // One unsupported collider fails the whole cache instead of being skipped.
                report = "Unsupported physical staff collider: " + collider.GetType().Name;
                return false;
            }

            // Bits 0, 1 and 2 of corner choose the x, y and z sign; enclosing all eight
            // transformed corners keeps rotated or scaled boxes inside the result.
            for (int corner = 0; corner < 8; corner++) {
                Vector3 signs = new Vector3(
                    (corner & 1) == 0 ? -colliderLocal.extents.x : colliderLocal.extents.x,
                    (corner & 2) == 0 ? -colliderLocal.extents.y : colliderLocal.extents.y,
                    (corner & 4) == 0 ? -colliderLocal.extents.z : colliderLocal.extents.z);
                Vector3 worldCorner = collider.transform.TransformPoint(colliderLocal.center + signs);
                Vector3 localCorner = inverseRoot * (worldCorner - root.position);
                ExpandLocalBounds(ref combined, ref found, new Bounds(localCorner, Vector3.zero));
            }
        }

        // Squared size at most 0.0001 means a diagonal of at most 0.01.
        if (!found || !IsFinite(combined.center) || !IsFinite(combined.extents) || combined.size.sqrMagnitude <= 0.0001f) {
            report = "Staff has no usable physical collider bounds.";
            return false;
        }

        cachedBounds = combined;
        cachedPrefab = prefab;
        return true;
    }

    private static void ExpandLocalBounds(
        ref Bounds combined, ref bool found, Bounds localBounds) {
        // The first box replaces the default instead of being encapsulated, so the origin is not
        // pulled into the bounds.
        if (!found) { combined = localBounds; found = true; }
        else combined.Encapsulate(localBounds);
    }

    private static bool IsFinite(Vector3 value) {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    internal static Vector3 GetGroundedRootPosition(Vector3 ground, Bounds bounds, Quaternion rotation) {
        Vector3 halfExtents = bounds.extents + Vector3.one * Padding;
        Vector3 localX = rotation * Vector3.right, localY = rotation * Vector3.up, localZ = rotation * Vector3.forward;
        // Projects the rotated padded box onto world up to get its half height.
        float bottomOffset = Mathf.Abs(localX.y) * halfExtents.x + Mathf.Abs(localY.y) * halfExtents.y + Mathf.Abs(localZ.y) * halfExtents.z;
        Vector3 centerOffset = rotation * bounds.center;
        // Puts the box bottom 0.1 above ground, e.g. identity rotation, extents.y 0.5 and center.y
        // 0.2 give root y ground+0.48 and bottom 0.48+0.2-0.58=0.1.
        return new Vector3(ground.x, ground.y + bottomOffset - centerOffset.y + 0.1f, ground.z);
    }

    internal static bool TryResolve(PrefabRef prefabRef, Transform target, int index, int count,
        float radius, float baseAngle, Quaternion initialRotation,
        out Vector3 position, out Quaternion rotation, out string report) {
        // rotation stays initialRotation on every failure path.
        position = default; rotation = initialRotation;
        if (!TryCache(prefabRef, out report)) return false;
        if (target == null || !IsFinite(target.position) || float.IsNaN(radius) || float.IsInfinity(radius)) {
            report = "Invalid staff spawn target or radius."; return false;
        }

        Vector3 targetPosition = target.position;
        Vector3 halfExtents = cachedBounds.extents + Vector3.one * Padding;
        // Attempts come in pairs sharing a ring and angle; rings 0 to 7 step 45 degrees, and rings
        // 8 to 15 repeat those angles 1.5 further out.
        for (int attempt = 0; attempt < 32; attempt++) {
            int ring = attempt / 2;
            // index spreads several staffs evenly; count zero or below acts as 1, e.g. attempt 5
            // is ring 2, adding 90 degrees.
            float angle = (baseAngle + index * (360f / Math.Max(1, count)) + (ring % 8) * 45f) * Mathf.Deg2Rad;
            float candidateRadius = Mathf.Max(0.75f, radius) + (ring >= 8 ? 1.5f : 0f);
            Vector3 candidate = targetPosition + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * candidateRadius;
            // The ray spans from 2 above to 4 below the candidate; steep ground, ground over 0.35
            // above the target or over 4 away vertically is skipped.
            if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 6f, GroundMask,
                    QueryTriggerInteraction.Ignore) ||
                ground.normal.y < 0.5f || ground.point.y > targetPosition.y + 0.35f ||
                Mathf.Abs(ground.point.y - targetPosition.y) > 4f) continue;

            // Two rotations around the up axis.
            Quaternion candidateRotation = Quaternion.AngleAxis((attempt % 2) * 90f, Vector3.up) * initialRotation;
            // Odd attempts use the second rotation, 90 degrees about up.
            Vector3 candidatePosition = GetGroundedRootPosition(ground.point, cachedBounds, candidateRotation);
            Vector3 worldCenter = candidatePosition + candidateRotation * cachedBounds.center;
            // Skips spots where Default-layer geometry blocks the line from 0.75 above the target
            // to the box centre.
            if (Physics.Linecast(targetPosition + Vector3.up * 0.75f, worldCenter, GroundMask, QueryTriggerInteraction.Ignore)) continue;
            if (Physics.CheckBox(worldCenter, halfExtents, candidateRotation, ~0, QueryTriggerInteraction.Ignore)) continue;
            position = candidatePosition; rotation = candidateRotation;
            // Reports the attempt as a 1-based count.
            report = $"Staff full-volume clearance accepted candidate {attempt + 1}/32.";
            return true;
        }
        report = "No clear position and rotation for the full staff after 32 candidate checks.";
        return false;
    }
}
}
