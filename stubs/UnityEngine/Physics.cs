// Plain stand-in for Unity's physics, not Unity and not a physics engine: bodies with sphere colliders fall,
// move by their velocity and are pushed out of solid colliders; contacts and overlaps send the messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum RigidbodyConstraints { FreezeRotation = 112 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>
    /// Step reads only linearVelocity and isKinematic here; angularVelocity and constraints change
    /// nothing. Unity turns a body by its angular velocity and applies the constraints.
    /// </summary>
    public class Rigidbody : Component {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
    }

    public abstract class Collider : Component {
        private static int serial;
        [NonSerialized] internal readonly int id = ++serial;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        /// <summary>The point of the collider nearest to p; p itself when p lies inside.</summary>
        internal abstract Vector3 ClosestPoint(Vector3 p);
        internal abstract bool Ray(Vector3 origin, Vector3 dir, out float distance);
        internal bool Contains(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude < 1e-10f;
    }

    public class SphereCollider : Collider {
        public float radius = 0.5f;
        public Vector3 center;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2 * WorldRadius));

        internal override Vector3 ClosestPoint(Vector3 p) {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }

        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance) {
            Vector3 m = origin - WorldCenter;
            float b = Vector3.Dot(m, dir), c = m.sqrMagnitude - WorldRadius * WorldRadius;
            float disc = b * b - c;
            distance = -b - Mathf.Sqrt(Math.Max(disc, 0f));
            return c > 0f && disc >= 0f && distance >= 0f;
        }
    }

    public class BoxCollider : Collider {
        public Vector3 size = Vector3.one;
        public Vector3 center;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 HalfSize { get { var s = Vector3.Scale(size, transform.lossyScale) * 0.5f; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }

        /// <summary>A turned box counts as the world-aligned box around it.</summary>
        public override Bounds bounds {
            get {
                Vector3 h = HalfSize;
                Quaternion r = transform.rotation;
                if (r.x == 0f && r.y == 0f && r.z == 0f) return new Bounds(WorldCenter, h * 2f);
                var b = new Bounds(WorldCenter, Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(WorldCenter + r * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                return b;
            }
        }

        internal override Vector3 ClosestPoint(Vector3 p) {
            Quaternion r = transform.rotation;
            Vector3 h = HalfSize, l = Quaternion.Inverse(r) * (p - WorldCenter);
            var clamped = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return clamped == l ? p : WorldCenter + r * clamped;
        }

        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance) {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 o = inv * (origin - WorldCenter), d = inv * dir, h = HalfSize;
            distance = 0f;
            if (Contains(origin)) return false;
            float near = 0f, far = float.PositiveInfinity;
            if (!Physics.Slab(o.x, d.x, -h.x, h.x, ref near, ref far) || !Physics.Slab(o.y, d.y, -h.y, h.y, ref near, ref far)
                || !Physics.Slab(o.z, d.z, -h.z, h.z, ref near, ref far)) return false;
            distance = near;
            return true;
        }
    }

    public class Collision {
        public Collider collider;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
    }

    /// <summary>
    /// Carries only the collider; Unity's RaycastHit also gives the point, normal and distance of
    /// the hit.
    /// </summary>
    public struct RaycastHit {
        public Collider collider;
    }

    public static class Physics {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>
        /// Gravity is fixed and private here, whereas Unity exposes Physics.gravity as a settable
        /// property.
        /// </summary>
        private static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static HashSet<(Collider, Collider)> contacts = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> overlaps = new HashSet<(Collider, Collider)>();

        private static int collidersVersion = -1;
        private static List<Collider> colliders;

        private static List<Collider> Colliders() {
            if (collidersVersion != GameLoop.version) {
                colliders = GameLoop.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<Collider>()).ToList();
                collidersVersion = GameLoop.version;
            }
            return colliders;
        }

        private static (Collider, Collider) Pair(Collider a, Collider b) => a.id < b.id ? (a, b) : (b, a);

        internal static void Step(float dt) {
            var colliders = Colliders();
            // Only a Rigidbody whose object also has a SphereCollider falls, moves or is pushed
            // out. Unity simulates a Rigidbody with any collider shape, or with none.
            var bodies = colliders.OfType<SphereCollider>().Select(s => (s, rb: s.GetComponent<Rigidbody>())).Where(p => p.rb != null).ToList();
            foreach (var rb in bodies.Select(p => p.rb).Distinct().Where(rb => !rb.isKinematic)) {
                rb.linearVelocity += gravity * dt;
                rb.transform.position += rb.linearVelocity * dt;
            }

            var nowContacts = new HashSet<(Collider, Collider)>();
            var nowOverlaps = new HashSet<(Collider, Collider)>();
            foreach (var (sphere, rb) in bodies) {
                Bounds reach = sphere.bounds;
                foreach (var other in colliders) {
                    if (other.gameObject == sphere.gameObject || !Overlaps(reach, other.bounds) || !Penetration(sphere, other, out Vector3 normal, out float depth)) continue;
                    if (sphere.isTrigger || other.isTrigger) { nowOverlaps.Add(Pair(sphere, other)); continue; }
                    var otherRb = other.GetComponent<Rigidbody>();
                    bool otherMoves = otherRb != null && !otherRb.isKinematic;
                    if (rb.isKinematic && !otherMoves) continue;
                    nowContacts.Add(Pair(sphere, other));
                    if (rb.isKinematic) continue;
                    // Overlap is settled by moving the position and cancelling the inward velocity
                    // alone: there is no mass, bounce or friction, unlike Unity, whose default
                    // material has friction. Against another moving body, a depth of 0.2 moves
                    // this sphere 0.1.
                    sphere.transform.position += normal * (otherMoves ? depth * 0.5f : depth);
                    float into = Vector3.Dot(rb.linearVelocity, normal);
                    if (into < 0f) rb.linearVelocity -= normal * into;
                }
            }

            // Only the Enter messages are sent. There is no OnCollisionStay, OnCollisionExit,
            // OnTriggerStay or OnTriggerExit, all of which Unity sends.
            foreach (var (a, b) in nowContacts.Where(p => !contacts.Contains(p)).ToList()) {
                Send(a, b, "OnCollisionEnter", new Collision { collider = b });
                Send(b, a, "OnCollisionEnter", new Collision { collider = a });
            }
            foreach (var (a, b) in nowOverlaps.Where(p => !overlaps.Contains(p)).ToList()) {
                Send(a, b, "OnTriggerEnter", b);
                Send(b, a, "OnTriggerEnter", a);
            }
            contacts = nowContacts;
            overlaps = nowOverlaps;
        }

        private static void Send(Collider to, Collider other, string message, object arg) {
            if (to == null || other == null) return;
            // Disabled behaviours get no message here, whereas Unity sends collision and trigger
            // messages to disabled MonoBehaviours too.
            foreach (var b in to.gameObject.GetComponents<MonoBehaviour>().Where(b => b.enabled)) GameLoop.Send(b, message, arg);
        }

        /// <summary>How far the sphere sinks into the other collider, and the way out.</summary>
        private static bool Penetration(SphereCollider s, Collider other, out Vector3 normal, out float depth) {
            Vector3 c = s.WorldCenter;
            float r = s.WorldRadius;
            normal = Vector3.up;
            depth = 0f;
            if (other is BoxCollider box && box.Contains(c)) {
                Quaternion rot = box.transform.rotation;
                Vector3 l = Quaternion.Inverse(rot) * (c - box.WorldCenter), h = box.HalfSize;
                float[] gap = { h.x - Mathf.Abs(l.x), h.y - Mathf.Abs(l.y), h.z - Mathf.Abs(l.z) };
                int axis = Array.IndexOf(gap, gap.Min());
                var local = new Vector3(axis == 0 ? Math.Sign(l.x) | 1 : 0, axis == 1 ? Math.Sign(l.y) | 1 : 0, axis == 2 ? Math.Sign(l.z) | 1 : 0);
                normal = rot * local;
                depth = gap[axis] + r;
                return true;
            }
            if (other is SphereCollider os) {
                Vector3 d = c - os.WorldCenter;
                depth = r + os.WorldRadius - d.magnitude;
                if (d.magnitude > 1e-6f) normal = d.normalized;
                return depth > 0f;
            }
            Vector3 away = c - other.ClosestPoint(c);
            depth = r - away.magnitude;
            if (away.magnitude > 1e-6f) normal = away.normalized;
            return depth > 0f;
        }

        private static bool Query(Collider c, int layerMask, QueryTriggerInteraction qti) =>
            (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance).Length > 0;

        /// <summary>Every collider along the ray; one that holds the ray's origin is not hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders().Where(c => Query(c, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal)))
                if (SegmentMeetsBox(origin, origin + dir * maxDistance, c.bounds, out _, out _) && c.Ray(origin, dir, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c });
            return hits.ToArray();
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) =>
            SphereCastAll(origin, radius, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        /// <summary>Every collider that a sphere swept along the ray touches, those it overlaps at its start included.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            Vector3 dir = direction.normalized, end = origin + dir * maxDistance;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders().Where(c => Query(c, layerMask, queryTriggerInteraction))) {
                Bounds b = c.bounds;
                var grown = new Bounds(b.center, b.size + Vector3.one * (2 * radius));
                if (!SegmentMeetsBox(origin, end, grown, out float near, out float far)) continue;
                // Samples only the part of the sweep that passes the collider's grown box.
                int steps = Math.Max(1, (int)Math.Ceiling((far - near) * maxDistance / (radius * 0.25f)));
                for (int i = 0; i <= steps; i++) {
                    float along = maxDistance * (near + (far - near) * i / steps);
                    Vector3 p = origin + dir * along;
                    if ((c.ClosestPoint(p) - p).magnitude <= radius) {
                        hits.Add(new RaycastHit { collider = c });
                        break;
                    }
                }
            }
            return hits.ToArray();
        }

        private static bool Overlaps(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z;

        private static bool SegmentMeetsBox(Vector3 a, Vector3 b, Bounds box, out float near, out float far) {
            near = 0f;
            far = 1f;
            Vector3 d = b - a, lo = box.min, hi = box.max;
            return Slab(a.x, d.x, lo.x, hi.x, ref near, ref far) && Slab(a.y, d.y, lo.y, hi.y, ref near, ref far)
                && Slab(a.z, d.z, lo.z, hi.z, ref near, ref far);
        }

        /// <summary>Narrows near..far, along o + t d, to where the line lies between lo and hi on one axis.</summary>
        internal static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far) {
            if (Math.Abs(d) < 1e-8f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }
}
