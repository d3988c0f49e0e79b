// Stand-in for the Unity engine (Physics, colliders, Rigidbody, NavMesh): rays and overlaps test the colliders'
// world bounds, NavMesh is the flat floor y = 0; no simulation. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds every query from a scan of live colliders filtered by layer and trigger settings,
    /// then tests each one's axis-aligned box, so where Unity tests a sphere, capsule or mesh by
    /// its true shape, this stub can report hits in the empty corners of that box.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null;
            }
        }
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);

        internal bool Active => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.IsLive;

        // Local box (center, size) that the world bounds are built from.
        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.one;
        }

        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                LocalBox(out Vector3 c, out Vector3 s);
                if (t == null) return new Bounds(c, s);
                Vector3 h = s * 0.5f;
                Bounds b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    b.Encapsulate(t.TransformPoint(c + corner));
                }
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = Vector3.one * (radius * 2f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = Vector3.one * (radius * 2f);
            s[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, radius * 2f);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            if (sharedMesh != null)
            {
                Bounds b = sharedMesh.bounds;
                c = b.center;
                s = b.size;
            }
            else
            {
                c = Vector3.zero;
                s = Vector3.one;
            }
        }
    }

    // A capsule standing on y (height 2, radius 0.5) for the bounds; nothing moves it.
    public class CharacterController : Collider
    {
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = Vector3.zero;
            s = new Vector3(1f, 2f, 1f);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// Returns the transform's position, while in Unity the centre of mass is computed from the
        /// attached colliders unless it is set, so it can lie away from the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Impulse/VelocityChange change the velocity at once; Force/Acceleration over one physics step.
        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    return amount / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration:
                    return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return amount / m;
                default:
                    return amount;
            }
        }

        /// <summary>
        /// Velocity changes at once here, even for Force and Acceleration, while Unity accumulates
        /// forces and applies them in the next physics step, so linearVelocity read right after
        /// this call differs from Unity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) linearVelocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        private const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            List<Collider> result = new List<Collider>();
            foreach (Object o in Object.AllLive())
            {
                if (o is Collider c && c.Active && (triggers || !c.isTrigger) && (layerMask & (1 << c.m_GameObject.layer)) != 0) result.Add(c);
            }
            return result;
        }

        // A ray (or a sphere of `radius` moving along it) against one collider's bounds; rays starting inside miss it.
        private static bool RayAgainst(Collider c, Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1E-10f) return false;
            Bounds b = c.bounds;
            if (radius > 0f) b.Expand(radius * 2f);
            if (b.Contains(origin) && (Inside(b, origin) || !Inside(b, origin + dir * 0.001f))) return false;
            if (!b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            Vector3 p = origin + dir * d;
            Vector3 n = FaceNormal(b, p);
            hit.m_Collider = c;
            hit.distance = d;
            hit.normal = n;
            hit.point = p - n * radius;
            return true;
        }

        // Strictly inside; a ray from a point on the surface hits the collider only when heading into it.
        private static bool Inside(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            return p.x > lo.x && p.x < hi.x && p.y > lo.y && p.y < hi.y && p.z > lo.z && p.z < hi.z;
        }

        private static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            float best = float.MaxValue;
            Vector3 n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float dl = Math.Abs(p[i] - lo[i]);
                float dh = Math.Abs(p[i] - hi[i]);
                if (dl < best)
                {
                    best = dl;
                    n = Vector3.zero;
                    n[i] = -1f;
                }
                if (dh < best)
                {
                    best = dh;
                    n = Vector3.zero;
                    n[i] = 1f;
                }
            }
            return n;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (RayAgainst(c, origin, direction, maxDistance, radius, out RaycastHit h)) hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool CastFirst(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, radius, layerMask, q);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return CastFirst(start, d, d.magnitude, 0f, layerMask, queryTriggerInteraction, out _);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();

        // Overlaps: the colliders whose world bounds meet the shape.
        private static List<Collider> Overlap(int layerMask, QueryTriggerInteraction q, Func<Bounds, bool> meets)
        {
            List<Collider> result = Candidates(layerMask, q);
            result.RemoveAll(c => !meets(c.bounds));
            return result;
        }

        private static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => Overlap(layerMask, q, b => b.SqrDistance(position) <= radius * radius);

        private static List<Collider> OverlapCapsuleList(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return Overlap(layerMask, q, b =>
            {
                // Checks 17 evenly spaced points on the segment, so bounds that touch the capsule
                // only between two points are missed, while Unity tests the exact capsule.
                for (int i = 0; i <= 16; i++)
                {
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, i / 16f)) <= radius * radius) return true;
                }
                return false;
            });
        }

        private static List<Collider> OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            // The rotated box is widened to its axis-aligned enclosure, so colliders near its
            // corners count as overlapping, while Unity tests the oriented box itself.
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                box.Encapsulate(center + orientation * corner);
            }
            return Overlap(layerMask, q, b => b.Intersects(box));
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapCapsuleList(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBoxList(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBoxList(center, halfExtents, orientation, layermask, queryTriggerInteraction).Count > 0;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            m_Corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    // The navigation mesh is the floor plane y = 0.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = Math.Abs(sourcePosition.y);
            if (d > maxDistance)
            {
                hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = Mathf.Infinity };
                return false;
            }
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), normal = Vector3.up, distance = d, mask = 1, hit = true };
            return true;
        }

        /// <summary>
        /// Ignores areaMask and obstacles and returns true with a straight two-corner complete path
        /// on the floor every time, while Unity searches the baked mesh and can give a partial path
        /// or return false.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { new Vector3(sourcePosition.x, 0f, sourcePosition.z), new Vector3(targetPosition.x, 0f, targetPosition.z) };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
