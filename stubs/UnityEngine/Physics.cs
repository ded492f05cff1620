// Stand-in for Unity's physics (UnityEngine.PhysicsModule): colliders, rigidbodies, joints and
// raycasts. Bodies move by their velocity, a jointed body follows its connected body, raycasts
// hit box, sphere and capsule shapes, and the trigger and collision messages go out by name when
// two colliders start or stop overlapping. There is no gravity and no collision response.
using N = System.Numerics;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds
        {
            get
            {
                var (min, max) = WorldBox();
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal abstract (Vector3 Min, Vector3 Max) WorldBox();
        /// <summary>Where a ray of unit direction first enters the shape, if it does from outside.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
        public abstract Vector3 ClosestPoint(Vector3 position);

        protected static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));

        protected static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance)
        {
            distance = 0;
            var m = origin - center;
            float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - radius * radius;
            float disc = b * b - c;
            if (c <= 0 || disc < 0) return false;
            distance = -b - MathF.Sqrt(disc);
            return distance >= 0;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override (Vector3, Vector3) WorldBox()
        {
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = transform.TransformPoint(corner);
                min = N.Vector3.Min(min, p);
                max = N.Vector3.Max(max, p);
            }
            return (min, max);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0;
            normal = Vector3.zero;
            // In the box's own space the line keeps its parameter, so distances stay world ones.
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformPoint(origin + direction) - center - o;
            var half = size * 0.5f;
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float hi = i == 0 ? half.x : i == 1 ? half.y : half.z;
                if (MathF.Abs(di) < 1e-9f)
                {
                    if (MathF.Abs(oi) > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = MathF.Min(far, t2);
                if (near > far) return false;
            }
            if (near < 0 || axis < 0) return false;
            distance = near;
            float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1 : 1;
            var local = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            normal = transform.TransformDirection(local).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position) - center;
            var half = size * 0.5f;
            var clamped = new Vector3(Math.Clamp(p.x, -half.x, half.x), Math.Clamp(p.y, -half.y, half.y), Math.Clamp(p.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);
        private float WorldRadius => radius * MaxAbs(transform.lossyScale);

        internal override (Vector3, Vector3) WorldBox()
        {
            var r = new Vector3(WorldRadius, WorldRadius, WorldRadius);
            return (WorldCenter - r, WorldCenter + r);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            if (!CastSphere(origin, direction, WorldCenter, WorldRadius, out distance)) return false;
            normal = (origin + direction * distance - WorldCenter).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var d = position - WorldCenter;
            return d.magnitude <= WorldRadius ? position : WorldCenter + d.normalized * WorldRadius;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The long axis: 0 for X, 1 for Y, 2 for Z.</summary>
        public int direction = 1;

        private (Vector3 A, Vector3 B, float R) World()
        {
            var s = transform.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? MathF.Abs(s.x) : direction == 2 ? MathF.Abs(s.z) : MathF.Abs(s.y);
            float across = direction == 0 ? MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))
                : direction == 2 ? MathF.Max(MathF.Abs(s.x), MathF.Abs(s.y)) : MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
            float r = radius * across;
            float half = MathF.Max(0f, height * along * 0.5f - r);
            var c = transform.TransformPoint(center);
            var dir = transform.TransformDirection(axis).normalized;
            return (c - dir * half, c + dir * half, r);
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            return len2 < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
        }

        internal override (Vector3, Vector3) WorldBox()
        {
            var (a, b, r) = World();
            var rr = new Vector3(r, r, r);
            return ((Vector3)N.Vector3.Min(a, b) - rr, (Vector3)N.Vector3.Max(a, b) + rr);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            var (a, b, r) = World();
            normal = Vector3.zero;
            distance = float.MaxValue;
            if ((origin - OnSegment(a, b, origin)).magnitude <= r) return false;
            var ab = b - a;
            var ao = origin - a;
            float abab = Vector3.Dot(ab, ab), abn = Vector3.Dot(ab, direction), abao = Vector3.Dot(ab, ao);
            float qa = abab - abn * abn;
            float qb = abab * Vector3.Dot(ao, direction) - abao * abn;
            float qc = abab * Vector3.Dot(ao, ao) - abao * abao - r * r * abab;
            if (qa > 1e-9f)
            {
                float disc = qb * qb - qa * qc;
                if (disc >= 0)
                {
                    float t = (-qb - MathF.Sqrt(disc)) / qa;
                    float along = abao + t * abn;
                    if (t >= 0 && along > 0 && along < abab) distance = t;
                }
            }
            if (CastSphere(origin, direction, a, r, out var ta)) distance = MathF.Min(distance, ta);
            if (CastSphere(origin, direction, b, r, out var tb)) distance = MathF.Min(distance, tb);
            if (distance == float.MaxValue) return false;
            var p = origin + direction * distance;
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var (a, b, r) = World();
            var q = OnSegment(a, b, position);
            var d = position - q;
            return d.magnitude <= r ? position : q + d.normalized * r;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        /// <summary>
        /// Defaults to true as in Unity, but Physics.Step never reads it, so no body falls.
        /// </summary>
        public bool useGravity = true;
        public float mass = 1f;
        public float drag;
        public Vector3 linearVelocity;
        public RigidbodyInterpolation interpolation;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position => transform.position;

        /// <summary>
        /// The transform moves at once, while Unity applies the move during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 target) => transform.position = target;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Velocity changes at once and Force and Acceleration scale by Time.deltaTime, while
            // Unity gathers forces and applies them over its fixed physics step.
            linearVelocity += mode switch
            {
                ForceMode.Impulse => force / mass,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * Time.deltaTime,
                _ => force / mass * Time.deltaTime,
            };
        }

        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        /// <summary>A body at rest, or one physics does not move.</summary>
        public bool IsSleeping() => !isKinematic && linearVelocity.magnitude < 0.005f;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        /// <summary>
        /// Never read here: Step uses connectedAnchor as set, while Unity works it out from the
        /// bodies' current placement when this is true.
        /// </summary>
        public bool autoConfigureConnectedAnchor = true;
    }

    public sealed class ConfigurableJoint : Joint
    {
        /// <summary>
        /// Stored but never read; Step snaps every jointed body onto its anchor whatever the drives
        /// hold.
        /// </summary>
        public JointDrive xDrive, yDrive, zDrive;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    /// <summary>One side's view of a contact: the other collider and body, and how they met.</summary>
    public sealed class Collision
    {
        internal ContactPoint Contact;

        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        /// <summary>
        /// Always one contact here, and GetContact returns it for any index, while Unity reports
        /// each contact point of the pair.
        /// </summary>
        public int contactCount => 1;

        public ContactPoint GetContact(int index) => Contact;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        /// <summary>The pairs of colliders that overlapped at the last step, by instance id.</summary>
        private static readonly Dictionary<(int, int), (Collider A, Collider B)> Touching = new();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.magnitude < 0.5f) return false;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            float best = maxDistance;
            foreach (var c in Colliders(GameObject.Live))
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
                if (!c.Cast(origin, dir, out var distance, out var normal) || distance > best) continue;
                best = distance;
                hitInfo = new RaycastHit { collider = c, distance = distance, point = origin + dir * distance, normal = normal };
            }
            return hitInfo.collider != null;
        }

        private static List<Collider> Colliders(IEnumerable<GameObject> objects)
        {
            var all = new List<Collider>();
            foreach (var go in objects)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is Collider { enabled: true } col) all.Add(col);
            return all;
        }

        internal static void Step(float dt)
        {
            var live = GameObject.Live.Where(go => go.activeInHierarchy).ToArray();

            // A jointed body is pulled onto its connected body's anchor.
            foreach (var joint in live.SelectMany(go => go.Components.OfType<Joint>()).ToArray())
            {
                if (joint.connectedBody == null) continue;
                var target = joint.connectedBody.transform.TransformPoint(joint.connectedAnchor);
                var t = joint.transform;
                t.position += target - t.TransformPoint(joint.anchor);
            }

            foreach (var body in live.SelectMany(go => go.Components.OfType<Rigidbody>()).ToArray())
            {
                if (body.isKinematic || body.linearVelocity.magnitude < 1e-6f) continue;
                body.transform.position += body.linearVelocity * dt;
                if (body.drag > 0) body.linearVelocity *= 1f / (1f + body.drag * dt);
            }

            var colliders = Colliders(live);
            var boxes = colliders.Select(c => c.WorldBox()).ToArray();
            var bodies = colliders.Select(c => c.attachedRigidbody).ToArray();
            var roots = colliders.Select(c => c.transform.root).ToArray();
            var now = new Dictionary<(int, int), (Collider, Collider)>();
            // Pairs under one root never touch here, even two separate rigidbodies, and overlap is
            // tested on world-aligned boxes rather than the shapes; only Enter and Exit go out,
            // never the Stay messages Unity sends each step.
            for (int i = 0; i < colliders.Count; i++)
            for (int j = i + 1; j < colliders.Count; j++)
            {
                // Parts of one body don't touch each other, and two bodies with no rigidbody never do.
                if (roots[i] == roots[j] || bodies[i] == null && bodies[j] == null) continue;
                var (amin, amax) = boxes[i];
                var (bmin, bmax) = boxes[j];
                if (amin.x > bmax.x || bmin.x > amax.x || amin.y > bmax.y || bmin.y > amax.y || amin.z > bmax.z || bmin.z > amax.z) continue;
                var a = colliders[i];
                var b = colliders[j];
                var key = a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
                now[key] = (a, b);
                if (!Touching.ContainsKey(key)) Contact(a, b, "Enter");
            }
            foreach (var (key, (a, b)) in Touching)
                if (!now.ContainsKey(key)) Contact(a, b, "Exit");
            Touching.Clear();
            foreach (var pair in now) Touching[pair.Key] = pair.Value;
        }

        private static void Contact(Collider a, Collider b, string phase)
        {
            if (a == null || b == null) return;
            if (a.isTrigger || b.isTrigger)
            {
                EngineLoop.SendToObject(a.gameObject, "OnTrigger" + phase, b);
                EngineLoop.SendToObject(b.gameObject, "OnTrigger" + phase, a);
                return;
            }
            var ra = a.attachedRigidbody;
            var rb = b.attachedRigidbody;
            // Only a body that physics moves makes a collision.
            if (ra is not { isKinematic: false } && rb is not { isKinematic: false }) return;
            EngineLoop.SendToObject(a.gameObject, "OnCollision" + phase, Seen(a, b, ra, rb));
            EngineLoop.SendToObject(b.gameObject, "OnCollision" + phase, Seen(b, a, rb, ra));
        }

        private static Collision Seen(Collider self, Collider other, Rigidbody selfBody, Rigidbody otherBody)
        {
            var relative = (otherBody?.linearVelocity ?? Vector3.zero) - (selfBody?.linearVelocity ?? Vector3.zero);
            // The impulse is the relative velocity times a mass rather than what a solver applied,
            // and the contact point is the closest point on this collider to the other's bounds
            // centre.
            return new Collision
            {
                rigidbody = otherBody,
                relativeVelocity = relative,
                impulse = relative * (otherBody?.mass ?? selfBody?.mass ?? 1f),
                Contact = new ContactPoint { point = self.ClosestPoint(other.bounds.center) },
            };
        }
    }
}
