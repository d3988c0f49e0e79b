// Stand-in for the Unity engine (Physics, colliders, Rigidbody, NavMesh): a flat floor at y = 0 plus the
// colliders' world bounds; ray and overlap tests only, no simulation. Not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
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

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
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
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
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
        public float contactOffset { get; set; } = 0.01f;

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
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Physics.RayAgainst(this, ray.origin, ray.direction, maxDistance, 0f, out hitInfo);
        }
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

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public bool isGrounded => transform.position.y + center.y - height * 0.5f <= 0.01f;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }

        public bool SimpleMove(Vector3 speed)
        {
            Move(speed * Time.deltaTime);
            return isGrounded;
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 m_LinearVelocity;
        private Vector3 m_AngularVelocity;

        public Vector3 linearVelocity
        {
            get => m_LinearVelocity;
            set => m_LinearVelocity = value;
        }

        public Vector3 velocity
        {
            get => m_LinearVelocity;
            set => m_LinearVelocity = value;
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set => m_AngularVelocity = value;
        }

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }
        public float angularDrag
        {
            get => angularDamping;
            set => angularDamping = value;
        }
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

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

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) m_LinearVelocity += Change(force, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.TransformDirection(force), mode);
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) m_AngularVelocity += Change(torque, mode);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 d = worldCenterOfMass - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (d + Vector3.up * upwardsModifier).normalized;
            AddForce(dir * (explosionForce * falloff), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) => AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force);

        public bool sleeping { get; private set; }
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        public void ResetInertiaTensor() => inertiaTensor = Vector3.one;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 1 << 2;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }

        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            (int, int) key = Key(a, b);
            if (ignore) ignored.Add(key);
            else ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Key(a, b));

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void SyncTransforms()
        {
        }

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

        // A ray (or a sphere of `radius` moving along it) against one collider's bounds.
        internal static bool RayAgainst(Collider c, Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1E-10f) return false;
            Bounds b = c.bounds;
            if (radius > 0f) b.Expand(radius * 2f);
            if (b.Contains(origin)) return false;
            if (!b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            Vector3 p = origin + dir * d;
            Vector3 n = FaceNormal(b, p);
            hit.m_Collider = c;
            hit.distance = d;
            hit.normal = n;
            hit.point = p - n * radius;
            return true;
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

        private static bool FloorHit(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if ((layerMask & 1) == 0 || origin.y - radius < 0f || dir.y >= -1E-06f) return false;
            float d = (origin.y - radius) / -dir.y;
            if (d > maxDistance) return false;
            hit.distance = d;
            hit.normal = Vector3.up;
            Vector3 center = origin + dir * d;
            hit.point = new Vector3(center.x, 0f, center.z);
            return true;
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
            if (hits.Count > 0)
            {
                hit = hits[0];
                return true;
            }
            return FloorHit(origin, direction, maxDistance, radius, layerMask, out hit);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => CastFirst(origin, direction, Mathf.Infinity, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => CastFirst(origin, direction, maxDistance, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => CastFirst(origin, direction, maxDistance, 0f, layerMask, QueryTriggerInteraction.UseGlobal, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => CastFirst(origin, direction, Mathf.Infinity, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => CastFirst(origin, direction, maxDistance, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => CastFirst(origin, direction, maxDistance, 0f, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => CastFirst(ray.origin, ray.direction, Mathf.Infinity, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => CastFirst(ray.origin, ray.direction, maxDistance, 0f, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => CastFirst(ray.origin, ray.direction, maxDistance, 0f, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastFirst(ray.origin, ray.direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return CastFirst(start, d, d.magnitude, 0f, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, maxDistance, radius, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction), results);

        // Overlaps: colliders whose world bounds meet the shape.

        private static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (c.bounds.SqrDistance(position) <= radius * radius) result.Add(c);
            }
            return result;
        }

        private static List<Collider> OverlapCapsuleList(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds b = c.bounds;
                for (int i = 0; i <= 16; i++)
                {
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, i / 16f)) <= radius * radius)
                    {
                        result.Add(c);
                        break;
                    }
                }
            }
            return result;
        }

        private static List<Collider> OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                box.Encapsulate(center + orientation * corner);
            }
            List<Collider> result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (c.bounds.Intersects(box)) result.Add(c);
            }
            return result;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsuleList(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapCapsuleList(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBoxList(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBoxList(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsuleList(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBoxList(center, halfExtents, orientation, layermask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.bounds;
            a.center += positionA - colliderA.transform.position;
            Bounds b = colliderB.bounds;
            b.center += positionB - colliderB.transform.position;
            direction = Vector3.zero;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float push = b.max[i] - a.min[i];
                if (push < best)
                {
                    best = push;
                    direction = Vector3.zero;
                    direction[i] = 1f;
                }
                push = a.max[i] - b.min[i];
                if (push < best)
                {
                    best = push;
                    direction = Vector3.zero;
                    direction[i] = -1f;
                }
            }
            distance = best;
            return true;
        }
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

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_Corners.Length);
            Array.Copy(m_Corners, results, n);
            return n;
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

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { new Vector3(sourcePosition.x, 0f, sourcePosition.z), new Vector3(targetPosition.x, 0f, targetPosition.z) };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
