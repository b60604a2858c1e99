// Stand-in for UnityEngine (Unity engine): colliders, physics queries, rigidbodies and joints. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shape in world space (its transform's position, rotation and lossyScale) that answers queries.</summary>
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public LayerMask excludeLayers { get; set; }
        /// <summary>The Rigidbody on this object or its nearest parent.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => WorldBounds();
        /// <summary>The point on the shape nearest to position; the position itself when it lies inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => ClosestWorld(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || this == null) return false;
            if (!Cast(ray.origin, ray.direction, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = Physics.MakeHit(this, ray.origin + ray.direction * t, n, t);
            return true;
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual Vector3 ClosestWorld(Vector3 p) => transform.position;
        /// <summary>Ray (unit dir d) against the shape: entry distance and normal; false when missed or starting inside.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => PhysicsMath.WorldBox(transform, center, PhysicsMath.Abs(size) * 0.5f);

        internal override Vector3 ClosestWorld(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p), h = PhysicsMath.Abs(size) * 0.5f, c = center;
            Vector3 q = new Vector3(Mathf.Clamp(l.x, c.x - h.x, c.x + h.x), Mathf.Clamp(l.y, c.y - h.y, c.y + h.y), Mathf.Clamp(l.z, c.z - h.z, c.z + h.z));
            return (q - l).sqrMagnitude < 1e-12f ? p : transform.TransformPoint(q);
        }

        internal override bool Cast(Vector3 wo, Vector3 wd, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            // In local space the ray is o + dl*t with the same t as in world space (the transform is affine).
            Vector3 o = transform.InverseTransformPoint(wo), dl = transform.InverseTransformPoint(wo + wd) - o;
            Vector3 h = PhysicsMath.Abs(size) * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float oi = PhysicsMath.Get(o, i), di = PhysicsMath.Get(dl, i);
                float lo = PhysicsMath.Get(center, i) - PhysicsMath.Get(h, i), hi = PhysicsMath.Get(center, i) + PhysicsMath.Get(h, i);
                bool outside = oi < lo || oi > hi;
                if (outside) inside = false;
                if (Math.Abs(di) < 1e-12f) { if (outside) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { float k = t1; t1 = t2; t2 = k; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
            }
            if (inside || axis < 0 || tmin > tmax || tmin < 0f) return false;
            t = tmin;
            n = transform.TransformVector(PhysicsMath.Axis(axis) * sign).normalized;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => Math.Abs(radius) * PhysicsMath.MaxAbs(transform.lossyScale);

        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override Vector3 ClosestWorld(Vector3 p) => PhysicsMath.ClosestOnSphere(p, WorldCenter, WorldRadius);
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 c = WorldCenter;
            n = Vector3.zero;
            if (!PhysicsMath.RaySphere(o, d, c, WorldRadius, out t)) return false;
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>World segment (a, b) and radius: height scales with the axis scale, radius with the larger other one.</summary>
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            int dir = Mathf.Clamp(direction, 0, 2);
            Vector3 s = transform.lossyScale;
            r = Math.Abs(radius) * Math.Max(Math.Abs(PhysicsMath.Get(s, (dir + 1) % 3)), Math.Abs(PhysicsMath.Get(s, (dir + 2) % 3)));
            float half = Math.Max(0f, Math.Abs(height * PhysicsMath.Get(s, dir)) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), u = transform.rotation * PhysicsMath.Axis(dir);
            a = c - u * half; b = c + u * half;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Bounds box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.Expand(2f * r);
            return box;
        }

        internal override Vector3 ClosestWorld(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return PhysicsMath.ClosestOnSphere(p, PhysicsMath.ClosestOnSegment(p, a, b), r);
        }

        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((o - PhysicsMath.ClosestOnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            if (PhysicsMath.RaySphere(o, d, a, r, out float ta)) t = ta;
            if (PhysicsMath.RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                // The side: an infinite cylinder around the axis, kept where the hit lies between the ends.
                Vector3 u = ab / len, op = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), pp = op - u * Vector3.Dot(op, u);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(pp, dp), qc = pp.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / qa, y = Vector3.Dot(op + d * tc, u);
                    if (tc >= 0f && y >= 0f && y <= len && tc < t) t = tc;
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 p = o + d * t;
            n = (p - PhysicsMath.ClosestOnSegment(p, a, b)).normalized;
            return true;
        }
    }

    /// <summary>Scene queries over the live colliders; Simulate moves bodies by velocity and pulls jointed bodies together.</summary>
    public partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static bool queriesHitTriggers = true;

        internal static RaycastHit MakeHit(Collider c, Vector3 point, Vector3 normal, float distance)
            => new RaycastHit { collider = c, point = point, normal = normal, distance = distance };

        /// <summary>Every enabled collider (active in hierarchy, layer in mask) the ray enters within maxDistance, nearest first.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f) return hits;
            Vector3 d = direction / len;
            bool skipTriggers = q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (skipTriggers && c.isTrigger) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance) hits.Add(MakeHit(c, origin + d * t, n, t));
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>Fills results with the nearest hits (nearest first) up to its length; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            // Hits are returned nearest first here. Unity makes no promise about the order of the
            // results RaycastNonAlloc writes, so a caller that needs the nearest hit must compare
            // distances itself.
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>
        /// Called once per frame by Frames: non-kinematic bodies move by linearVelocity*dt (damped by linearDamping
        /// and angularDamping), then jointed bodies are pulled together (translation only, a few passes): each joint's
        /// error is shared by inverse mass, a kinematic (or missing) side taking none, and joints to kinematic bodies
        /// are solved last in each pass so a dragged body ends on its anchor. No gravity, no collisions.
        /// </summary>
        internal static void Simulate(float dt)
        {
            Rigidbody[] bodies = Object.FindObjectsOfType<Rigidbody>();
            var moving = new List<KeyValuePair<Rigidbody, Vector3>>();
            foreach (Rigidbody b in bodies)
            {
                if (b.isKinematic) continue;
                b.linearVelocity *= 1f / (1f + dt * Math.Max(0f, b.linearDamping));
                // angularVelocity is damped here but never turns the body, because only the
                // position is integrated below. In Unity, a non-kinematic body rotates by its
                // angular velocity on each physics step.
                b.angularVelocity *= 1f / (1f + dt * Math.Max(0f, b.angularDamping));
                if (b.linearVelocity.sqrMagnitude > 0f) moving.Add(new KeyValuePair<Rigidbody, Vector3>(b, b.position + b.linearVelocity * dt));
            }
            // Parents first, so a body's own target is not shifted again by a parent set after it.
            moving.Sort((x, y) => PhysicsMath.Depth(x.Key.transform).CompareTo(PhysicsMath.Depth(y.Key.transform)));
            foreach (KeyValuePair<Rigidbody, Vector3> m in moving) m.Key.transform.position = m.Value;

            var soft = new List<Joint>();
            var hard = new List<Joint>();
            foreach (Joint j in Object.FindObjectsOfType<Joint>())
            {
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                if (a == null || b == null) continue;
                float wa = Joint.InverseMass(a), wb = Joint.InverseMass(b);
                if (wa <= 0f && wb <= 0f) continue;
                (wb <= 0f ? hard : soft).Add(j);
            }
            soft.AddRange(hard);
            for (int pass = 0; pass < 12 && soft.Count > 0; pass++)
            {
                float worst = 0f;
                foreach (Joint j in soft)
                {
                    Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                    Vector3 err = b.transform.TransformPoint(j.connectedAnchor) - a.transform.TransformPoint(j.anchor);
                    float e = err.sqrMagnitude;
                    if (e < 1e-12f) continue;
                    worst = Math.Max(worst, e);
                    float wa = Joint.InverseMass(a), wb = Joint.InverseMass(b), k = wa / (wa + wb);
                    if (wa > 0f) { a.transform.position += err * k; if (e > 1e-8f) a.m_wakeFrame = Time.frameCount; }
                    if (wb > 0f) { b.transform.position -= err * (1f - k); if (e > 1e-8f) b.m_wakeFrame = Time.frameCount; }
                }
                if (worst < 1e-10f) break;
            }
        }
    }

    public partial class Rigidbody : Component
    {
        float m_mass = 1f;
        internal int m_wakeFrame = int.MinValue;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        /// <summary>
        /// useGravity is only stored here: Simulate never reads it and adds no gravity to any body.
        /// In Unity, a non-kinematic body with useGravity set (the default) is pulled down by
        /// Physics.gravity on each physics step.
        /// </summary>
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get => m_mass; set => m_mass = Math.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        /// <summary>
        /// solverIterations and solverVelocityIterations are only stored. Simulate always runs at
        /// most 12 position passes, whatever these are set to.
        /// </summary>
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>Local to the body's position and rotation (not scaled).</summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>True when both velocities are below 0.005 and nothing woke or moved the body this frame.</summary>
        public bool IsSleeping() => m_wakeFrame != Time.frameCount && linearVelocity.magnitude < 0.005f && angularVelocity.magnitude < 0.005f;
        public void WakeUp() { m_wakeFrame = Time.frameCount; }
        /// <summary>
        /// Here the transform moves at once and the body counts as awake for the current frame.
        /// Unity's MovePosition applies the move during the next physics step instead, with
        /// interpolation for a kinematic body.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; WakeUp(); }
    }

    public partial class Joint : Component
    {
        Rigidbody m_connectedBody;
        Vector3 m_anchor, m_connectedAnchor;
        bool m_autoConfigured;

        public Rigidbody connectedBody { get => m_connectedBody; set { m_connectedBody = value; m_autoConfigured = false; } }
        /// <summary>In this body's local space.</summary>
        public Vector3 anchor { get => m_anchor; set { m_anchor = value; m_autoConfigured = false; } }
        /// <summary>In the connected body's local space; with autoConfigureConnectedAnchor it is taken from the current
        /// pose (where the anchor sits now) the first time it is needed after connectedBody or anchor changed.</summary>
        public Vector3 connectedAnchor
        {
            get
            {
                if (autoConfigureConnectedAnchor && !m_autoConfigured && m_connectedBody != null)
                {
                    m_connectedAnchor = m_connectedBody.transform.InverseTransformPoint(transform.TransformPoint(m_anchor));
                    m_autoConfigured = true;
                }
                return m_connectedAnchor;
            }
            set { m_connectedAnchor = value; m_autoConfigured = true; }
        }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        /// <summary>
        /// breakForce and breakTorque are only stored here: Simulate never measures joint forces,
        /// so no joint ever breaks. In Unity, a joint whose force or torque goes past these limits
        /// breaks and is destroyed.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enablePreprocessing { get; set; } = true;

        /// <summary>
        /// This is not Unity API. A body that is kinematic or inactive in the hierarchy counts as
        /// immovable, with inverse mass 0. For example, masses 1 and 3 give inverse masses 1 and
        /// 1/3, so k = 0.75 in Simulate: a moves three quarters of the anchor error and b one
        /// quarter.
        /// </summary>
        internal static float InverseMass(Rigidbody b) => b.isKinematic || !b.gameObject.activeInHierarchy ? 0f : 1f / b.mass;
    }

    public partial class CharacterJoint : Joint
    {
        /// <summary>
        /// The projection settings are only stored here. Simulate pulls every joint's anchors
        /// together by translation alone and never reads them.
        /// </summary>
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public partial class ConfigurableJoint : Joint
    {
        /// <summary>
        /// The motion and drive settings below are all ignored: Simulate treats every Joint as a
        /// link that pins its two anchors together on all three axes. In Unity, an axis set to Free
        /// lets the body slide along it, and xDrive, yDrive and zDrive push it toward
        /// targetPosition.
        /// </summary>
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public Vector3 targetPosition { get; set; }
    }

    public partial struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    /// <summary>Stand-in helpers for the shape maths (not Unity API).</summary>
    internal static partial class PhysicsMath
    {
        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        internal static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p != null; p = p.parent) d++;
            return d;
        }

        /// <summary>World axis-aligned box around a local box (center, extents) under transform t.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 extents)
        {
            Vector3 e = Abs(t.TransformVector(new Vector3(extents.x, 0f, 0f))) + Abs(t.TransformVector(new Vector3(0f, extents.y, 0f)))
                + Abs(t.TransformVector(new Vector3(0f, 0f, extents.z)));
            return new Bounds(t.TransformPoint(center), e * 2f);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        internal static Vector3 ClosestOnSphere(Vector3 p, Vector3 c, float r)
        {
            Vector3 v = p - c;
            float m = v.magnitude;
            return m <= r ? p : c + v * (r / m);
        }

        /// <summary>Unit-direction ray against a sphere; false when missed, behind, or the origin is inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, h = b * b - cc;
            if (cc <= 0f || h < 0f) return false;
            t = -b - (float)Math.Sqrt(h);
            return t >= 0f;
        }
    }
}
