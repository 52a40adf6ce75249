// Stand-in for the Unity engine's physics: box colliders, bodies, joints, queries and the layer
// collision table. Plain code written from what the plugin and the host example call; the
// simulation step is in Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum ForceMode { Force, Impulse }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int bits) { return new LayerMask { value = bits }; }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? Engine.LayerNames[layer] ?? string.Empty : string.Empty;
        }

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Engine.LayerNames, layerName);
        }
    }

    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float staticFriction { get; set; }
        public float dynamicFriction { get; set; }
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// This starts at 0 here. Unity starts a new collider at the project's default contact
        /// offset.
        /// </summary>
        public float contactOffset { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>A ray that starts inside the collider does not hit it.</summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 HalfExtents
        {
            get
            {
                Vector3 extents = Vector3.Scale(transform.lossyScale, size) * 0.5f;
                return new Vector3(Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z));
            }
        }

        public override Bounds bounds
        {
            get
            {
                Quaternion rotation = transform.rotation;
                Vector3 half = HalfExtents;
                Vector3 ax = rotation * new Vector3(half.x, 0f, 0f);
                Vector3 ay = rotation * new Vector3(0f, half.y, 0f);
                Vector3 az = rotation * new Vector3(0f, 0f, half.z);
                return new Bounds
                {
                    center = transform.TransformPoint(center),
                    extents = new Vector3(
                        Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                        Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                        Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z))
                };
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion rotation = transform.rotation;
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 local = Quaternion.Inverse(rotation) * (position - worldCenter);
            Vector3 half = HalfExtents;
            local = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));
            return worldCenter + rotation * local;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion rotation = transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 o = inverse * (origin - transform.TransformPoint(center));
            Vector3 d = inverse * direction;
            Vector3 half = HalfExtents;
            float[] os = { o.x, o.y, o.z };
            float[] ds = { d.x, d.y, d.z };
            float[] hs = { half.x, half.y, half.z };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(ds[axis]) < 1e-9f)
                {
                    if (Math.Abs(os[axis]) > hs[axis]) return false;
                    continue;
                }

                float t1 = (-hs[axis] - os[axis]) / ds[axis];
                float t2 = (hs[axis] - os[axis]) / ds[axis];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > enter) { enter = t1; enterAxis = axis; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }

            if (enterAxis < 0 || enter < 0f) return false;
            Vector3 localNormal = Vector3.zero;
            if (enterAxis == 0) localNormal.x = ds[0] > 0f ? -1f : 1f;
            if (enterAxis == 1) localNormal.y = ds[1] > 0f ? -1f : 1f;
            if (enterAxis == 2) localNormal.z = ds[2] > 0f ? -1f : 1f;
            distance = enter;
            normal = rotation * localNormal;
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        /// <summary>
        /// angularDrag starts at 0 here, while Unity starts it at 0.05.
        /// </summary>
        public float angularDrag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Both solver iteration counts start at 0 here. Unity starts a body at the project's
        /// default solver counts.
        /// </summary>
        public int solverIterations { get; set; }
        public int solverVelocityIterations { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// This does nothing here, while Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp()
        {
        }

        /// <summary>An impulse adds force / mass to the velocity of a body that is not kinematic.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // ForceMode.Force is ignored here and changes nothing. Unity adds force divided by
            // mass, times the fixed time step, to the velocity.
            if (!isKinematic && mode == ForceMode.Impulse) velocity += force / Mathf.Max(0.0001f, mass);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // The torque is added to the angular velocity as it stands, whatever the mode, with no
            // inertia or time step applied. Unity applies both.
            if (!isKinematic) angularVelocity += torque;
        }
    }

    /// <summary>Holds its settings only; the stand-in's physics step does not simulate joints.</summary>
    public sealed class FixedJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; }
        /// <summary>
        /// breakForce and breakTorque start at 0 here. Unity starts both at infinity, which makes
        /// the joint unbreakable.
        /// </summary>
        public float breakForce { get; set; }
        public float breakTorque { get; set; }
        public bool enableCollision { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public sealed class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        /// <summary>Every layer but 2, Ignore Raycast.</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly bool[] ignoredLayerPairs = new bool[32 * 32];

        public static float defaultContactOffset { get { return 0.01f; } }

        /// <summary>Transforms are always in sync in the stand-in, so this does nothing.</summary>
        public static void SyncTransforms()
        {
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            // Layer numbers are not range-checked here: one outside 0 to 31 can write another
            // pair's slot or throw. Unity reports an error for such layers.
            ignoredLayerPairs[layer1 * 32 + layer2] = ignore;
            ignoredLayerPairs[layer2 * 32 + layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return ignoredLayerPairs[layer1 * 32 + layer2];
        }

        internal static void ResetLayerCollisions()
        {
            Array.Clear(ignoredLayerPairs, 0, ignoredLayerPairs.Length);
        }

        private static bool Queryable(Collider collider, int layerMask, QueryTriggerInteraction triggers)
        {
            return collider.enabled && !collider.destroyed &&
                (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore);
        }

        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            Vector3 unit = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Engine.colliders)
            {
                float distance;
                Vector3 normal;
                if (Queryable(collider, layerMask, triggers) &&
                    collider.Raycast(origin, unit, out distance, out normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = collider, point = origin + unit * distance, normal = normal, distance = distance });
                }
            }
            // Hits are sorted nearest first here, so RaycastNonAlloc keeps the nearest ones. Unity
            // returns RaycastAll and RaycastNonAlloc results in no defined order.
            return hits.OrderBy(hit => hit.distance).ToList();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        private static Collider[] OverlapBounds(Vector3 center, Vector3 halfExtents, float radius, int layerMask,
            QueryTriggerInteraction triggers)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Engine.colliders)
            {
                if (!Queryable(collider, layerMask, triggers)) continue;
                Bounds bounds = collider.bounds;
                // Distance from the query centre to the collider's bounds, less the query box.
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                Vector3 gap = new Vector3(
                    Math.Max(0f, Math.Max(min.x - center.x, center.x - max.x) - halfExtents.x),
                    Math.Max(0f, Math.Max(min.y - center.y, center.y - max.y) - halfExtents.y),
                    Math.Max(0f, Math.Max(min.z - center.z, center.z - max.z) - halfExtents.z));
                if (gap.sqrMagnitude <= radius * radius) found.Add(collider);
            }
            return found.ToArray();
        }

        private static int Fill(Collider[] found, Collider[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        /// <summary>Box queries compare axis-aligned bounds; the orientation is not used.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapBounds(center, halfExtents, 0f, layerMask, queryTriggerInteraction);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // The sphere is tested against each collider's world axis-aligned bounds, which reach
            // beyond a rotated box. Unity tests the collider's own shape.
            return Fill(OverlapBounds(position, Vector3.zero, radius, layerMask, queryTriggerInteraction), results);
        }
    }
}
