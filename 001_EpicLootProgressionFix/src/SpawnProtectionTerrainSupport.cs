/*
 * Builds ground geometry showing where player-base protection colliders fully cover terrain, in
 * small resumable slices. ProtectionShape captures one area's collider as a simple testable shape.
 * ProtectionCoverage subdivides terrain triangles against those shapes, keeps the fully covered
 * ones as a mesh, and feeds every kept edge to ProtectionBoundaries, whose per-line counts cancel
 * shared edges and leave the outline. Jobs run on ProtectionGeometryWorker's background thread and
 * come back through its completed queue, and ProtectionContourMerge combines several segment lists
 * with the same cancelling. ProtectionTerrain samples a copied heightmap, and
 * ProtectionRenderChunk carries a chunk's results for drawing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Directed segment in world X/Z; its direction matters because ProtectionBoundaries cancels
    /// overlapping segments that run opposite ways.
    /// </summary>
    internal struct ProtectionBoundarySegment
    {
        internal Vector2 First;
        internal Vector2 Second;

        internal ProtectionBoundarySegment(Vector2 first, Vector2 second)
        {
            First = first;
            Second = second;
        }
    }

    /// <summary>
    /// Resumable merge of several segment lists into one ProtectionBoundaries: Step feeds up to 256
    /// segments per call, list by list in array order, and then runs the sweep into Result until it
    /// returns false.
    /// </summary>
    internal sealed class ProtectionContourMerge
    {
        internal readonly List<ProtectionBoundarySegment> Result = new List<ProtectionBoundarySegment>();
        private readonly List<ProtectionBoundarySegment>[] parts;
        private readonly ProtectionBoundaries boundaries = new ProtectionBoundaries();
        private int part;
        private int position;

        internal ProtectionContourMerge(List<ProtectionBoundarySegment>[] parts)
        {
            this.parts = parts;
        }

        internal bool Step()
        {
            // All lists have been fed, so each call now advances the sweep, and false means Result
            // is complete.
            if (part == parts.Length)
                return boundaries.Step(Result);
            var source = parts[part];
            for (int i = 0; i < 256 && position < source.Count; i++)
                boundaries.Add(source[position++]);
            // This also moves past an empty list at once, since position and Count are both zero.
            if (position == source.Count)
            {
                part++;
                position = 0;
            }
            return true;
        }
    }

    /// <summary>
    /// Merges directed segments that lie on the same line. Endpoints are snapped to a 1/4096 m grid
    /// and each line gets an exact integer key. Each segment then adds +1/-1 events at its ends
    /// according to the direction it runs, so equal segments running opposite ways cancel. Step
    /// sweeps each line and emits the stretches with a nonzero net count. Every Add must come
    /// before the first Step, which enumerates the events dictionary; Clear resets the instance for
    /// reuse.
    /// </summary>
    internal sealed class ProtectionBoundaries
    {
        private const int UnitsPerMeter = 4096;
        private readonly Dictionary<ProtectionBoundaryLine, Dictionary<int, int>> events = new Dictionary<ProtectionBoundaryLine, Dictionary<int, int>>();
        /// <summary>
        /// Holds event dictionaries released by Clear so that Add can reuse them instead of
        /// allocating.
        /// </summary>
        private readonly Stack<Dictionary<int, int>> available = new Stack<Dictionary<int, int>>();
        private readonly List<int> positions = new List<int>();
        /// <summary>
        /// Sweep state kept between Step calls: the line enumerator, the current line and its
        /// sorted nonzero positions, the running winding count and where the open stretch began.
        /// </summary>
        private Dictionary<ProtectionBoundaryLine, Dictionary<int, int>>.Enumerator lines;
        private ProtectionBoundaryLine currentLine;
        private Dictionary<int, int> currentEvents;
        private int positionIndex;
        private int winding;
        private int start;
        private bool started;

        internal void Clear()
        {
            foreach (var values in events.Values)
            {
                values.Clear();
                available.Push(values);
            }
            events.Clear();
            positions.Clear();
            started = false;
            currentEvents = null;
        }

        internal void Add(Vector3 first, Vector3 second)
        {
            Add(new Vector2(first.x, first.z), new Vector2(second.x, second.z));
        }

        internal void Add(ProtectionBoundarySegment segment)
        {
            Add(segment.First, segment.Second);
        }

        private void Add(Vector2 first, Vector2 second)
        {
            int firstX = Coordinate(first.x), firstZ = Coordinate(first.y);
            int secondX = Coordinate(second.x), secondZ = Coordinate(second.y);
            int horizontal = secondX - firstX, vertical = secondZ - firstZ;
            // Segments that collapse to a single grid point are dropped.
            if (horizontal == 0 && vertical == 0) return;
            // Reduces the direction to its smallest integer step so all collinear segments share
            // one key: a delta of (8192, 4096) becomes (2, 1), and when one component is zero the
            // other becomes magnitude 1.
            int divisor = GreatestCommonDivisor(Math.Abs(horizontal), Math.Abs(vertical));
            horizontal /= divisor;
            vertical /= divisor;
            // Chooses one of the two opposite directions, positive x or positive z for vertical
            // lines, so a segment and its reverse map to the same line.
            if (horizontal < 0 || (horizontal == 0 && vertical < 0))
            {
                horizontal = -horizontal;
                vertical = -vertical;
            }

            // horizontal*z - vertical*x is the same for every grid point on the line, so together
            // with the normalised step it identifies the line exactly in 64-bit integers.
            var line = new ProtectionBoundaryLine { HorizontalStep = horizontal, VerticalStep = vertical,
                Intercept = (long)horizontal * firstZ - (long)vertical * firstX };
            Dictionary<int, int> values;
            if (!events.TryGetValue(line, out values))
            {
                values = available.Count == 0 ? new Dictionary<int, int>() : available.Pop();
                events.Add(line, values);
            }
            // Position along the line is x, or z for vertical lines, and delta records whether the
            // segment runs toward larger positions. Example: 0 to 2 m followed by 2 m back to 1 m
            // on one line give +1 at 0, -1 at 4096 and net 0 at 8192, which leaves the stretch
            // from 0 to 1 m.
            int startPosition = horizontal == 0 ? firstZ : firstX;
            int endPosition = horizontal == 0 ? secondZ : secondX;
            int delta = endPosition > startPosition ? 1 : -1;
            Change(values, Math.Min(startPosition, endPosition), delta);
            Change(values, Math.Max(startPosition, endPosition), -delta);
        }

        private static int Coordinate(float value)
        {
            // Rounds to the nearest 1/4096 m; for example, 1.5 m becomes 6144.
            return (int)Math.Round(value * (double)UnitsPerMeter);
        }

        private static int GreatestCommonDivisor(int first, int second)
        {
            while (second != 0)
            {
                int remainder = first % second;
                first = second;
                second = remainder;
            }
            return first;
        }

        private static void Change(Dictionary<int, int> values, int position, int delta)
        {
            int current;
            values.TryGetValue(position, out current);
            values[position] = current + delta;
        }

        /// <summary>
        /// Inverts the line key back to world X/Z. For vertical lines x = -Intercept/vertical and
        /// the position is z; otherwise x is the position and z = (Intercept +
        /// vertical*x)/horizontal. Height is not kept.
        /// </summary>
        private static Vector2 Point(ProtectionBoundaryLine line, int position)
        {
            if (line.HorizontalStep == 0)
                return new Vector2((float)(-(double)line.Intercept / line.VerticalStep / UnitsPerMeter), position / (float)UnitsPerMeter);
            return new Vector2(position / (float)UnitsPerMeter,
                (float)((line.Intercept + line.VerticalStep * (double)position) / line.HorizontalStep / UnitsPerMeter));
        }

        /// <summary>
        /// Each call does a bounded slice of work and returns true while more remains: it either
        /// loads the next line's sorted nonzero positions or processes up to 32 of them. It returns
        /// false only once every line is done.
        /// </summary>
        internal bool Step(List<ProtectionBoundarySegment> result)
        {
            if (!started)
            {
                lines = events.GetEnumerator();
                started = true;
            }
            if (currentEvents == null)
            {
                if (!lines.MoveNext()) return false;
                currentLine = lines.Current.Key;
                currentEvents = lines.Current.Value;
                positions.Clear();
                // Positions whose events summed to zero would not change the winding, so they are
                // skipped.
                foreach (var change in currentEvents)
                    if (change.Value != 0)
                        positions.Add(change.Key);
                positions.Sort();
                positionIndex = winding = 0;
                return true;
            }
            for (int steps = 0; steps < 32 && positionIndex < positions.Count; steps++)
            {
                int position = positions[positionIndex++];
                int old = winding;
                winding += currentEvents[position];
                // A stretch opens where the count leaves zero and closes where it returns to zero
                // or changes sign; a sign change closes one stretch and opens the next at the same
                // position.
                if (old == 0 && winding != 0) start = position;
                else if (old != 0 && (winding == 0 || Math.Sign(old) != Math.Sign(winding)))
                {
                    var startPoint = Point(currentLine, start);
                    var endPoint = Point(currentLine, position);
                    // Positive counts ran toward larger positions, so the output keeps the
                    // direction its inputs had; negative counts are emitted reversed.
                    result.Add(old > 0
                        ? new ProtectionBoundarySegment(startPoint, endPoint)
                        : new ProtectionBoundarySegment(endPoint, startPoint));
                    if (winding != 0) start = position;
                }
            }
            // This line is finished, so the next call moves on to the following line.
            if (positionIndex == positions.Count)
                currentEvents = null;
            return true;
        }
    }

    /// <summary>
    /// Captures one protection collider as a testable shape. A sphere or capsule becomes a core
    /// point or segment plus a radius, and any other collider becomes Native, which keeps the
    /// collider for Collider.ClosestPoint tests. Inactive is the default and contains nothing.
    /// </summary>
    internal struct ProtectionShape : IEquatable<ProtectionShape>
    {
        internal enum ShapeKind { Inactive, Sphere, Capsule, Native }
        /// <summary>
        /// Margin in metres: it is subtracted from radii and used as the probe offset for native
        /// colliders, so points on a surface count as outside.
        /// </summary>
        internal const float Inset = 0.003f;
        private static readonly int ProtectionLayer = LayerMask.NameToLayer("character_trigger");
        internal ShapeKind Kind;
        internal Bounds Bounds;
        internal Vector3 First;
        internal Vector3 Second;
        internal float Radius;
        internal Matrix4x4 Transform;
        internal Collider Collider;

        internal static ProtectionShape Capture(EffectArea area, Collider collider)
        {
            // The result is Inactive when the area or collider is missing, disabled or inactive,
            // off the character_trigger layer, lacks the PlayerBase flag, or is a trigger that
            // physics queries currently ignore.
            if (area == null || collider == null || !collider.enabled
                || !area.gameObject.activeInHierarchy || collider.gameObject.layer != ProtectionLayer
                || (!Physics.queriesHitTriggers && collider.isTrigger) || (area.m_type & EffectArea.Type.PlayerBase) == 0)
                return default(ProtectionShape);
            var shape = new ProtectionShape { Bounds = collider.bounds, Collider = collider };
            if (collider is SphereCollider)
            {
                shape.Kind = ShapeKind.Sphere;
                shape.First = shape.Bounds.center;
                // Centre and radius come from the world bounds, so the transform's scale is
                // already included.
                shape.Radius = shape.Bounds.extents.x;
            }
            else if (collider is CapsuleCollider capsule)
            {
                shape.Kind = ShapeKind.Capsule;
                var transform = collider.transform;
                var scale = transform.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                int direction = capsule.direction;
                // The radius scales with the larger cross-axis scale and the length with the axis
                // scale. The core segment's half length is half the scaled height minus the
                // radius, floored at zero. Example: radius 1, height 4 and unit scale put the
                // endpoints 1 m either side of the centre.
                float alongScale = direction == 0 ? scale.x : direction == 1 ? scale.y : scale.z;
                float uniformScale = direction == 0 ? Mathf.Max(scale.y, scale.z)
                    : direction == 1 ? Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
                shape.Radius = capsule.radius * uniformScale;
                Vector3 center = transform.TransformPoint(capsule.center);
                Quaternion rotation = transform.rotation;
                Vector3 unitAlongAxis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
                Vector3 alongAxis = rotation * unitAlongAxis
                    * Mathf.Max(0f, capsule.height * alongScale * 0.5f - shape.Radius);
                shape.First = center - alongAxis;
                shape.Second = center + alongAxis;
            }
            else
            {
                // Other collider types keep the collider itself for ClosestPoint tests.
                shape.Kind = ShapeKind.Native;
                shape.Transform = collider.transform.localToWorldMatrix;
            }
            // Spheres and capsules no wider than Inset would have no room left after the margin,
            // so they become Inactive.
            return shape.Kind != ShapeKind.Native && shape.Radius <= Inset
                ? default(ProtectionShape) : shape;
        }

        internal bool Contains(Vector3 point)
        {
            if (Kind == ShapeKind.Inactive) return false;
            // Relies on ClosestPoint returning the query point unchanged when that point lies
            // inside the collider.
            if (Kind == ShapeKind.Native) return Collider != null && Collider.ClosestPoint(point).Equals(point);
            // For a sphere the nearest core point is the centre; for a capsule it is the
            // projection onto the core segment, clamped to its ends.
            Vector3 closest = First;
            if (Kind == ShapeKind.Capsule)
            {
                Vector3 axis = Second - First;
                float length = axis.sqrMagnitude;
                if (length > 0f) closest += axis * Mathf.Clamp01(Vector3.Dot(point - First, axis) / length);
            }
            // Inside means strictly within the radius reduced by Inset.
            float effectiveRadius = Radius - Inset;
            return (point - closest).sqrMagnitude < effectiveRadius * effectiveRadius;
        }

        /// <summary>
        /// Testing only the three corners is enough because every shape accepted here is convex:
        /// sphere, capsule, box or convex mesh. Other native colliders never count as covering, and
        /// native corners must also pass NativeInterior.
        /// </summary>
        internal bool Covers(ProtectionTriangle triangle)
        {
            if (Kind == ShapeKind.Native)
            {
                if (!(Collider is BoxCollider) && !(Collider is MeshCollider mesh && mesh.convex))
                    return false;
                return NativeInterior(triangle.First) && NativeInterior(triangle.Second) && NativeInterior(triangle.Third);
            }
            return Contains(triangle.First) && Contains(triangle.Second) && Contains(triangle.Third);
        }

        /// <summary>
        /// Cheap rejection test that may return true without a real intersection. It compares the
        /// distance from the triangle bounds' centre to the shape against the bounds' half-diagonal
        /// plus Inset, adding the radius for spheres and capsules.
        /// </summary>
        internal bool MightIntersect(Bounds triangleBounds)
        {
            float threshold = triangleBounds.extents.magnitude + Inset;
            if (Kind == ShapeKind.Native)
            {
                if (Collider == null) return false;
                return (Collider.ClosestPoint(triangleBounds.center) - triangleBounds.center).sqrMagnitude <= threshold * threshold;
            }
            threshold += Radius;
            return Kind != ShapeKind.Inactive && DistanceSquared(triangleBounds.center) <= threshold * threshold;
        }

        /// <summary>
        /// True when the other shape lies entirely inside this one; only spheres and capsules are
        /// compared, and an Inactive other always counts as contained. Distance to a point or
        /// segment is convex, so checking the other's core ends against this radius minus the
        /// other's radius covers its whole body.
        /// </summary>
        internal bool ContainsShape(ProtectionShape other)
        {
            if (other.Kind == ShapeKind.Inactive) return true;
            if ((Kind != ShapeKind.Sphere && Kind != ShapeKind.Capsule)
                || (other.Kind != ShapeKind.Sphere && other.Kind != ShapeKind.Capsule))
                return false;
            float effectiveInset = Radius - other.Radius;
            if (effectiveInset < 0f) return false;
            return DistanceSquared(other.First) <= effectiveInset * effectiveInset
                && (other.Kind != ShapeKind.Capsule || DistanceSquared(other.Second) <= effectiveInset * effectiveInset);
        }

        private float DistanceSquared(Vector3 point)
        {
            Vector3 closest = First;
            if (Kind == ShapeKind.Capsule)
            {
                Vector3 axis = Second - First;
                float length = axis.sqrMagnitude;
                if (length > 0f) closest += axis * Mathf.Clamp01(Vector3.Dot(point - First, axis) / length);
            }
            return (point - closest).sqrMagnitude;
        }

        /// <summary>
        /// All six points one Inset away along each axis must be inside, so a point on or just
        /// within the surface fails.
        /// </summary>
        private bool NativeInterior(Vector3 point)
        {
            return Contains(point + Vector3.right * Inset) && Contains(point - Vector3.right * Inset)
                && Contains(point + Vector3.up * Inset) && Contains(point - Vector3.up * Inset)
                && Contains(point + Vector3.forward * Inset) && Contains(point - Vector3.forward * Inset);
        }

        /// <summary>
        /// Compares field by field, including the collider reference.
        /// </summary>
        public bool Equals(ProtectionShape other)
        {
            return Kind == other.Kind && Bounds.Equals(other.Bounds) && First.Equals(other.First)
                && Second.Equals(other.Second) && Radius.Equals(other.Radius)
                && Transform.Equals(other.Transform) && Collider == other.Collider;
        }
    }

    /// <summary>
    /// Terrain triangle in world space; Depth counts how often ProtectionCoverage has subdivided
    /// it.
    /// </summary>
    internal struct ProtectionTriangle
    {
        internal Vector3 First;
        internal Vector3 Second;
        internal Vector3 Third;
        internal int Depth;

        internal ProtectionTriangle(Vector3 first, Vector3 second, Vector3 third, int depth = 0)
        {
            First = first;
            Second = second;
            Third = third;
            Depth = depth;
        }

        internal Bounds Bounds
        {
            get
            {
                Vector3 minimum = Vector3.Min(First, Vector3.Min(Second, Third));
                Vector3 maximum = Vector3.Max(First, Vector3.Max(Second, Third));
                return new Bounds((minimum + maximum) * 0.5f, maximum - minimum);
            }
        }

        /// <summary>
        /// Squared length of the longest edge, which is compared against the subdivision size
        /// limit.
        /// </summary>
        internal float DiameterSquared
        {
            get
            {
                return Mathf.Max((First - Second).sqrMagnitude,
                    Mathf.Max((Second - Third).sqrMagnitude, (Third - First).sqrMagnitude));
            }
        }

        /// <summary>
        /// Clips the triangle to an X/Z rectangle, writing the result into polygon and returning
        /// its vertex count. It returns 0 when the bounding box lies outside, 3 unchanged when the
        /// triangle is fully inside, and otherwise makes one pass per side. Each pass can add one
        /// vertex, so both arrays need room for 7.
        /// </summary>
        internal static int Clip(ProtectionTriangle triangle, float minimumX, float minimumZ,
            float maximumX, float maximumZ, Vector3[] polygon, Vector3[] scratch)
        {
            float minimum = Mathf.Min(triangle.First.x, Mathf.Min(triangle.Second.x, triangle.Third.x));
            float maximum = Mathf.Max(triangle.First.x, Mathf.Max(triangle.Second.x, triangle.Third.x));
            float minimumLocal = Mathf.Min(triangle.First.z, Mathf.Min(triangle.Second.z, triangle.Third.z));
            float maximumLocal = Mathf.Max(triangle.First.z, Mathf.Max(triangle.Second.z, triangle.Third.z));
            if (maximum < minimumX || minimum > maximumX || maximumLocal < minimumZ || minimumLocal > maximumZ) return 0;
            polygon[0] = triangle.First;
            polygon[1] = triangle.Second;
            polygon[2] = triangle.Third;
            if (minimum >= minimumX && maximum <= maximumX && minimumLocal >= minimumZ && maximumLocal <= maximumZ)
                return 3;
            int count = 3;
            for (int side = 0; side < 4 && count > 0; side++)
            {
                bool horizontal = side < 2;
                bool maximumSide = side % 2 == 0;
                // Sides 0 and 1 keep x at or above minimumX and at or below maximumX; sides 2 and
                // 3 do the same for z.
                float boundary = horizontal ? maximumSide ? minimumX : maximumX
                    : maximumSide ? minimumZ : maximumZ;
                int output = 0;
                Vector3 previous = polygon[count - 1];
                float previousCoordinate = horizontal ? previous.x : previous.z;
                bool previousInside = maximumSide ? previousCoordinate >= boundary : previousCoordinate <= boundary;
                for (int current = 0; current < count; current++)
                {
                    Vector3 currentPoint = polygon[current];
                    float coordinate = horizontal ? currentPoint.x : currentPoint.z;
                    bool inside = maximumSide ? coordinate >= boundary : coordinate <= boundary;
                    // The edge crosses this side, so the crossing is interpolated, including y.
                    // Its clipped coordinate is set exactly to the boundary to drop rounding
                    // error. The divisor can't be zero because the two ends lie on different
                    // sides.
                    if (inside != previousInside)
                    {
                        var crossing = Vector3.LerpUnclamped(previous, currentPoint,
                            (boundary - previousCoordinate) / (coordinate - previousCoordinate));
                        if (horizontal) crossing.x = boundary; else crossing.z = boundary;
                        scratch[output++] = crossing;
                    }
                    if (inside) scratch[output++] = currentPoint;
                    previous = currentPoint;
                    previousCoordinate = coordinate;
                    previousInside = inside;
                }
                count = output;
                // The output of this pass becomes the input to the next side.
                Array.Copy(scratch, polygon, count);
            }
            return count;
        }
    }

    /// <summary>
    /// Copy of one heightmap's heights and placement, so later reads don't depend on the live
    /// component. Clearing Loaded makes every Sample fail.
    /// </summary>
    internal sealed class ProtectionTerrain
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Heightmap, List<float>> Heights =
            HarmonyLib.AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        internal readonly Heightmap Heightmap;
        internal readonly List<float> Values;
        internal readonly float MinimumX;
        internal readonly float MinimumZ;
        internal readonly float Size;
        internal readonly float Scale;
        internal readonly float Height;
        internal readonly int Width;
        internal bool Loaded = true;

        internal ProtectionTerrain(Heightmap heightmap)
        {
            Heightmap = heightmap;
            // Copied, so later changes to the heightmap's own list don't show here.
            Values = new List<float>(Heights(heightmap));
            Width = heightmap.m_width;
            Scale = heightmap.m_scale;
            Size = Width * Scale;
            Vector3 origin = heightmap.transform.position;
            MinimumX = origin.x - Size * 0.5f;
            MinimumZ = origin.z - Size * 0.5f;
            Height = origin.y;
        }

        internal bool Sample(float x, float z, out float height)
        {
            height = 0f;
            // Sampling fails outside the square, once Loaded is cleared, or when the height count
            // isn't (Width+1)² grid points.
            if (!Loaded || x < MinimumX || z < MinimumZ || x > MinimumX + Size || z > MinimumZ + Size
                || Values.Count != (Width + 1) * (Width + 1))
                return false;
            float gridX = (x - MinimumX) / Scale, gridZ = (z - MinimumZ) / Scale;
            // Clamping keeps points on the far edge in the last cell. Example: with Width 64 and
            // Scale 1, a point 10.25 m and 3.5 m from the minimum corner gives column 10, row 3
            // and fractions 0.25 and 0.5.
            int column = Mathf.Clamp(Mathf.FloorToInt(gridX), 0, Width - 1);
            int row = Mathf.Clamp(Mathf.FloorToInt(gridZ), 0, Width - 1);
            gridX -= column;
            gridZ -= row;
            int index = row * (Width + 1) + column;
            float origin = Values[index], right = Values[index + 1];
            float down = Values[index + Width + 1], diagonal = Values[index + Width + 2];
            // Each cell is split along the diagonal from its +x corner to its +z corner. Fractions
            // summing to at most 1, such as 0.25 + 0.5 above, use the origin-corner triangle and
            // the rest use the far corner, interpolating linearly inside the triangle.
            height = Height + (gridX + gridZ <= 1f
                ? origin + gridX * (right - origin) + gridZ * (down - origin)
                : diagonal + (1f - gridX) * (down - diagonal) + (1f - gridZ) * (right - diagonal));
            return true;
        }
    }

    /// <summary>
    /// Unit of background work whose Step does one slice and returns true while more remains.
    /// Cancelled is volatile so another thread can set it, and Error holds any exception the worker
    /// caught from Step.
    /// </summary>
    internal abstract class ProtectionGeometryJob
    {
        internal volatile bool Cancelled;
        internal System.Exception Error;

        internal abstract bool Step();
    }

    internal sealed class ProtectionCoverage : ProtectionGeometryJob
    {
        /// <summary>
        /// Subdivision stops at depth 12 or once the longest edge is at most 3 cm; triangles still
        /// only partly covered at that point are left out.
        /// </summary>
        private const int MaximumDepth = 12;
        private const float MaximumTriangleDiameter = 0.03f;
        internal readonly ProtectionChunk Chunk;
        private readonly ProtectionShape[] shapes;
        private readonly Stack<ProtectionTriangle> patches;
        private readonly Dictionary<Vector3, int> vertexLookup = new Dictionary<Vector3, int>();
        private readonly ProtectionBoundaries boundaries = new ProtectionBoundaries();
        /// <summary>
        /// Per depth, these hold the indices of shapes still relevant to the triangle last
        /// subdivided at that depth, so children test only shapes their parent could touch. Reuse
        /// works because the stack is last-in first-out: a triangle's descendants are all processed
        /// before another triangle of the same depth.
        /// </summary>
        private readonly int[][] candidates = new int[MaximumDepth + 1][];
        private readonly int[] candidateCounts = new int[MaximumDepth + 1];
        private bool outlining;
        internal readonly List<ProtectionGroundVertex> Vertices = new List<ProtectionGroundVertex>();
        internal readonly List<int> Indices = new List<int>();
        internal readonly List<ProtectionBoundarySegment> Boundary = new List<ProtectionBoundarySegment>();
        internal float MinimumHeight = float.PositiveInfinity;
        internal float MaximumHeight = float.NegativeInfinity;

        internal ProtectionCoverage(ProtectionChunk chunk, ProtectionShape[] shapes, ProtectionTriangle[] terrain)
        {
            Chunk = chunk;
            this.shapes = shapes;
            // Sorts the caller's array in place, largest radius first, so a covering shape tends
            // to be found early; native shapes have radius 0 and come last.
            Array.Sort(shapes, delegate(ProtectionShape first, ProtectionShape second)
            {
                return second.Radius.CompareTo(first.Radius);
            });
            // With no shapes nothing can be covered, so no triangles are queued.
            patches = shapes.Length == 0 ? new Stack<ProtectionTriangle>() : new Stack<ProtectionTriangle>(terrain);
            for (int depth = 0; depth < candidates.Length; depth++)
                candidates[depth] = new int[shapes.Length];
        }

        /// <summary>
        /// The first phase handles up to 8 queued triangles per call. Once the queue empties, later
        /// calls stream the outline of all kept triangles into Boundary until it is complete.
        /// Cancellation ends the job at the next call.
        /// </summary>
        internal override bool Step()
        {
            if (Cancelled) return false;
            if (!outlining)
            {
                for (int steps = 0; steps < 8 && patches.Count > 0; steps++)
                    BuildPatch(patches.Pop());
                if (patches.Count == 0)
                    outlining = true;
                return true;
            }
            return boundaries.Step(Boundary);
        }

        private void BuildPatch(ProtectionTriangle triangle)
        {
            var bounds = triangle.Bounds;
            // Depth-0 triangles test every shape; deeper ones test only the candidate list their
            // parent stored one depth above.
            int parentDepth = triangle.Depth; int count = parentDepth == 0 ? shapes.Length : candidateCounts[parentDepth - 1]; int relevant = 0;
            for (int index = 0; index < count; index++)
            {
                int candidate = parentDepth == 0 ? index : candidates[parentDepth - 1][index];
                var shape = shapes[candidate];
                if (!shape.Bounds.Intersects(bounds) || !shape.MightIntersect(bounds)) continue;
                // One shape covering the whole triangle is enough to keep it.
                if (shape.Covers(triangle)) { AddTriangle(triangle); return; }
                candidates[parentDepth][relevant++] = candidate;
            }
            // Triangles that touch no shape are dropped, as are triangles at the depth or size
            // limit.
            if (relevant == 0 || parentDepth == MaximumDepth || triangle.DiameterSquared <= MaximumTriangleDiameter * MaximumTriangleDiameter) return;
            candidateCounts[parentDepth] = relevant;
            // Splits at the edge midpoints into four children that all keep the parent's vertex
            // order. Neighbouring children therefore share edges running in opposite directions,
            // which ProtectionBoundaries cancels, leaving only the outline.
            var center = (triangle.First + triangle.Second) * 0.5f;
            var diagonal = (triangle.Second + triangle.Third) * 0.5f;
            var side = (triangle.Third + triangle.First) * 0.5f;
            patches.Push(new ProtectionTriangle(triangle.First, center, side, parentDepth + 1));
            patches.Push(new ProtectionTriangle(center, triangle.Second, diagonal, parentDepth + 1));
            patches.Push(new ProtectionTriangle(side, diagonal, triangle.Third, parentDepth + 1));
            patches.Push(new ProtectionTriangle(center, diagonal, side, parentDepth + 1));
        }

        private void AddTriangle(ProtectionTriangle triangle)
        {
            AddVertex(triangle.First); AddVertex(triangle.Second); AddVertex(triangle.Third);
            // Each edge is added in the direction of the triangle's vertex order.
            boundaries.Add(triangle.First, triangle.Second); boundaries.Add(triangle.Second, triangle.Third); boundaries.Add(triangle.Third, triangle.First);
        }

        private void AddVertex(Vector3 point)
        {
            int index;
            // Exactly equal positions share one vertex index, and the height range uses positions
            // from before the 0.2 m lift.
            if (vertexLookup.TryGetValue(point, out index)) Indices.Add(index);
            else
            {
                index = Vertices.Count; vertexLookup.Add(point, index); Indices.Add(index);
                MinimumHeight = Mathf.Min(MinimumHeight, point.y); MaximumHeight = Mathf.Max(MaximumHeight, point.y);
                Vertices.Add(new ProtectionGroundVertex { Position = point + Vector3.up * 0.2f, Color = SpawnProtectionOverlay.GroundVertexColor });
            }
        }
    }

    /// <summary>
    /// A single background thread at lowest priority runs queued jobs one at a time, stepping each
    /// until it finishes. It returns jobs through a completed queue that the owner polls with
    /// TryCompleted.
    /// </summary>
    internal sealed class ProtectionGeometryWorker
    {
        private readonly ConcurrentQueue<ProtectionGeometryJob> pending = new ConcurrentQueue<ProtectionGeometryJob>();
        private readonly ConcurrentQueue<ProtectionGeometryJob> completed = new ConcurrentQueue<ProtectionGeometryJob>();
        private readonly System.Threading.AutoResetEvent ready = new System.Threading.AutoResetEvent(false);
        private volatile bool stopping;
        /// <summary>
        /// Counts jobs from Enqueue until TryCompleted takes them, including the job currently
        /// running.
        /// </summary>
        private int outstanding;

        internal ProtectionGeometryWorker()
        {
            var thread = new System.Threading.Thread(Run) { IsBackground = true,
                Priority = System.Threading.ThreadPriority.Lowest, Name = "Spawn protection geometry" };
            thread.Start();
        }

        internal int Pending { get { return System.Threading.Volatile.Read(ref outstanding); } }
        internal void Enqueue(ProtectionGeometryJob job)
        {
            // Counted before queueing, so Pending never reads zero while a job is on its way.
            System.Threading.Interlocked.Increment(ref outstanding);
            pending.Enqueue(job);
            Signal();
        }

        internal bool TryCompleted(out ProtectionGeometryJob job)
        {
            if (!completed.TryDequeue(out job)) return false;
            System.Threading.Interlocked.Decrement(ref outstanding);
            return true;
        }

        internal void Stop() { stopping = true; Signal(); }

        private void Signal()
        {
            // Set can race with Run disposing the event after Stop, and that case is ignored.
            try { ready.Set(); }
            catch (ObjectDisposedException) { }
        }

        private void Run()
        {
            try
            {
                while (!stopping)
                {
                    ProtectionGeometryJob job;
                    // AutoResetEvent remembers a Set that arrives before WaitOne, so an Enqueue
                    // just after the empty check still wakes the thread.
                    if (!pending.TryDequeue(out job)) { ready.WaitOne(); continue; }
                    try
                    {
                        // Stop interrupts a job between slices. Failed, cancelled and interrupted
                        // jobs are still posted to completed, with Error set on failure.
                        while (!stopping && job.Step()) { }
                    }
                    catch (System.Exception error) { job.Error = error; }
                    completed.Enqueue(job);
                }
            }
            finally { ready.Dispose(); }
        }
    }

    /// <summary>
    /// Holds a chunk's position, height range and geometry for drawing; the lists are the chunk's
    /// own instances, not copies.
    /// </summary>
    internal struct ProtectionRenderChunk
    {
        internal ProtectionChunk Chunk;
        internal int StartX;
        internal int StartZ;
        internal float MinimumHeight;
        internal float MaximumHeight;
        internal List<ProtectionGroundVertex> GroundVertices;
        internal List<int> GroundIndices;
        internal List<ProtectionBoundarySegment> Boundary;

        internal ProtectionRenderChunk(ProtectionChunk chunk)
        {
            Chunk = chunk;
            StartX = chunk.StartX; StartZ = chunk.StartZ;
            MinimumHeight = chunk.MinimumHeight; MaximumHeight = chunk.MaximumHeight;
            GroundVertices = chunk.GroundVertices; GroundIndices = chunk.GroundIndices;
            Boundary = chunk.Boundary;
        }
    }
}
