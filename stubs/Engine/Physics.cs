// Stand-in for the engine: physics queries (Physics, RaycastHit), colliders, Rigidbody, CharacterController, LayerMask,
// the layer table and the trigger messages of each physics step.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1 }
    public enum RigidbodyInterpolation { None = 0 }
    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeRotationX = 16, FreezeRotationZ = 64
    }
    [Flags] public enum CollisionFlags { None = 0, Below = 4, CollidedBelow = 4 }

    /// <summary>Stand-in only: the engine's layer-name table (32 slots), holding the game's layer names.</summary>
    public static class LayerTable
    {
        public static readonly string[] Names = new string[32];
        static LayerTable()
        {
            for (int i = 0; i < 32; i++) Names[i] = "";
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[3] = "Player";
            Names[4] = "Water"; Names[5] = "UI"; Names[6] = "Props"; Names[7] = "Colliders"; Names[8] = "Room";
            Names[9] = "InteractableObject"; Names[10] = "Enemies"; Names[11] = "PlayerRagdoll"; Names[12] = "Triggers";
            Names[13] = "Terrain"; Names[14] = "MapRadar"; Names[22] = "ScanNode";
        }
    }

    [Serializable]
    public struct LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (LayerTable.Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null) foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Always the collider's own transform, whereas the engine's RaycastHit.transform gives the
        /// transform of the hit collider's attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>A world-space query shape: an oriented box or a sphere.</summary>
    internal struct PhysShape
    {
        public bool sphere;
        public Vector3 center, half;
        public Vector3 ax0, ax1, ax2;
        public float radius;
        public Vector3 Axis(int i) => i == 0 ? ax0 : i == 1 ? ax1 : ax2;
        public static PhysShape Box(Vector3 center, Vector3 half, Quaternion rot) =>
            new PhysShape { center = center, half = half, ax0 = rot * Vector3.right, ax1 = rot * Vector3.up, ax2 = rot * Vector3.forward };
        public static PhysShape Ball(Vector3 center, float radius) => new PhysShape { sphere = true, center = center, radius = radius };
        public static PhysShape FromLocalBox(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c0 = new Vector3(m.m00, m.m10, m.m20), c1 = new Vector3(m.m01, m.m11, m.m21), c2 = new Vector3(m.m02, m.m12, m.m22);
            return new PhysShape
            {
                center = m.MultiplyPoint3x4(localCenter),
                half = new Vector3(Mathf.Abs(localSize.x * 0.5f) * c0.magnitude, Mathf.Abs(localSize.y * 0.5f) * c1.magnitude, Mathf.Abs(localSize.z * 0.5f) * c2.magnitude),
                ax0 = c0.sqrMagnitude > 1E-12f ? c0.normalized : Vector3.right,
                ax1 = c1.sqrMagnitude > 1E-12f ? c1.normalized : Vector3.up,
                ax2 = c2.sqrMagnitude > 1E-12f ? c2.normalized : Vector3.forward
            };
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (sphere)
            {
                Vector3 d = p - center;
                return d.magnitude <= radius ? p : center + d.normalized * radius;
            }
            Vector3 r = center, dd = p - center;
            for (int i = 0; i < 3; i++) { Vector3 a = Axis(i); float h = half[i]; r += a * Mathf.Clamp(Vector3.Dot(dd, a), -h, h); }
            return r;
        }
        public Bounds WorldBounds()
        {
            if (sphere) return new Bounds(center, Vector3.one * radius * 2f);
            Vector3 e = new Vector3(
                Mathf.Abs(ax0.x) * half.x + Mathf.Abs(ax1.x) * half.y + Mathf.Abs(ax2.x) * half.z,
                Mathf.Abs(ax0.y) * half.x + Mathf.Abs(ax1.y) * half.y + Mathf.Abs(ax2.y) * half.z,
                Mathf.Abs(ax0.z) * half.x + Mathf.Abs(ax1.z) * half.y + Mathf.Abs(ax2.z) * half.z);
            return new Bounds(center, e * 2f);
        }
        public PhysShape Inflated(float r)
        {
            PhysShape s = this;
            if (sphere) s.radius += r; else s.half += new Vector3(r, r, r);
            return s;
        }

        /// <summary>Entry distance of a ray (unit direction) into the shape; rays starting inside do not hit.</summary>
        public bool Ray(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (sphere)
            {
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, dir), c = Vector3.Dot(m, m) - radius * radius;
                if (c <= 0f) return false;
                if (b > 0f) return false;
                float disc = b * b - c;
                if (disc < 0f) return false;
                t = -b - Mathf.Sqrt(disc);
                if (t < 0f || t > maxDistance) return false;
                normal = (origin + dir * t - center).normalized;
                return true;
            }
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 d = origin - center;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = Axis(i);
                float e = Vector3.Dot(a, d), f = Vector3.Dot(a, dir), h = half[i];
                if (Mathf.Abs(f) > 1E-9f)
                {
                    float tEnter = f > 0f ? (-e - h) / f : (-e + h) / f;
                    float tExit = f > 0f ? (-e + h) / f : (-e - h) / f;
                    if (tEnter > tmin) { tmin = tEnter; normal = f > 0f ? -a : a; }
                    if (tExit < tmax) tmax = tExit;
                    if (tmin > tmax) return false;
                }
                else if (e < -h || e > h) return false;
            }
            if (tmax < 0f || tmin < 0f || tmin > maxDistance) return false;
            t = tmin;
            return true;
        }

        public bool Overlaps(PhysShape o)
        {
            if (sphere && o.sphere) return (center - o.center).sqrMagnitude <= (radius + o.radius) * (radius + o.radius);
            if (sphere) return (o.ClosestPoint(center) - center).sqrMagnitude <= radius * radius;
            if (o.sphere) return (ClosestPoint(o.center) - o.center).sqrMagnitude <= o.radius * o.radius;
            // separating axis test for two oriented boxes
            Vector3 t = o.center - center;
            List<Vector3> axes = new List<Vector3> { ax0, ax1, ax2, o.ax0, o.ax1, o.ax2 };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { Vector3 c = Vector3.Cross(Axis(i), o.Axis(j)); if (c.sqrMagnitude > 1E-8f) axes.Add(c.normalized); }
            foreach (Vector3 L in axes)
            {
                float ra = half.x * Mathf.Abs(Vector3.Dot(ax0, L)) + half.y * Mathf.Abs(Vector3.Dot(ax1, L)) + half.z * Mathf.Abs(Vector3.Dot(ax2, L));
                float rb = o.half.x * Mathf.Abs(Vector3.Dot(o.ax0, L)) + o.half.y * Mathf.Abs(Vector3.Dot(o.ax1, L)) + o.half.z * Mathf.Abs(Vector3.Dot(o.ax2, L));
                if (Mathf.Abs(Vector3.Dot(t, L)) > ra + rb) return false;
            }
            return true;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        internal bool m_Enabled = true;
        internal bool m_IsTrigger;
        public Collider() { s_All.Add(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Bounds bounds => TryGetShape(out PhysShape s) && m_Enabled && gameObject.activeInHierarchy ? s.WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryGetShape(out PhysShape s) || !s.Ray(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Point = ray.origin + ray.direction * t, m_Normal = n, m_Distance = t, m_Collider = this };
            return true;
        }
        internal virtual bool TryGetShape(out PhysShape shape) { shape = default; return false; }

        internal bool Queryable(int layerMask, QueryTriggerInteraction q)
        {
            if (m_Destroyed || !m_Enabled || m_GameObject == null) return false;
            if (((layerMask >> m_GameObject.m_Layer) & 1) == 0) return false;
            if (m_IsTrigger && !(q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers))) return false;
            return m_GameObject.activeInHierarchy && !m_GameObject.IsInAssetHierarchy;
        }
    }

    public class BoxCollider : Collider
    {
        internal Vector3 m_Center = Vector3.zero, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override bool TryGetShape(out PhysShape shape) { shape = PhysShape.FromLocalBox(transform, m_Center, m_Size); return true; }
    }

    public class SphereCollider : Collider
    {
        internal Vector3 m_Center = Vector3.zero;
        internal float m_Radius = 0.5f;
        internal override bool TryGetShape(out PhysShape shape)
        {
            Vector3 s = transform.lossyScale;
            shape = PhysShape.Ball(transform.TransformPoint(m_Center), m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            return true;
        }
    }

    /// <summary>Queried as its bounding box (2r across, max(height, 2r) along its direction).</summary>
    public class CapsuleCollider : Collider
    {
        internal Vector3 m_Center = Vector3.zero;
        internal float m_Radius = 0.5f, m_Height = 2f;
        internal int m_Direction = 1;
        internal override bool TryGetShape(out PhysShape shape)
        {
            Vector3 size = Vector3.one * m_Radius * 2f;
            size[Mathf.Clamp(m_Direction, 0, 2)] = Mathf.Max(m_Height, m_Radius * 2f);
            shape = PhysShape.FromLocalBox(transform, m_Center, size);
            return true;
        }
    }

    /// <summary>Queried as the box of its mesh bounds.</summary>
    public class MeshCollider : Collider
    {
        internal Mesh m_Mesh;
        internal bool m_Convex;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override bool TryGetShape(out PhysShape shape)
        {
            shape = default;
            if (m_Mesh == null) return false;
            Bounds b = m_Mesh.bounds;
            Vector3 size = b.size;
            if (size.x < 0.001f) size.x = 0.001f; if (size.y < 0.001f) size.y = 0.001f; if (size.z < 0.001f) size.z = 0.001f;
            shape = PhysShape.FromLocalBox(transform, b.center, size);
            return true;
        }
    }

    /// <summary>Kinematic character collider: Move translates, then rests on the floor found below.</summary>
    public class CharacterController : Collider
    {
        internal Vector3 m_Center = Vector3.zero;
        internal float m_Radius = 0.5f, m_Height = 2f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override bool TryGetShape(out PhysShape shape)
        {
            shape = PhysShape.FromLocalBox(transform, m_Center, new Vector3(m_Radius * 2f, Mathf.Max(m_Height, m_Radius * 2f), m_Radius * 2f));
            return true;
        }

        /// <summary>
        /// Unlike the engine's CharacterController, which stops at and slides along the colliders
        /// it meets and reports Sides and Above flags, this Move passes straight through walls and
        /// ceilings. Only the downward floor probe can change the result, and the only flag it can
        /// set is Below.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 before = transform.position;
            transform.position = before + motion;
            collisionFlags = CollisionFlags.None;
            isGrounded = false;
            float halfHeight = Mathf.Max(m_Height, m_Radius * 2f) * 0.5f * Mathf.Abs(transform.lossyScale.y);
            // The floor is looked for from the height the move started at, so a fall does not pass through it.
            float drop = Mathf.Max(0f, -motion.y);
            Vector3 mid = transform.TransformPoint(m_Center);
            float best = float.PositiveInfinity; RaycastHit floor = default;
            foreach (RaycastHit h in Physics.RaycastAll(mid + Vector3.up * drop, Vector3.down, drop + halfHeight + skinWidth + stepOffset, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == this || h.collider.transform.IsChildOf(transform)) continue;
                if (h.distance - drop < best) { best = h.distance - drop; floor = h; }
            }
            if (best <= halfHeight + skinWidth && motion.y <= 0.0001f)
            {
                isGrounded = true;
                collisionFlags |= CollisionFlags.Below;
                if (best < halfHeight || motion.y < 0f) transform.position += Vector3.up * (halfHeight - best);
            }
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (transform.position - before) / dt : Vector3.zero;
            return collisionFlags;
        }
    }

    /// <summary>Holds its state; the stand-in does not integrate motion (velocity and forces are only recorded).</summary>
    public class Rigidbody : Component
    {
        internal float m_Mass = 1f;
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1E-07f, value); }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        private bool m_Sleeping;
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / m_Mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / m_Mass; break;
                default: velocity += force; break;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        private static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            Collider.s_All.RemoveAll(c => c.m_Destroyed);
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Collider.s_All) if (c.Queryable(layerMask, q)) list.Add(c);
            return list;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1E-12f) return hits;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (!c.TryGetShape(out PhysShape shape)) continue;
                // The swept sphere is treated as a ray against the collider grown by the radius on
                // every side. A box therefore gets square rather than rounded edges and corners,
                // so a sweep that passes a box corner diagonally can report a hit that the
                // engine's sphere cast would miss.
                PhysShape s = radius > 0f ? shape.Inflated(radius) : shape;
                // A sphere that starts overlapping the collider hits it at distance 0, facing back along the sweep.
                if (radius > 0f && shape.Overlaps(PhysShape.Ball(origin, radius))) { hits.Add(new RaycastHit { m_Normal = -dir, m_Collider = c }); continue; }
                if (!s.Ray(origin, dir, maxDistance, out float t, out Vector3 n)) continue;
                Vector3 p = origin + dir * t - n * radius;
                hits.Add(new RaycastHit { m_Point = p, m_Normal = n, m_Distance = t, m_Collider = c });
            }
            return hits;
        }

        private static bool Closest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit h in hits) if (h.m_Distance < hitInfo.m_Distance) hitInfo = h;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Closest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Closest(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        private static Collider[] Overlap(PhysShape shape, int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.TryGetShape(out PhysShape s) && s.Overlaps(shape)) list.Add(c);
            return list.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(PhysShape.Ball(position, radius), layerMask, queryTriggerInteraction);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(PhysShape.Box(center, new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)), orientation), layerMask, queryTriggerInteraction);

        private static readonly Dictionary<Type, MethodInfo> s_TriggerStay = new Dictionary<Type, MethodInfo>();

        /// <summary>Each physics step: a behaviour with OnTriggerStay(Collider) on a trigger's GameObject hears of every collider inside the trigger.</summary>
        internal static void SendTriggerStays()
        {
            // Only OnTriggerStay is sent, and only to behaviours on the trigger's own GameObject.
            // The engine also sends OnTriggerEnter and OnTriggerExit, delivers the messages to the
            // other collider's GameObject as well, and needs a Rigidbody on one of the pair, which
            // this loop does not check.
            List<Collider> all = Candidates(AllLayers, QueryTriggerInteraction.Collide);
            foreach (Collider trigger in all)
            {
                if (!trigger.m_IsTrigger || !trigger.TryGetShape(out PhysShape shape)) continue;
                foreach (Component receiver in trigger.m_GameObject.m_Components.ToArray())
                {
                    if (!(receiver is MonoBehaviour)) continue;
                    Type type = receiver.GetType();
                    if (!s_TriggerStay.TryGetValue(type, out MethodInfo stay))
                        s_TriggerStay[type] = stay = type.GetMethod("OnTriggerStay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null);
                    if (stay == null) continue;
                    foreach (Collider other in all)
                    {
                        if (receiver.m_Destroyed || other.m_GameObject == trigger.m_GameObject || s_Ignored.Contains(Key(trigger.GetInstanceID(), other.GetInstanceID()))) continue;
                        if (!other.TryGetShape(out PhysShape o) || !o.Overlaps(shape)) continue;
                        try { stay.Invoke(receiver, new object[] { other }); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
                }
            }
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore) s_Ignored.Add(key); else s_Ignored.Remove(key);
        }
        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    }
}
