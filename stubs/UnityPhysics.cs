// Stand-in for the Unity engine's physics, which cannot be had here: colliders, queries, rigid
// bodies that fall, stand, drive and turn, and the collision and trigger messages. It is plain:
// bodies are lifted onto what they sink into from above instead of being solved against it, and a
// box turned other than by 90 degrees is taken by its world bounds where that is simpler.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Unity's PhysicsMaterialCombine also has Multiply and Maximum, while this stub defines only
    /// Average and Minimum, so code that names those two members does not compile against it.
    /// </summary>
    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Minimum = 2
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>
    /// Unity's Collision also carries gameObject, rigidbody, contacts and impulse, while this stub
    /// fills only the other collider, the transform and the relative velocity.
    /// </summary>
    public class Collision
    {
        public Collider collider { get; internal set; }
        public Transform transform { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    internal struct Aabb
    {
        public Vector3 Min;
        public Vector3 Max;

        public Vector3 Center => (Min + Max) * 0.5f;

        public static Aabb Around(IEnumerable<Vector3> points)
        {
            var box = new Aabb { Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), Max = new Vector3(float.MinValue, float.MinValue, float.MinValue) };
            foreach (Vector3 p in points)
            {
                box.Min = new Vector3(Math.Min(box.Min.x, p.x), Math.Min(box.Min.y, p.y), Math.Min(box.Min.z, p.z));
                box.Max = new Vector3(Math.Max(box.Max.x, p.x), Math.Max(box.Max.y, p.y), Math.Max(box.Max.z, p.z));
            }
            return box;
        }

        public bool Overlaps(Aabb o, float skin = 0f)
        {
            return Min.x < o.Max.x + skin && o.Min.x < Max.x + skin
                && Min.y < o.Max.y + skin && o.Min.y < Max.y + skin
                && Min.z < o.Max.z + skin && o.Min.z < Max.z + skin;
        }

        public Aabb Grown(float r)
        {
            var d = new Vector3(r, r, r);
            return new Aabb { Min = Min - d, Max = Max + d };
        }

        /// <summary>
        /// Slab test of a ray against the box; false when the ray starts inside.
        /// </summary>
        public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = Get(o, axis), da = Get(d, axis), min = Get(Min, axis), max = Get(Max, axis);
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < min || oa > max)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min - oa) / da, t2 = (max - oa) / da;
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = Set(axis, sign);
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            t = tMin;
            return tMin >= 0f;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : (axis == 1 ? v.y : v.z);

        private static Vector3 Set(int axis, float value) => axis == 0 ? new Vector3(value, 0f, 0f) : (axis == 1 ? new Vector3(0f, value, 0f) : new Vector3(0f, 0f, value));
    }

    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        return rb;
                    }
                }
                return null;
            }
        }

        internal bool Live => !Destroyed && _enabled && gameObject.activeInHierarchy;

        internal override void OnAttached() => Physics.Colliders.Add(this);

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            Physics.Colliders.Remove(this);
        }

        // The local box this collider fills; a sphere answers its own queries.
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalHalfSize => new Vector3(0.5f, 0.5f, 0.5f);

        internal virtual Aabb WorldBounds()
        {
            var corners = new List<Vector3>(8);
            Vector3 c = LocalCenter, h = LocalHalfSize;
            for (int i = 0; i < 8; i++)
            {
                corners.Add(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            }
            return Aabb.Around(corners);
        }

        /// <summary>
        /// Unity exposes ClosestPoint publicly on every collider, while here it is internal and
        /// used only by CheckSphere.
        /// </summary>
        internal virtual Vector3 ClosestPoint(Vector3 p)
        {
            // Clamped in the box's own frame, so a turned box is exact.
            Vector3 local = transform.InverseTransformPoint(p) - LocalCenter;
            Vector3 h = LocalHalfSize;
            var clamped = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return transform.TransformPoint(clamped + LocalCenter);
        }

        internal virtual bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            // Tested in the box's own frame; the parameter stays a world distance.
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + dir) - o;
            var box = new Aabb { Min = LocalCenter - LocalHalfSize, Max = LocalCenter + LocalHalfSize };
            bool hit = box.Ray(o, d, out distance, out Vector3 localNormal);
            normal = transform.TransformDirection(localNormal).normalized;
            return hit;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalfSize => size * 0.5f;
    }

    /// <summary>
    /// The collider a cylinder primitive gets; taken here by its bounding box.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// Unity's CapsuleCollider has center, radius, height and direction properties; this stub
        /// has none of them and always uses a fixed local box of half size 0.5, 1, 0.5, whatever
        /// the object's shape.
        /// </summary>
        internal override Vector3 LocalHalfSize => new Vector3(0.5f, 1f, 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Aabb WorldBounds() => new Aabb { Min = WorldCenter, Max = WorldCenter }.Grown(WorldRadius);

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }

        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 oc = origin - WorldCenter;
            float r = WorldRadius;
            float b = Vector3.Dot(oc, dir);
            float c = oc.sqrMagnitude - r * r;
            float disc = b * b - c;
            distance = 0f;
            normal = Vector3.zero;
            if (c <= 0f || disc < 0f)
            {
                // Starts inside, or misses.
                return false;
            }
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + dir * distance - WorldCenter).normalized;
            return distance >= 0f;
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 _force;
        private Vector3 _torque;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>
        /// Unity works out the centre of mass from the attached colliders until it is set by hand,
        /// while this stub starts it at zero, the body's own origin, so GetPointVelocity and
        /// worldCenterOfMass differ for off-centre shapes.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// interpolation and collisionDetectionMode are only stored in this stub and never read, so
        /// fast bodies can pass through thin colliders and moves are not smoothed, unlike Unity
        /// with these modes set.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        internal override void OnAttached() => Physics.Bodies.Add(this);

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            Physics.Bodies.Remove(this);
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _force += force / mass;
                    break;
                case ForceMode.Acceleration:
                    _force += force;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / mass;
                    break;
                default:
                    linearVelocity += force;
                    break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // No inertia tensor is kept: a torque in Force or Impulse mode is taken per unit mass.
            switch (mode)
            {
                case ForceMode.Force:
                    _torque += torque / mass;
                    break;
                case ForceMode.Acceleration:
                    _torque += torque;
                    break;
                case ForceMode.Impulse:
                    angularVelocity += torque / mass;
                    break;
                default:
                    angularVelocity += torque;
                    break;
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        internal void Integrate(float dt)
        {
            Vector3 accel = _force + (useGravity ? Physics.gravity : Vector3.zero);
            _force = Vector3.zero;
            linearVelocity = (linearVelocity + accel * dt) * Math.Max(0f, 1f - dt * linearDamping);
            Vector3 w = (angularVelocity + _torque * dt) * Math.Max(0f, 1f - dt * angularDamping);
            _torque = Vector3.zero;
            angularVelocity = w.magnitude > maxAngularVelocity ? w.normalized * maxAngularVelocity : w;

            transform.position += linearVelocity * dt;
            float angle = angularVelocity.magnitude * dt;
            if (angle > 1e-7f)
            {
                Vector3 axis = angularVelocity.normalized;
                float s = (float)Math.Sin(angle * 0.5f);
                transform.rotation = new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(angle * 0.5f)) * transform.rotation;
            }
        }
    }

    public static class Physics
    {
        // A body is lifted onto a surface it has sunk into by at most this much; deeper is a wall.
        private const float MaxStep = 0.3f;
        // Resting bodies touch within this gap, so a contact does not end and begin every step.
        private const float ContactSkin = 0.01f;

        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static HashSet<(Object, Object)> _contacts = new HashSet<(Object, Object)>();
        private static HashSet<(Collider, Collider)> _triggers = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            (int, int) key = Key(collider1, collider2);
            if (ignore)
            {
                Ignored.Add(key);
            }
            else
            {
                Ignored.Remove(key);
            }
        }

        internal static void ResetIgnored() => Ignored.Clear();

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction qti)
        {
            foreach (Collider c in Colliders.ToArray())
            {
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore))
                {
                    yield return c;
                }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Query(layerMask, queryTriggerInteraction))
            {
                if (c.Ray(origin, dir, out float d, out Vector3 n) && d <= maxDistance && (!found || d < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
                    found = true;
                }
            }
            return found;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The collider's bounds grown by the radius stand for the swept sphere.
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Query(layerMask, queryTriggerInteraction))
            {
                if (c.WorldBounds().Grown(radius).Ray(origin, dir, out float d, out Vector3 n) && d <= maxDistance && (!found || d < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + dir * d - n * radius, normal = n, distance = d, collider = c };
                    found = true;
                }
            }
            return found;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var corners = new List<Vector3>(8);
            for (int i = 0; i < 8; i++)
            {
                corners.Add(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            }
            Aabb box = Aabb.Around(corners);
            foreach (Collider c in Query(layermask, queryTriggerInteraction))
            {
                if (box.Overlaps(c.WorldBounds()))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Query(layerMask, queryTriggerInteraction))
            {
                if ((c.ClosestPoint(position) - position).sqrMagnitude < radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One physics step, run by the frame loop after FixedUpdate.
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Bodies.ToArray())
            {
                if (!rb.Destroyed && !rb.isKinematic && rb.gameObject.activeInHierarchy)
                {
                    rb.Integrate(dt);
                    StandUp(rb);
                }
            }
            SendContacts();
            SendTriggers();
        }

        // Live colliders with their world bounds, worked out once for each pass over them.
        private static List<(Collider collider, Aabb bounds)> Placed(bool solidOnly)
        {
            return Colliders.FindAll(c => c.Live && !(solidOnly && c.isTrigger)).ConvertAll(c => (c, c.WorldBounds()));
        }

        // A body that has sunk a little into something below it is lifted onto it.
        private static void StandUp(Rigidbody rb)
        {
            List<(Collider collider, Aabb bounds)> solids = Placed(true);
            float lift = 0f;
            foreach ((Collider own, Aabb a) in solids)
            {
                if (own.attachedRigidbody != rb)
                {
                    continue;
                }
                foreach ((Collider other, Aabb b) in solids)
                {
                    if (other.attachedRigidbody == rb || Ignored.Contains(Key(own, other)))
                    {
                        continue;
                    }
                    float sink = b.Max.y - a.Min.y;
                    if (a.Overlaps(b) && b.Center.y < a.Center.y && sink > lift && sink <= MaxStep)
                    {
                        lift = sink;
                    }
                }
            }
            if (lift > 0f)
            {
                rb.transform.position += new Vector3(0f, lift, 0f);
                Vector3 v = rb.linearVelocity;
                if (v.y < 0f)
                {
                    rb.linearVelocity = new Vector3(v.x, 0f, v.z);
                }
            }
        }

        private static Object Owner(Collider c) => (Object)c.attachedRigidbody ?? c;

        private static void SendContacts()
        {
            List<(Collider collider, Aabb bounds)> solids = Placed(true);
            var now = new HashSet<(Object, Object)>();
            for (int i = 0; i < solids.Count; i++)
            {
                Collider a = solids[i].collider;
                Rigidbody ra = a.attachedRigidbody;
                for (int j = i + 1; j < solids.Count; j++)
                {
                    Collider b = solids[j].collider;
                    Rigidbody rb = b.attachedRigidbody;
                    bool moving = (ra != null && !ra.isKinematic) || (rb != null && !rb.isKinematic);
                    if (ra == rb || !moving || Ignored.Contains(Key(a, b)) || !solids[i].bounds.Overlaps(solids[j].bounds, ContactSkin))
                    {
                        continue;
                    }
                    (Object, Object) pair = (Owner(a), Owner(b));
                    if (now.Contains(pair) || now.Contains((pair.Item2, pair.Item1)))
                    {
                        continue;
                    }
                    now.Add(pair);
                    if (_contacts.Contains(pair) || _contacts.Contains((pair.Item2, pair.Item1)))
                    {
                        continue;
                    }
                    Vector3 va = ra != null ? ra.linearVelocity : Vector3.zero;
                    Vector3 vb = rb != null ? rb.linearVelocity : Vector3.zero;
                    // This stub sends only OnCollisionEnter, once when a pair first touches, while
                    // Unity also sends OnCollisionStay each step of contact and OnCollisionExit
                    // when the pair separates, so scripts relying on those never hear them here.
                    Send(a, "OnCollisionEnter", new Collision { collider = b, transform = rb != null ? rb.transform : b.transform, relativeVelocity = vb - va });
                    Send(b, "OnCollisionEnter", new Collision { collider = a, transform = ra != null ? ra.transform : a.transform, relativeVelocity = va - vb });
                }
            }
            _contacts = now;
        }

        private static void Send(Collider receiver, string message, Collision collision)
        {
            // Collision messages go to the object that holds the body.
            GameObject target = receiver.attachedRigidbody != null ? receiver.attachedRigidbody.gameObject : receiver.gameObject;
            foreach (Component c in target.Components.ToArray())
            {
                (c as MonoBehaviour)?.SendMessageWith(message, typeof(Collision), collision);
            }
        }

        private static void SendTriggers()
        {
            List<(Collider collider, Aabb bounds)> live = Placed(false);
            var now = new HashSet<(Collider, Collider)>();
            foreach ((Collider trigger, Aabb tBounds) in live)
            {
                if (!trigger.isTrigger)
                {
                    continue;
                }
                Rigidbody tb = trigger.attachedRigidbody;
                foreach ((Collider other, Aabb oBounds) in live)
                {
                    Rigidbody ob = other.attachedRigidbody;
                    // Skipping other triggers means two overlapping triggers never message each
                    // other here, while Unity does report trigger-to-trigger overlaps when at
                    // least one of them has a Rigidbody.
                    if (other.isTrigger || (tb == null && ob == null) || (tb != null && tb == ob) || !tBounds.Overlaps(oBounds))
                    {
                        continue;
                    }
                    now.Add((trigger, other));
                    // Unity sends OnTriggerEnter, Stay and Exit to both objects in the pair, while
                    // this stub sends them only to the trigger's own GameObject, so the entering
                    // object's scripts are never called.
                    SendTrigger(trigger, _triggers.Contains((trigger, other)) ? "OnTriggerStay" : "OnTriggerEnter", other);
                }
            }
            foreach ((Collider trigger, Collider other) in _triggers)
            {
                if (!now.Contains((trigger, other)) && trigger.Live && other.Live)
                {
                    SendTrigger(trigger, "OnTriggerExit", other);
                }
            }
            _triggers = now;
        }

        private static void SendTrigger(Collider trigger, string message, Collider other)
        {
            foreach (Component c in trigger.gameObject.Components.ToArray())
            {
                (c as MonoBehaviour)?.SendMessageWith(message, typeof(Collider), other);
            }
        }
    }
}
