// Stand-in for the Unity engine (not the engine): 2D colliders, rigidbodies, queries and trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation2D
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    public enum CollisionDetectionMode2D
    {
        Discrete = 0,
        Continuous = 1,
    }

    /// <summary>
    /// Axis-aligned shapes: the world centre is transform.position + offset (both scaled by the
    /// transform's lossy scale); rotation is ignored (nothing in the game rotates).
    /// </summary>
    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        /// <summary>The Rigidbody2D on this object or the nearest parent.</summary>
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        /// <summary>World-space AABB; z centre = the transform's z, z size 0 (as Unity 2D).</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 c = WorldCenter;
                Vector2 half = HalfExtents;
                return new Bounds(new Vector3(c.x, c.y, transform.position.z), new Vector3(half.x * 2f, half.y * 2f, 0f));
            }
        }

        public bool OverlapPoint(Vector2 point) => ContainsPoint(point);

        internal Vector2 Scale2
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector2(Math.Abs(s.x), Math.Abs(s.y));
            }
        }

        internal Vector2 WorldCenter
        {
            get
            {
                Vector3 p = transform.position;
                Vector3 s = transform.lossyScale;
                return new Vector2(p.x + offset.x * s.x, p.y + offset.y * s.y);
            }
        }

        internal abstract Vector2 HalfExtents { get; }
        internal abstract bool ContainsPoint(Vector2 p);

        /// <summary>Live = on an active object of a loaded scene, enabled.</summary>
        internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override Vector2 HalfExtents
        {
            get
            {
                Vector2 s = Scale2;
                return new Vector2(Math.Abs(size.x) * s.x * 0.5f, Math.Abs(size.y) * s.y * 0.5f);
            }
        }

        internal override bool ContainsPoint(Vector2 p)
        {
            Vector2 c = WorldCenter, h = HalfExtents;
            return p.x >= c.x - h.x && p.x <= c.x + h.x && p.y >= c.y - h.y && p.y <= c.y + h.y;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal float WorldRadius
        {
            get
            {
                Vector2 s = Scale2;
                return Math.Abs(radius) * Math.Max(s.x, s.y);
            }
        }

        internal override Vector2 HalfExtents => new Vector2(WorldRadius, WorldRadius);

        internal override bool ContainsPoint(Vector2 p)
        {
            float r = WorldRadius;
            return (p - WorldCenter).sqrMagnitude <= r * r;
        }
    }

    /// <summary>
    /// A body moved by its velocity each physics step (kinematic in effect: no gravity, no
    /// collision response; walls in this game push the player themselves, see SimpleBlockWall).
    /// </summary>
    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float angularVelocity;
        public float gravityScale = 1f;
        public bool freezeRotation;
        public RigidbodyInterpolation2D interpolation = RigidbodyInterpolation2D.None;
        public CollisionDetectionMode2D collisionDetectionMode = CollisionDetectionMode2D.Discrete;

        /// <summary>The body's x, y: the transform's position (z kept when set).</summary>
        public Vector2 position
        {
            get => transform.position;
            set
            {
                Vector3 p = transform.position;
                transform.position = new Vector3(value.x, value.y, p.z);
            }
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        static IEnumerable<Collider2D> LiveColliders() =>
            EngineHost.Live<Collider2D>(false).Where(c => c.IsLive);

        /// <summary>Every live collider containing the point, in order of increasing z.</summary>
        public static Collider2D[] OverlapPointAll(Vector2 point) =>
            LiveColliders().Where(c => c.ContainsPoint(point))
                           .OrderBy(c => c.transform.position.z).ToArray();

        public static Collider2D OverlapPoint(Vector2 point)
        {
            Collider2D[] all = OverlapPointAll(point);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// The first collider the 3D ray meets, each collider lying in the plane z = its transform's z
        /// (the ray is tested at the point where it crosses that plane).
        /// </summary>
        public static RaycastHit2D GetRayIntersection(Ray ray, float distance = float.PositiveInfinity)
        {
            RaycastHit2D best = default;
            float bestT = float.PositiveInfinity;
            Vector3 o = ray.origin, d = ray.direction;
            foreach (Collider2D c in LiveColliders())
            {
                float z = c.transform.position.z;
                float t;
                if (Math.Abs(d.z) < 1e-6f)
                {
                    if (Math.Abs(o.z - z) > 1e-6f) continue;
                    t = 0f;
                }
                else t = (z - o.z) / d.z;
                if (t < 0f || t > distance || t >= bestT) continue;
                Vector3 p = o + d * t;
                if (!c.ContainsPoint(new Vector2(p.x, p.y))) continue;
                bestT = t;
                best = new RaycastHit2D
                {
                    collider = c,
                    point = new Vector2(p.x, p.y),
                    normal = new Vector2(-d.x, -d.y).normalized,
                    distance = t,
                    fraction = float.IsInfinity(distance) ? 0f : t / distance,
                };
            }
            return best;
        }

        /// <summary>
        /// Sweeps a circle from origin along direction for distance and returns every collider it
        /// touches, nearest first. A collider already overlapping at the start is hit at distance 0
        /// with the normal facing back along the sweep (as Unity).
        /// </summary>
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in LiveColliders())
            {
                if (!CircleCast(c, origin, radius, dir, distance, out float t, out Vector2 normal)) continue;
                Vector2 centreAtHit = origin + dir * t;
                hits.Add(new RaycastHit2D
                {
                    collider = c,
                    normal = normal,
                    point = centreAtHit - normal * radius,
                    distance = t,
                    fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : t / distance,
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static bool CircleCast(Collider2D c, Vector2 o, float r, Vector2 dir, float maxDist, out float t, out Vector2 normal)
        {
            t = 0f;
            normal = -dir;
            Vector2 centre = c.WorldCenter;
            if (c is CircleCollider2D circle)
            {
                float R = circle.WorldRadius + r;
                Vector2 m = o - centre;
                if (m.sqrMagnitude <= R * R) return true; // overlapping at the start
                return RayCircle(o, dir, centre, R, maxDist, out t, out normal);
            }

            Vector2 h = c.HalfExtents;
            Vector2 lo = centre - h, hi = centre + h;
            // Overlapping at the start: the circle's centre within r of the box.
            float qx = Mathf.Clamp(o.x, lo.x, hi.x), qy = Mathf.Clamp(o.y, lo.y, hi.y);
            if ((o - new Vector2(qx, qy)).sqrMagnitude <= r * r) return true;

            // Ray against the box grown by r (slab test), then the rounded corners.
            Vector2 elo = lo - new Vector2(r, r), ehi = hi + new Vector2(r, r);
            if (!RayBox(o, dir, elo, ehi, out float tEnter, out Vector2 faceNormal)) return false;
            if (tEnter > maxDist) return false;
            Vector2 p = o + dir * tEnter;
            bool outX = p.x < lo.x || p.x > hi.x, outY = p.y < lo.y || p.y > hi.y;
            if (!(outX && outY))
            {
                t = tEnter;
                normal = faceNormal;
                return true;
            }
            // In a corner region: the hit (if any) is on the quarter circle around that corner.
            Vector2 corner = new Vector2(p.x < lo.x ? lo.x : hi.x, p.y < lo.y ? lo.y : hi.y);
            return RayCircle(o, dir, corner, r, maxDist, out t, out normal);
        }

        static bool RayCircle(Vector2 o, Vector2 dir, Vector2 centre, float R, float maxDist, out float t, out Vector2 normal)
        {
            t = 0f;
            normal = Vector2.zero;
            Vector2 m = o - centre;
            float b = Vector2.Dot(m, dir);
            float cc = m.sqrMagnitude - R * R;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (t > maxDist) return false;
            normal = (o + dir * t - centre).normalized;
            return true;
        }

        static bool RayBox(Vector2 o, Vector2 dir, Vector2 lo, Vector2 hi, out float tEnter, out Vector2 normal)
        {
            tEnter = 0f;
            normal = Vector2.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector2 nMin = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? dir.x : dir.y;
                float la = axis == 0 ? lo.x : lo.y, ha = axis == 0 ? hi.x : hi.y;
                if (Math.Abs(da) < 1e-8f)
                {
                    if (oa < la || oa > ha) return false;
                    continue;
                }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                float sign = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; sign = 1f; }
                if (t1 > tMin)
                {
                    tMin = t1;
                    nMin = axis == 0 ? new Vector2(sign, 0f) : new Vector2(0f, sign);
                }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            tEnter = Math.Max(0f, tMin);
            normal = nMin;
            return true;
        }

        // ------------------------------------------------------------------ simulation

        /// <summary>Trigger contacts from the previous step (unordered pairs).</summary>
        static readonly List<KeyValuePair<Collider2D, Collider2D>> contacts = new List<KeyValuePair<Collider2D, Collider2D>>();

        /// <summary>Forgets the trigger contacts (EngineHost.Reset).</summary>
        internal static void ResetState() { contacts.Clear(); }

        /// <summary>
        /// One physics step (called by the engine per fixed step): moves each live Rigidbody2D by
        /// velocity*dt, then sends OnTriggerEnter2D/Stay2D/Exit2D(Collider2D other) to both sides of
        /// every pair made of a body's collider and another collider, one of the two a trigger.
        /// </summary>
        internal static void Simulate(float dt)
        {
            List<Rigidbody2D> bodies = EngineHost.Live<Rigidbody2D>(false)
                .Where(b => b != null && b.gameObject.activeInHierarchy).ToList();
            foreach (Rigidbody2D b in bodies)
            {
                if (b.velocity.x == 0f && b.velocity.y == 0f) continue;
                Vector3 p = b.transform.position;
                b.transform.position = new Vector3(p.x + b.velocity.x * dt, p.y + b.velocity.y * dt, p.z);
            }

            List<Collider2D> colliders = LiveColliders().ToList();
            var current = new List<KeyValuePair<Collider2D, Collider2D>>();
            foreach (Collider2D a in colliders)
            {
                Rigidbody2D body = a.attachedRigidbody;
                if (body == null) continue;
                foreach (Collider2D other in colliders)
                {
                    if (other == a) continue;
                    if (!a.isTrigger && !other.isTrigger) continue;
                    Rigidbody2D otherBody = other.attachedRigidbody;
                    if (otherBody == body) continue;
                    // A pair of two bodies is listed once.
                    if (otherBody != null && Contains(current, a, other)) continue;
                    if (Overlaps(a, other)) current.Add(new KeyValuePair<Collider2D, Collider2D>(a, other));
                }
            }

            var previous = new List<KeyValuePair<Collider2D, Collider2D>>(contacts);
            contacts.Clear();
            contacts.AddRange(current);

            foreach (var pair in previous)
            {
                if (Contains(current, pair.Key, pair.Value)) continue;
                Send(pair.Key, pair.Value, "OnTriggerExit2D");
            }
            foreach (var pair in current)
                Send(pair.Key, pair.Value, Contains(previous, pair.Key, pair.Value) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
        }

        static bool Contains(List<KeyValuePair<Collider2D, Collider2D>> list, Collider2D a, Collider2D b)
        {
            foreach (var p in list)
                if ((ReferenceEquals(p.Key, a) && ReferenceEquals(p.Value, b)) ||
                    (ReferenceEquals(p.Key, b) && ReferenceEquals(p.Value, a))) return true;
            return false;
        }

        static void Send(Collider2D a, Collider2D b, string message)
        {
            // Destroyed colliders get no message and are not passed to the other side.
            if (a == null || b == null) return;
            if (a.gameObject.activeInHierarchy) a.gameObject.SendMessageInternal(message, b);
            if (b != null && a != null && b.gameObject.activeInHierarchy) b.gameObject.SendMessageInternal(message, a);
        }

        static bool Overlaps(Collider2D a, Collider2D b)
        {
            if (a is CircleCollider2D ca && b is CircleCollider2D cb)
            {
                float r = ca.WorldRadius + cb.WorldRadius;
                return (ca.WorldCenter - cb.WorldCenter).sqrMagnitude < r * r;
            }
            if (a is CircleCollider2D c1) return CircleBox(c1, b);
            if (b is CircleCollider2D c2) return CircleBox(c2, a);
            Vector2 pa = a.WorldCenter, ha = a.HalfExtents, pb = b.WorldCenter, hb = b.HalfExtents;
            return Math.Abs(pa.x - pb.x) < ha.x + hb.x && Math.Abs(pa.y - pb.y) < ha.y + hb.y;
        }

        static bool CircleBox(CircleCollider2D c, Collider2D box)
        {
            Vector2 centre = c.WorldCenter, bc = box.WorldCenter, h = box.HalfExtents;
            float qx = Mathf.Clamp(centre.x, bc.x - h.x, bc.x + h.x), qy = Mathf.Clamp(centre.y, bc.y - h.y, bc.y + h.y);
            float r = c.WorldRadius;
            return (centre - new Vector2(qx, qy)).sqrMagnitude < r * r;
        }
    }
}
