// Stand-in for Unity (UnityEngine): the geometry behind the physics queries. A sphere or capsule
// collider is a segment with a radius, a box (or a mesh's bounds) is an oriented box, each placed
// and scaled by its transform; queries test the live colliders of the scene against them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal readonly struct Shape
    {
        internal readonly Vector3 a, b, center, half;
        internal readonly float radius;
        internal readonly Quaternion rotation;
        internal readonly bool box;

        private Shape(Vector3 a, Vector3 b, float radius, Vector3 center, Vector3 half, Quaternion rotation, bool box)
        {
            (this.a, this.b, this.radius, this.center, this.half, this.rotation, this.box) = (a, b, radius, center, half, rotation, box);
        }

        internal static Shape Segment(Vector3 a, Vector3 b, float radius) => new(a, b, radius, (a + b) * 0.5f, Vector3.zero, Quaternion.identity, false);

        internal static Shape Box(Vector3 center, Vector3 half, Quaternion rotation) => new(center, center, 0f, center, half, rotation, true);

        internal static Shape? Of(Collider collider) => Of(collider, collider.transform.position, collider.transform.rotation);

        internal static Shape? Of(Collider collider, Vector3 position, Quaternion rotation)
        {
            Vector3 scale = collider.transform.lossyScale;
            Vector3 size = new(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            switch (collider)
            {
                case SphereCollider sphere:
                    Vector3 at = position + rotation * Vector3.Scale(scale, sphere.center);
                    return Segment(at, at, sphere.radius * Mathf.Max(size.x, size.y, size.z));
                case CapsuleCollider capsule:
                    int axis = capsule.direction;
                    float length = axis == 0 ? size.x : axis == 2 ? size.z : size.y;
                    float radius = capsule.radius * (axis == 0 ? Mathf.Max(size.y, size.z) : axis == 2 ? Mathf.Max(size.x, size.y) : Mathf.Max(size.x, size.z));
                    Vector3 middle = position + rotation * Vector3.Scale(scale, capsule.center);
                    Vector3 reach = rotation * (axis == 0 ? Vector3.right : axis == 2 ? Vector3.forward : Vector3.up) * Mathf.Max(0f, capsule.height * length * 0.5f - radius);
                    return Segment(middle - reach, middle + reach, radius);
                case BoxCollider cube:
                    return Box(position + rotation * Vector3.Scale(scale, cube.center), Vector3.Scale(size, cube.size) * 0.5f, rotation);
                // A mesh collider stands here for the oriented box of its shared mesh's bounds, so
                // every query meets that whole box, unlike Unity, which tests the mesh's triangles
                // or, for a convex mesh, its hull.
                case MeshCollider { sharedMesh: not null } mesh:
                    return Box(position + rotation * Vector3.Scale(scale, mesh.sharedMesh.bounds.center), Vector3.Scale(size, mesh.sharedMesh.bounds.extents), rotation);
                default:
                    return null;
            }
        }

        internal static IEnumerable<(Collider collider, Shape shape)> Scene(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0 && (hitTriggers || !collider.isTrigger) && Of(collider) is Shape shape)
                    yield return (collider, shape);
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 line = b - a;
            return line.sqrMagnitude < 1e-12f ? a : a + line * Mathf.Clamp01(Vector3.Dot(point - a, line) / line.sqrMagnitude);
        }

        internal Vector3 Closest(Vector3 point)
        {
            if (box)
            {
                Vector3 local = Quaternion.Inverse(rotation) * (point - center);
                local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                return center + rotation * local;
            }
            Vector3 core = OnSegment(a, b, point), away = point - core;
            return away.magnitude <= radius ? point : core + away.normalized * radius;
        }

        internal float Distance(Vector3 point) => (point - Closest(point)).magnitude;

        // The point of the segment nearest to this shape: the distance along a segment to a convex shape has one minimum.
        internal Vector3 Nearest(Vector3 start, Vector3 end)
        {
            float low = 0f, high = 1f;
            for (int step = 0; step < 60; step++)
            {
                float left = low + (high - low) / 3f, right = high - (high - low) / 3f;
                if (Distance(Vector3.LerpUnclamped(start, end, left)) <= Distance(Vector3.LerpUnclamped(start, end, right))) high = right;
                else low = left;
            }
            return Vector3.LerpUnclamped(start, end, (low + high) * 0.5f);
        }

        internal Bounds Bounds()
        {
            if (!box)
            {
                Bounds around = new((a + b) * 0.5f, Vector3.zero);
                around.Encapsulate(a);
                around.Encapsulate(b);
                around.Expand(radius * 2f);
                return around;
            }
            Bounds corners = new(center, Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                corners.Encapsulate(center + rotation * new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
            return corners;
        }

        internal bool Overlaps(Shape other)
        {
            if (!box) return other.Distance(other.Nearest(a, b)) <= radius;
            if (!other.box) return other.Overlaps(this);
            // Two boxes count as overlapping when their world-axis-aligned bounds meet, so rotated
            // boxes with a gap between them can still overlap here, unlike Unity's exact box test.
            return Bounds().Intersects(other.Bounds());
        }

        // Sweeps a sphere of the given radius (0 for a ray) from origin along direction; one that starts inside finds nothing,
        // unless startHits (the *CastAll sweeps): then it is hit at distance 0, at the zero point, facing back along the sweep.
        internal bool Cast(Collider collider, Vector3 origin, Vector3 direction, float maxDistance, float sweep, out RaycastHit hit, bool startHits = false)
        {
            hit = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            if (Distance(origin) <= sweep)
            {
                if (startHits) hit = new RaycastHit { collider = collider, point = Vector3.zero, normal = -direction, distance = 0f };
                return startHits;
            }
            float travelled = 0f;
            // The sweep steps ahead by the remaining gap for at most 200 steps. A path that runs
            // close beside a shape and only meets it further on may therefore report no hit where
            // Unity's exact sweep finds one.
            for (int step = 0; step < 200 && travelled <= maxDistance; step++)
            {
                Vector3 at = origin + direction * travelled;
                float gap = Distance(at) - sweep;
                if (gap < 1e-4f)
                {
                    Vector3 before = origin + direction * Mathf.Max(0f, travelled - 0.01f);
                    hit = new RaycastHit { collider = collider, point = Closest(at), normal = (before - Closest(before)).normalized, distance = travelled };
                    return true;
                }
                travelled += gap;
            }
            return false;
        }

        internal static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float maxDistance, float sweep, int layerMask, QueryTriggerInteraction triggers, bool startHits = false)
        {
            List<RaycastHit> hits = new();
            foreach ((Collider collider, Shape shape) in Scene(layerMask, triggers))
                if (shape.Cast(collider, origin, direction, maxDistance, sweep, out RaycastHit hit, startHits))
                    hits.Add(hit);
            return hits.OrderBy(hit => hit.distance).ToArray();
        }

        internal static int Fill<T>(T[] found, T[] results)
        {
            int count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
    }
}
