// Stand-in for the Unity engine (not Unity itself): colliders, Rigidbody, terrain and the Physics
// queries. There is no simulation: queries run over the live, enabled colliders of active objects,
// each taken as its world bounding box (an axis-aligned box); ClosestPoint is exact for boxes,
// spheres and capsules and refuses non-convex meshes with Unity's warning.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Only point, normal and distance are kept here, while Unity's RaycastHit also gives the
    /// collider, its transform and more.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Unity gives an empty box for a disabled collider or an inactive object.
        public Bounds bounds => InWorld ? WorldBounds(transform.localToWorldMatrix) : default(Bounds);

        internal bool InWorld => !destroyed && enabled && gameObject.activeInHierarchy;

        // The shape's world bounding box when placed by the given local-to-world matrix.
        internal virtual Bounds WorldBounds(Matrix4x4 m) => new Bounds(m.GetPosition(), Vector3.zero);

        // Whether Unity computes ClosestPoint on this shape (boxes, spheres, capsules, convex meshes).
        internal virtual bool HasClosestPoint => false;
        internal virtual Vector3 ClosestPointAt(Vector3 position, Matrix4x4 m) => position;

        public Vector3 ClosestPoint(Vector3 position) => Physics.ClosestPointOn(this, position, transform.localToWorldMatrix);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        // Axis-aligned box around a local box carried by m (exact for the transformed box).
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            var we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }

        internal static float AxisScale(Matrix4x4 m, int axis) => m.MultiplyVector(Axis(axis)).magnitude;
        internal static Vector3 Axis(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds(Matrix4x4 m) => TransformBounds(new Bounds(center, size), m);
        internal override bool HasClosestPoint => true;

        // Clamped in the box's own space, then carried back to the world.
        internal override Vector3 ClosestPointAt(Vector3 position, Matrix4x4 m)
        {
            Vector3 local = m.inverse.MultiplyPoint3x4(position);
            var half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            Vector3 lo = center - half, hi = center + half;
            var clamped = new Vector3(Mathf.Clamp(local.x, lo.x, hi.x), Mathf.Clamp(local.y, lo.y, hi.y), Mathf.Clamp(local.z, lo.z, hi.z));
            return m.MultiplyPoint3x4(clamped);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        // The largest scale axis gives the world radius, as in Unity.
        private float WorldRadius(Matrix4x4 m) => Math.Abs(radius) * Math.Max(AxisScale(m, 0), Math.Max(AxisScale(m, 1), AxisScale(m, 2)));

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            float r = WorldRadius(m);
            return new Bounds(m.MultiplyPoint3x4(center), Vector3.one * (2f * r));
        }

        internal override bool HasClosestPoint => true;

        internal override Vector3 ClosestPointAt(Vector3 position, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(center);
            float r = WorldRadius(m);
            Vector3 d = position - c;
            if (d.sqrMagnitude <= r * r) return position;
            return c + d.normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        // The world segment between the two sphere centres, and the world radius.
        private void Segment(Matrix4x4 m, out Vector3 a, out Vector3 b, out float r)
        {
            int axis = Mathf.Clamp(direction, 0, 2);
            float along = AxisScale(m, axis);
            float across = Math.Max(AxisScale(m, (axis + 1) % 3), AxisScale(m, (axis + 2) % 3));
            r = Math.Abs(radius) * across;
            float half = Math.Max(Math.Abs(height) * along * 0.5f - r, 0f);
            Vector3 c = m.MultiplyPoint3x4(center);
            Vector3 dir = m.MultiplyVector(Axis(axis)).normalized;
            a = c - dir * half;
            b = c + dir * half;
        }

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Segment(m, out Vector3 a, out Vector3 b, out float r);
            var box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.Expand(2f * r);
            return box;
        }

        internal override bool HasClosestPoint => true;

        internal override Vector3 ClosestPointAt(Vector3 position, Matrix4x4 m)
        {
            Segment(m, out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / len2) : 0f;
            Vector3 q = a + ab * t;
            Vector3 d = position - q;
            if (d.sqrMagnitude <= r * r) return position;
            return q + d.normalized * r;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds(Matrix4x4 m) =>
            sharedMesh != null ? TransformBounds(sharedMesh.bounds, m) : base.WorldBounds(m);

        // A convex mesh is measured on its bounding box.
        internal override bool HasClosestPoint => convex;
        /// <summary>
        /// Unity gives a point on the convex hull itself, which this point on the bounding box
        /// matches only where the hull and the box touch.
        /// </summary>
        internal override Vector3 ClosestPointAt(Vector3 position, Matrix4x4 m) => WorldBounds(m).ClosestPoint(position);
    }

    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        // A terrain starts at its object's position and spreads over its data's size.
        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Vector3 origin = m.GetPosition();
            Vector3 size = terrainData != null ? terrainData.size : Vector3.zero;
            return new Bounds(origin + size * 0.5f, size);
        }
    }

    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public float treeDistance { get; set; } = 5000f;
        public uint renderingLayerMask { get; set; } = 1;
    }

    public sealed partial class TerrainData : Object
    {
        public Vector3 size { get; set; }
    }

    public partial class Rigidbody : Component
    {
        private Vector3 _velocity;
        private Vector3 _angularVelocity;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        // Unity refuses a velocity on a kinematic body, with a warning.
        public Vector3 velocity
        {
            get => _velocity;
            set
            {
                if (isKinematic)
                {
                    Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
                    return;
                }
                _velocity = value;
            }
        }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            set
            {
                if (isKinematic)
                {
                    Debug.LogWarning("Setting angular velocity of a kinematic body is not supported.");
                    return;
                }
                _angularVelocity = value;
            }
        }
    }

    public class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        // The enabled colliders of active scene objects on the mask's layers, triggers or not as
        // asked.
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            // Each query reads the colliders' current transforms. In Unity, with
            // autoSyncTransforms off, a query sees transform changes only after the next
            // simulation step or a call to Physics.SyncTransforms.
            foreach (Collider c in Object.Live.OfType<Collider>().ToArray())
            {
                if (!c.InWorld) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        // The nearest box the ray enters within maxDistance; a ray starting inside a box does not
        // hit it, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            float best = float.PositiveInfinity;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (!b.Intersect(origin, dir, out float enter, out _, out int axis)) continue;
                if (enter < 0f || enter > maxDistance || enter >= best) continue;
                best = enter;
                found = true;
                Vector3 normal = Vector3.zero;
                // The normal is a face normal of the bounding box, so a sphere or a turned box
                // still gives an axis-aligned normal. Unity gives the normal of the shape's own
                // surface.
                if (axis >= 0) normal[axis] = dir[axis] > 0f ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter };
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        // A turned box is taken as the axis-aligned box around it.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds query = Collider.TransformBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(query)).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask) =>
            OverlapCapsuleNonAlloc(point0, point1, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentSqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray(), results);

        // Squared distance from a segment to a box: convex along the segment, so a ternary search
        // finds its minimum.
        private static float SegmentSqrDistance(Bounds box, Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.SqrDistance(Vector3.LerpUnclamped(a, b, m1)) <= box.SqrDistance(Vector3.LerpUnclamped(a, b, m2))) hi = m2;
                else lo = m1;
            }
            return box.SqrDistance(Vector3.LerpUnclamped(a, b, (lo + hi) / 2f));
        }

        private static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // The point of the collider, placed at position and rotation, nearest to point.
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) =>
            ClosestPointOn(collider, point, Matrix4x4.TRS(position, rotation, collider.transform.lossyScale));

        internal static Vector3 ClosestPointOn(Collider collider, Vector3 point, Matrix4x4 placement)
        {
            if (!collider.HasClosestPoint)
            {
                Debug.LogWarning("Physics.ClosestPoint can only be used with a BoxCollider, SphereCollider, CapsuleCollider and a convex MeshCollider.", collider);
                return point;
            }
            return collider.ClosestPointAt(point, placement);
        }
    }
}
