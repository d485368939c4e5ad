// Stand-in for Unity's physics queries and bodies: Physics (OverlapSphere, Raycast...), Collider family,
// Rigidbody, LayerMask, RaycastHit, Collision. No simulation: queries are answered from the live enabled
// colliders by distance (each collider is a sphere, a capsule or a box around its transform).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }
        int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_mask = mask };

        /// <summary>The layer of a name; a name not known yet gets the next free user layer (8..31).</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Array.IndexOf(s_names, layerName);
            if (i >= 0) return i;
            // A name not yet known claims the first unnamed user layer, and that layer's number is
            // returned. Unity instead returns -1 for any name not set in the project's layer
            // settings. Here -1 comes only for an empty name or when layers 8..31 are all taken.
            for (int l = 8; l < 32; l++) if (s_names[l] == null) { s_names[l] = layerName; return l; }
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames ?? Array.Empty<string>()) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class PhysicsMaterial : Object
    {
        public float staticFriction { get; set; } = 0.6f;
        public float dynamicFriction { get; set; } = 0.6f;
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        readonly ContactPoint[] m_contacts;
        public Collision(Collider collider, ContactPoint[] contacts) { this.collider = collider; m_contacts = contacts ?? Array.Empty<ContactPoint>(); }
        public Collider collider { get; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public int contactCount => m_contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_contacts.Clone();
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() { s_all.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? GetComponentInParent<Rigidbody>(true) : null;

        internal bool Live => !m_destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;
        internal virtual Vector3 WorldCenter => transform.position;
        internal virtual float WorldRadius => 0.5f * MaxScale;
        internal virtual float HalfSegment() => 0f;
        internal virtual Vector3 Axis => transform.up;
        internal float MaxScale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        /// <summary>The point of the collider nearest to `position` (the position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 core = SegmentPoint(position);
            var d = position - core; float r = WorldRadius;
            return d.magnitude <= r ? position : core + d.normalized * r;
        }
        internal Vector3 SegmentPoint(Vector3 p)
        {
            float h = HalfSegment(); var c = WorldCenter;
            if (h <= 0f) return c;
            var a = Axis.normalized;
            return c + a * Mathf.Clamp(Vector3.Dot(p - c, a), -h, h);
        }
        internal float Distance(Vector3 p) => Math.Max(0f, (p - SegmentPoint(p)).magnitude - WorldRadius);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        internal override float WorldRadius => radius * MaxScale;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        internal override float WorldRadius => radius * MaxScale;
        internal override float HalfSegment() => Math.Max(0f, height * 0.5f * MaxScale - WorldRadius);
        internal override Vector3 Axis => transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        /// <summary>
        /// OverlapSphere treats the box as a sphere whose radius is its smallest half-extent. Take
        /// a 2 x 2 x 6 box at unit scale and a zero-radius query at (0,0,2): the distance is 2 - 1
        /// = 1, so the box is missed although the point lies inside it. Unity tests the real box.
        /// </summary>
        internal override float WorldRadius => Math.Min(size.x, Math.Min(size.y, size.z)) * 0.5f * MaxScale;
        /// <summary>A box is queried as its local-space box.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var l = transform.InverseTransformPoint(position) - center; var h = size * 0.5f;
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(c + center);
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>Stand-in only: a mesh is approximated by a sphere of this radius.</summary>
        public float radius { get; set; } = 0.5f;
        internal override float WorldRadius => radius * MaxScale;
    }

    /// <summary>A body whose fields hold their values; forces change the velocity. Nothing is simulated.</summary>
    public class Rigidbody : Component
    {
        Vector3 m_velocity;
        /// <summary>
        /// Reads and writes go straight to the transform, so a new position shows at once. In
        /// Unity, a body's position set this way reaches the transform only after the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: m_velocity += force / m * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: m_velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: m_velocity += force / m; break;
                case ForceMode.VelocityChange: m_velocity += force; break;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_ignored.Add(Pair(collider1, collider2)); else s_ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && s_ignored.Contains(Pair(collider1, collider2));

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            foreach (var c in Collider.s_all.ToArray())
            {
                if (!c.Live) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) => OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) return 0;
            int n = 0;
            foreach (var c in OverlapSphere(position, radius, layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        // ---- rays ----
        /// <summary>Distance along the ray to the collider (sphere, capsule by its core segment, box by slabs), or -1.</summary>
        static float Intersect(Collider c, Vector3 o, Vector3 d, float max)
        {
            if (c is BoxCollider box)
            {
                var lo = c.transform.InverseTransformPoint(o) - box.center;
                var ld = c.transform.InverseTransformDirection(d);
                var s = c.transform.lossyScale; ld = new Vector3(ld.x / (s.x == 0 ? 1 : s.x), ld.y / (s.y == 0 ? 1 : s.y), ld.z / (s.z == 0 ? 1 : s.z));
                var h = box.size * 0.5f;
                // tmin starts at 0, so a ray that begins inside the box hits it at distance 0.
                // Unity's raycasts do not detect a collider that contains the ray's origin.
                float tmin = 0f, tmax = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-8f) { if (lo[i] < -h[i] || lo[i] > h[i]) return -1f; continue; }
                    float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) return -1f;
                }
                float dist = (c.transform.TransformPoint(lo + ld * tmin + box.center) - o).magnitude;
                return dist <= max ? dist : -1f;
            }
            // march along the ray for the first point within the radius of the core segment
            float r = c.WorldRadius;
            var core = c.SegmentPoint(o);
            // An origin inside the sphere or capsule gives a hit at distance 0. Unity's raycasts
            // skip any collider that the ray starts inside.
            if ((o - core).magnitude <= r) return 0f;
            float reach = (c.WorldCenter - o).magnitude + c.HalfSegment() + r;
            if (Vector3.Dot(c.WorldCenter - o, d) < -(c.HalfSegment() + r)) return -1f;
            float end = Math.Min(max, reach + r);
            float step = Math.Max(0.01f, r * 0.25f), t = 0f;
            while (t <= end)
            {
                var p = o + d * t;
                float gap = (p - c.SegmentPoint(p)).magnitude - r;
                if (gap <= 0f)
                {
                    // refine backwards
                    float a = Math.Max(0f, t - step), b = t;
                    for (int i = 0; i < 12; i++) { float m = (a + b) * 0.5f; var q = o + d * m; if ((q - c.SegmentPoint(q)).magnitude - r <= 0f) b = m; else a = m; }
                    return b <= max ? b : -1f;
                }
                t += Math.Max(step * 0.5f, gap);
            }
            return -1f;
        }

        static RaycastHit MakeHit(Collider c, Vector3 o, Vector3 d, float t)
        {
            var p = o + d * t;
            // For spheres and capsules, the normal points away from the centre or from the nearest
            // point of the capsule's core segment. Boxes get the same centre-based normal, unlike
            // Unity, which gives the normal of the face struck. A hit at the exact centre gets the
            // reversed ray direction.
            var n = (p - c.SegmentPoint(p)); n = n.sqrMagnitude > 1e-10f ? n.normalized : -d;
            return new RaycastHit { collider = c, point = p, distance = t, normal = n };
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) => RaycastAll(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var d = direction.normalized;
            if (d.sqrMagnitude < 1e-10f) return Array.Empty<RaycastHit>();
            var res = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                float t = Intersect(c, origin, d, maxDistance);
                if (t >= 0f) res.Add(MakeHit(c, origin, d, t));
            }
            // Hits come sorted nearest first, while Unity gives RaycastAll results in no
            // guaranteed order. Raycast relies on this sort when it takes the first entry as the
            // nearest hit.
            return res.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    }
}
