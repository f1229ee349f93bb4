// Stand-in for Unity's physics queries and bodies: colliders are axis-aligned boxes (centre at the
// transform's position, size its lossy scale); forces change velocities, nothing is integrated.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get => Enabled; set => Enabled = value; }
        public bool isTrigger;
        internal Vector3 Min => transform.position - Half;
        internal Vector3 Max => transform.position + Half;
        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)) * 0.5f; } }

        internal float Distance(Vector3 point)
        {
            Vector3 min = Min, max = Max;
            var outside = new Vector3(Math.Max(0, Math.Max(min.x - point.x, point.x - max.x)),
                Math.Max(0, Math.Max(min.y - point.y, point.y - max.y)), Math.Max(0, Math.Max(min.z - point.z, point.z - max.z)));
            return outside.magnitude;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
        public float mass = 1f;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += mode switch
            {
                ForceMode.Force => force * (Time.fixedDeltaTime / mass),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force * (1f / mass),
                _ => force,
            };
        }

        /// <summary>
        /// The position is ignored here and only AddForce runs, so no angular velocity is gained;
        /// Unity's AddForceAtPosition also applies the torque the force has about the centre of
        /// mass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point, normal;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity = new(0, -9.81f, 0);

        static IEnumerable<Collider> Colliders(QueryTriggerInteraction triggers) => Object.FindObjectsOfType<Collider>()
            .Where(item => item.enabled && !(item.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// The layer mask is ignored in this stub, so every enabled collider can be hit; Unity
        /// skips colliders whose layer is not in the mask.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var ray = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Colliders(triggers))
            {
                Vector3 min = collider.Min, max = collider.Max;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var normal = Vector3.zero;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = Get(origin, axis), d = Get(ray, axis), low = Get(min, axis), high = Get(max, axis);
                    if (MathF.Abs(d) < 1e-9f) { miss = o < low || o > high; continue; }
                    float t1 = (low - o) / d, t2 = (high - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; normal = Set(axis, d > 0 ? -1 : 1); }
                    exit = MathF.Min(exit, t2);
                }
                // A ray that starts inside a box does not hit it, as in Unity.
                if (miss || enter > exit || enter < 0 || enter > maxDistance) continue;
                hits.Add(new RaycastHit { distance = enter, point = origin + ray * enter, normal = normal, collider = collider });
            }
            return hits.ToArray();
        }

        /// <summary>
        /// The layer mask is ignored here too, unlike in Unity's OverlapCapsule.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(triggers).Where(collider => SegmentDistance(collider, point0, point1) <= radius).ToArray();

        static float SegmentDistance(Collider box, Vector3 a, Vector3 b)
        {
            // The distance to a convex box is convex along the segment, so a ternary search finds its minimum.
            float low = 0, high = 1;
            for (int step = 0; step < 60; step++)
            {
                float left = low + (high - low) / 3, right = high - (high - low) / 3;
                if (box.Distance(a + (b - a) * left) <= box.Distance(a + (b - a) * right)) high = right; else low = left;
            }
            return box.Distance(a + (b - a) * low);
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        static Vector3 Set(int axis, float value) => axis == 0 ? new(value, 0, 0) : axis == 1 ? new(0, value, 0) : new(0, 0, value);
    }

    public static class Time
    {
        /// <summary>Real seconds since the game started; the game's frames advance it.</summary>
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Reset()
        {
            unscaledTime = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
