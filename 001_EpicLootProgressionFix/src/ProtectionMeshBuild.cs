/*
 * Builds spawn-protection overlay geometry in small, resumable steps. ProtectionChunk is a 32-unit
 * cell that tracks the sources overlapping it. It first samples terrain through a
 * ProtectionTerrainBuild, then builds a ProtectionCoverage from its shapes and that terrain, and
 * it accepts a result only from its current, uncancelled job. ProtectionMeshBuild then joins the
 * ready chunks' ground buffers into one mesh for a 160-unit window, clipping any chunk that
 * crosses the window's edge, and adds border walls along the boundary. A job's Step returns true
 * while work remains and false once Cancelled is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Phase 0 merges one slice of one chunk's ground per call. Phase 1 runs the contour merger, if
    /// one exists. After that, walls are added 16 boundary segments per call, with meshPhase 3
    /// marking that stage.
    /// </summary>
    internal sealed class ProtectionMeshBuild : ProtectionGeometryJob
    {
        internal List<ProtectionBoundarySegment> Boundary;
        /// <summary>
        /// Same length and order as renderChunks. Slots for missing or unready chunks stay default
        /// and are skipped by BuildGround.
        /// </summary>
        private readonly ProtectionRenderChunk[] chunks;
        private readonly ProtectionTerrain[] terrain;
        /// <summary>
        /// World x and z of the window's lower corner; the window spans Cells (160) units on each
        /// axis.
        /// </summary>
        private readonly int minimumX, minimumZ;
        private readonly ProtectionContourMerge contours;
        /// <summary>
        /// Resume state between Steps: the phase, the current chunk, the position in its
        /// GroundIndices or in Boundary, the index count where its draw range starts, and its
        /// vertex offset.
        /// </summary>
        private int meshPhase, meshChunk, meshPosition, chunkStart, chunkVertexStart;
        internal readonly List<ProtectionGroundVertex> GroundVertices = new List<ProtectionGroundVertex>();
        internal readonly List<int> GroundIndices = new List<int>();
        private const int Cells = 160, ChunkCells = 32;
        private const float BorderHeight = 2f, GroundHighlightHeight = 0.2f;
        internal readonly List<ProtectionBorderVertex> BorderVertices = new List<ProtectionBorderVertex>();
        internal readonly List<ProtectionDrawRange> DrawRanges = new List<ProtectionDrawRange>();
        /// <summary>
        /// The bounds start at opposite infinities so the first vertex sets both of them; with no
        /// vertices they stay inverted.
        /// </summary>
        internal float MinimumHeight = float.PositiveInfinity, MaximumHeight = float.NegativeInfinity;
        /// <summary>
        /// Maps exact clipped positions to vertex indices so that clipped triangles share vertices.
        /// Copied chunk vertices are never entered here.
        /// </summary>
        private readonly Dictionary<Vector3, int> croppedGroundVertices = new Dictionary<Vector3, int>();
        private static readonly Color32 GroundVertexColor = SpawnProtectionOverlay.GroundVertexColor;
        /// <summary>
        /// Eight slots are enough: clipping a triangle against four edges adds at most one vertex
        /// per edge, giving at most seven.
        /// </summary>
        private readonly Vector3[] polygon = new Vector3[8], scratch = new Vector3[8];

        internal ProtectionMeshBuild(ProtectionChunk[] renderChunks, ProtectionTerrain[] terrain,
            int minimumX, int minimumZ, List<ProtectionBoundarySegment> boundary, bool contoursChanged)
        {
            this.terrain = terrain;
            this.minimumX = minimumX;
            this.minimumZ = minimumZ;
            Boundary = boundary;
            chunks = new ProtectionRenderChunk[renderChunks.Length];
            List<ProtectionBoundarySegment>[] contourLists = new List<ProtectionBoundarySegment>[renderChunks.Length];
            int contourCount = 0;
            for (int i = 0; i < renderChunks.Length; i++)
            {
                if (renderChunks[i] == null || !renderChunks[i].Ready) continue;
                chunks[i] = new ProtectionRenderChunk(renderChunks[i]);
                // Ready chunks are packed to the front of the array, so contourCount ends as the
                // number of ready chunks.
                contourLists[contourCount++] = chunks[i].Boundary;
            }
            // Without changed contours no merger is made, and the boundary passed in is used
            // unchanged.
            if (contoursChanged)
            {
                Array.Resize(ref contourLists, contourCount);
                contours = new ProtectionContourMerge(contourLists);
            }
        }

        internal override bool Step()
        {
            if (Cancelled) return false;
            // BuildGround moves meshPhase to 1 once all chunks are consumed. That call merges
            // nothing, so Step returns true to be called again.
            if (meshPhase == 0)
            {
                BuildGround();
                return true;
            }
            if (meshPhase == 1)
            {
                if (contours != null)
                {
                    // The merger is stepped until it is done, and its result then replaces the
                    // constructor's boundary.
                    if (contours.Step()) return true;
                    Boundary = contours.Result;
                }
                // Jumping to phase 3 skips this block on later Steps, so the merge result is taken
                // only once.
                meshPhase = 3;
                meshPosition = 0;
            }
            // Example: 40 segments take three Steps of 16, 16 and 8 each, and the last of them
            // returns false.
            for (int i = 0; i < 16 && meshPosition < Boundary.Count; i++)
                AddWall(Boundary[meshPosition++]);
            return meshPosition < Boundary.Count;
        }

        private void BuildGround()
        {
            // Past the last chunk: advance the phase and reset the position, which the wall stage
            // reuses.
            if (meshChunk == chunks.Length)
            {
                meshPhase++;
                meshChunk = meshPosition = 0;
                return;
            }
            ProtectionRenderChunk values = chunks[meshChunk];
            // An empty slot records no draw range; chunkStart moves so the next chunk's range
            // starts at the current index count.
            if (values.Chunk == null)
            {
                meshChunk++;
                meshPosition = 0;
                chunkStart = GroundIndices.Count;
                return;
            }

            // Chunks wholly inside the mesh window reuse their already-cropped
            // render buffers; only overlapping chunks are clipped.
            if (values.StartX >= minimumX && values.StartZ >= minimumZ &&
                values.StartX + ChunkCells <= minimumX + Cells &&
                values.StartZ + ChunkCells <= minimumZ + Cells)
            {
                // Vertices are appended only on the chunk's first slice, and the chunk's height
                // range is widened by GroundHighlightHeight. Later slices only append indices
                // shifted by chunkVertexStart. Example: with 500 vertices already present, the
                // chunk's index 7 becomes 507.
                if (meshPosition == 0)
                {
                    chunkVertexStart = GroundVertices.Count;
                    GroundVertices.AddRange(values.GroundVertices);
                    MinimumHeight = Mathf.Min(MinimumHeight, values.MinimumHeight + GroundHighlightHeight);
                    MaximumHeight = Mathf.Max(MaximumHeight, values.MaximumHeight + GroundHighlightHeight);
                }
                // Up to 2048 indices are copied per Step.
                for (int i = 0; i < 2048 && meshPosition < values.GroundIndices.Count; i++)
                    GroundIndices.Add(chunkVertexStart + values.GroundIndices[meshPosition++]);
            }
            else
            {
                // Clipping costs more, so only 128 triangles (384 indices) are handled per Step.
                // Indices are read three at a time, so GroundIndices must hold whole triangles.
                for (int i = 0; i < 128 && meshPosition < values.GroundIndices.Count; i++)
                {
                    ProtectionTriangle triangle = new ProtectionTriangle(
                        values.GroundVertices[values.GroundIndices[meshPosition]].Position,
                        values.GroundVertices[values.GroundIndices[meshPosition + 1]].Position,
                        values.GroundVertices[values.GroundIndices[meshPosition + 2]].Position, 0);
                    meshPosition += 3;
                    // Clip writes the clipped outline into polygon and returns its point count; a
                    // count below three adds nothing.
                    int count = ProtectionTriangle.Clip(triangle, minimumX, minimumZ,
                        minimumX + Cells, minimumZ + Cells, polygon, scratch);
                    // Fan triangulation from polygon[0] turns n points into n - 2 triangles.
                    // Example: five points give (0,1,2), (0,2,3) and (0,3,4).
                    for (int vertex = 1; vertex + 1 < count; vertex++)
                    {
                        AddGroundVertex(polygon[0]);
                        AddGroundVertex(polygon[vertex]);
                        AddGroundVertex(polygon[vertex + 1]);
                    }
                }
            }

            // The draw range closes only after every index of the chunk is consumed, which may
            // take several Steps.
            if (meshPosition < values.GroundIndices.Count) return;
            // Start and Count cover everything this chunk added to GroundIndices, across all its
            // Steps.
            DrawRanges.Add(new ProtectionDrawRange
            {
                Chunk = values.Chunk,
                Start = chunkStart,
                Count = GroundIndices.Count - chunkStart
            });
            meshChunk++;
            meshPosition = 0;
            chunkStart = GroundIndices.Count;
        }

        private void AddGroundVertex(Vector3 point)
        {
            // Lookup uses exact Vector3 equality, so repeated clip points share one vertex while
            // nearly equal points stay separate.
            if (croppedGroundVertices.TryGetValue(point, out int existing))
            {
                GroundIndices.Add(existing);
                return;
            }
            croppedGroundVertices.Add(point, GroundVertices.Count);
            GroundIndices.Add(GroundVertices.Count);
            GroundVertices.Add(new ProtectionGroundVertex { Position = point, Color = GroundVertexColor });
            // Clipped vertices widen the range by their own y, with no highlight offset added.
            MinimumHeight = Mathf.Min(MinimumHeight, point.y);
            MaximumHeight = Mathf.Max(MaximumHeight, point.y);
        }

        private bool Ground(Vector2 horizontal, out Vector3 point)
        {
            // Surfaces are tried in array order and the first height found wins. If no surface
            // gives a height, false makes AddWall skip the segment.
            foreach (ProtectionTerrain surface in terrain)
            {
                if (surface.Sample(horizontal.x, horizontal.y, out float height))
                {
                    point = new Vector3(horizontal.x, height, horizontal.y);
                    return true;
                }
            }
            point = default;
            return false;
        }

        private void AddWall(ProtectionBoundarySegment segment)
        {
            Vector2 first = segment.First, second = segment.Second;
            Vector2 delta = second - first;
            float start = 0f, end = 1f;
            // Parametric clip to the window: start and end are the kept fractions of the segment,
            // narrowed by each axis's edge crossings. Example: from (150, 10) to (170, 10) with
            // both minimums 0, the x crossings are -7.5 and 0.5, so end becomes 0.5 and the
            // segment ends at (160, 10). Z has slope 0, and 10 is inside the window.
            for (int axis = 0; axis < 2; axis++)
            {
                float origin = axis == 0 ? first.x : first.y;
                float slope = axis == 0 ? delta.x : delta.y;
                float lower = axis == 0 ? minimumX : minimumZ;
                // 160 equals Cells, the window width.
                float upper = lower + 160f;
                if (slope == 0f)
                {
                    // A segment parallel to this axis is kept only if it lies within the window's
                    // range on that axis.
                    if (origin < lower || origin > upper) return;
                    continue;
                }
                float firstCrossing = (lower - origin) / slope;
                float secondCrossing = (upper - origin) / slope;
                start = Mathf.Max(start, Mathf.Min(firstCrossing, secondCrossing));
                end = Mathf.Min(end, Mathf.Max(firstCrossing, secondCrossing));
                // An empty interval means no part of the segment is inside the window.
                if (start >= end) return;
            }

            // A segment may extend beyond the mesh window. Keep only the part
            // inside it rather than discarding the whole straddling segment.
            second = first + delta * end;
            first += delta * start;
            // A segment lying exactly on a window edge is dropped, so no wall is drawn along the
            // window's own border.
            if ((first.x == second.x && (first.x == minimumX || first.x == minimumX + Cells)) ||
                (first.y == second.y && (first.y == minimumZ || first.y == minimumZ + Cells)))
                return;
            // Both ends need terrain under them, or the whole wall is skipped.
            if (!Ground(first, out Vector3 a) || !Ground(second, out Vector3 b)) return;
            // Lift the wall base slightly so it does not fight the ground surface.
            a.y += 0.035f;
            b.y += 0.035f;
            // The u coordinate follows x + z at 0.8 per unit, so adjacent segments meet with the
            // same u at shared points; v runs from 0 to BorderHeight * 0.8, which is 1.6.
            float firstUV = (first.x + first.y) * 0.8f;
            float secondUV = (second.x + second.y) * 0.8f;
            // Base vertices get alpha 191 and top vertices alpha 255.
            Color32 white = new Color32(255, 255, 255, 191);
            Color32 opaque = new Color32(255, 255, 255, 255);
            // Adds four vertices per wall, in the order base first, base second, top first, top
            // second; no indices are added here.
            BorderVertices.Add(new ProtectionBorderVertex
                { Position = a, Color = white, Coordinates = new Vector2(firstUV, 0f) });
            BorderVertices.Add(new ProtectionBorderVertex
                { Position = b, Color = white, Coordinates = new Vector2(secondUV, 0f) });
            BorderVertices.Add(new ProtectionBorderVertex
                { Position = a + Vector3.up * BorderHeight, Color = opaque,
                  Coordinates = new Vector2(firstUV, BorderHeight * 0.8f) });
            BorderVertices.Add(new ProtectionBorderVertex
                { Position = b + Vector3.up * BorderHeight, Color = opaque,
                  Coordinates = new Vector2(secondUV, BorderHeight * 0.8f) });
        }
    }

    // Samples the loaded terrain under one chunk into clipped triangles, one
    // terrain row per step, and can be cancelled while in progress.
    internal sealed class ProtectionTerrainBuild : ProtectionGeometryJob
    {
        internal readonly ProtectionChunk Chunk;
        internal ProtectionTriangle[] Triangles;
        private readonly int StartX, StartZ;
        private readonly ProtectionTerrain[] surfaces;
        /// <summary>
        /// surfaceIndex picks the surface being sampled. A terrainRow of -1 means that surface's
        /// cell range has not been computed yet.
        /// </summary>
        private int surfaceIndex, terrainRow = -1, firstColumn, lastColumn, lastRow;
        private readonly List<ProtectionTriangle> triangles = new List<ProtectionTriangle>();
        private readonly Vector3[] polygon = new Vector3[8], scratch = new Vector3[8];
        private const int Cells = 32;

        internal ProtectionTerrainBuild(ProtectionChunk chunk, ProtectionTerrain[] surfaces)
        {
            Chunk = chunk;
            StartX = chunk.StartX;
            StartZ = chunk.StartZ;
            this.surfaces = surfaces;
        }

        internal override bool Step()
        {
            if (Cancelled) return false;
            // Once all surfaces are done, the collected triangles are published and the job
            // reports that it is finished.
            if (surfaceIndex == surfaces.Length)
            {
                Triangles = triangles.ToArray();
                return false;
            }
            SampleTerrainRow();
            return true;
        }

        private void SampleTerrainRow()
        {
            ProtectionTerrain terrain = surfaces[surfaceIndex];
            // Heights form a (Width + 1) by (Width + 1) grid of cell corners.
            int surfaceCount = (terrain.Width + 1) * (terrain.Width + 1);
            if (terrainRow < 0)
            {
                // Finds the cell range that covers the chunk, clamped to valid cells. Example:
                // MinimumX -32, Scale 1, Width 64 and StartX 0 give firstColumn 32 and lastColumn
                // ceil(64) - 1 = 63.
                firstColumn = Mathf.Clamp(Mathf.FloorToInt((StartX - terrain.MinimumX) / terrain.Scale), 0, terrain.Width - 1);
                lastColumn = Mathf.Clamp(Mathf.CeilToInt((StartX + Cells - terrain.MinimumX) / terrain.Scale) - 1,
                    0, terrain.Width - 1);
                terrainRow = Mathf.Clamp(Mathf.FloorToInt((StartZ - terrain.MinimumZ) / terrain.Scale), 0, terrain.Width - 1);
                lastRow = Mathf.Clamp(Mathf.CeilToInt((StartZ + Cells - terrain.MinimumZ) / terrain.Scale) - 1,
                    0, terrain.Width - 1);
            }
            // A surface that is unloaded, or whose height count does not fit its width, is skipped
            // entirely.
            if (!terrain.Loaded || terrain.Values.Count != surfaceCount)
            {
                surfaceIndex++;
                terrainRow = -1;
                return;
            }

            // Each cell becomes two triangles, split along the diagonal from topLeft to
            // bottomRight.
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                Vector3 bottomLeft = TerrainPoint(terrain, column, terrainRow);
                Vector3 bottomRight = TerrainPoint(terrain, column + 1, terrainRow);
                Vector3 topLeft = TerrainPoint(terrain, column, terrainRow + 1);
                Vector3 topRight = TerrainPoint(terrain, column + 1, terrainRow + 1);
                CacheTriangle(new ProtectionTriangle(bottomLeft, topLeft, bottomRight, 0));
                CacheTriangle(new ProtectionTriangle(topRight, bottomRight, topLeft, 0));
            }
            terrainRow++;
            // After the last row, the next Step starts the next surface.
            if (terrainRow > lastRow)
            {
                surfaceIndex++;
                terrainRow = -1;
            }
        }

        private static Vector3 TerrainPoint(ProtectionTerrain surface, int column, int row)
        {
            // Columns run along x and rows along z, and surface.Height is added to each stored
            // height.
            return new Vector3(surface.MinimumX + column * surface.Scale,
                surface.Height + surface.Values[row * (surface.Width + 1) + column],
                surface.MinimumZ + row * surface.Scale);
        }

        private void CacheTriangle(ProtectionTriangle triangle)
        {
            int count = ProtectionTriangle.Clip(triangle, StartX, StartZ, StartX + Cells, StartZ + Cells, polygon, scratch);
            for (int vertex = 1; vertex + 1 < count; vertex++)
            {
                // Fan triangles with a cross product of squared length at most 1e-12 are
                // degenerate and are dropped.
                if (Vector3.Cross(polygon[vertex] - polygon[0], polygon[vertex + 1] - polygon[0]).sqrMagnitude > 1e-12f)
                    triangles.Add(new ProtectionTriangle(polygon[0], polygon[vertex], polygon[vertex + 1], 0));
            }
        }
    }

    // Each chunk owns the source effect areas that overlap it.
    internal sealed class ProtectionChunk
    {
        internal readonly int StartX;
        internal readonly int StartZ;
        internal readonly HashSet<ProtectionSource> Sources = new HashSet<ProtectionSource>();
        internal List<ProtectionGroundVertex> GroundVertices = new List<ProtectionGroundVertex>();
        internal List<int> GroundIndices = new List<int>();
        internal List<ProtectionBoundarySegment> Boundary = new List<ProtectionBoundarySegment>();
        internal bool Queued, Disposed, Ready;
        internal int DrawStart, DrawCount;
        internal float MinimumHeight, MaximumHeight;
        private const int Cells = 32;
        private readonly SpawnProtectionOverlay overlay;
        private readonly List<ProtectionTerrain> surfaces = new List<ProtectionTerrain>();
        private ProtectionTerrainBuild terrainBuild;
        private ProtectionTriangle[] terrainTriangles = Array.Empty<ProtectionTriangle>();
        private ProtectionCoverage coverage;
        private readonly List<ProtectionShape> shapes = new List<ProtectionShape>();
        private bool terrainDirty = true, geometryDirty = true, mainThreadCoverage;

        internal ProtectionChunk(SpawnProtectionOverlay overlay, Vector2Int coordinates)
        {
            this.overlay = overlay;
            // Coordinates count 32-unit chunks. Example: chunk (2, -1) starts at x 64, z -32.
            StartX = coordinates.x * Cells;
            StartZ = coordinates.y * Cells;
        }

        /// <summary>
        /// The comparisons are inclusive, so a shape that only touches the chunk still counts, and
        /// an inactive shape never overlaps.
        /// </summary>
        internal bool Overlaps(ProtectionShape shape) =>
            shape.Kind != ProtectionShape.ShapeKind.Inactive &&
            shape.Bounds.min.x <= StartX + Cells && shape.Bounds.max.x >= StartX &&
            shape.Bounds.min.z <= StartZ + Cells && shape.Bounds.max.z >= StartZ;

        internal bool Overlaps(ProtectionTerrain surface) =>
            surface != null && surface.MinimumX <= StartX + Cells && surface.MinimumX + surface.Size >= StartX &&
            surface.MinimumZ <= StartZ + Cells && surface.MinimumZ + surface.Size >= StartZ;

        /// <summary>
        /// Keeps Sources in line with the source's current shape. Rebuilding is skipped when
        /// another source contains both the old shape and the new one.
        /// </summary>
        internal void Queue(ProtectionSource source, ProtectionShape previous = default)
        {
            if (Overlaps(source.Shape)) Sources.Add(source);
            else Sources.Remove(source);
            // If another source already contains both the old and the new
            // shape, the cached coverage stays valid.
            foreach (ProtectionSource other in Sources)
                if (other != source && other.Shape.ContainsShape(previous) &&
                    other.Shape.ContainsShape(source.Shape))
                    return;
            Invalidate();
        }

        /// <summary>
        /// The in-flight terrain job is cancelled and forgotten, so its later result fails the
        /// identity check in AcceptTerrain.
        /// </summary>
        internal void InvalidateTerrain()
        {
            terrainDirty = true;
            if (terrainBuild != null)
            {
                terrainBuild.Cancelled = true;
                terrainBuild = null;
            }
            Invalidate();
        }

        internal void Evict()
        {
            // Disposed makes any later AcceptTerrain or AcceptCoverage call ignore its result.
            Disposed = true;
            if (coverage != null) coverage.Cancelled = true;
            if (terrainBuild != null) terrainBuild.Cancelled = true;
        }

        private void Invalidate()
        {
            geometryDirty = true;
            Ready = false;
            // Any running coverage job is cancelled and forgotten, so the next Step builds a fresh
            // one.
            if (coverage != null)
            {
                coverage.Cancelled = true;
                coverage = null;
            }
            overlay.InvalidateDraw(this);
        }

        /// <summary>
        /// Returns true only while a main-thread coverage job still has steps; otherwise it starts
        /// a job or waits on one and returns false.
        /// </summary>
        internal bool Step()
        {
            if (terrainDirty)
            {
                terrainDirty = false;
                surfaces.Clear();
                // Only overlapping, loaded surfaces are sampled. The chunk then waits until
                // AcceptTerrain clears terrainBuild.
                foreach (ProtectionTerrain terrain in overlay.Terrain)
                    if (Overlaps(terrain) && terrain.Loaded) surfaces.Add(terrain);
                terrainBuild = new ProtectionTerrainBuild(this, surfaces.ToArray());
                overlay.EnqueueGeometry(terrainBuild);
                return false;
            }
            if (terrainBuild != null) return false;
            if (geometryDirty && coverage == null)
            {
                shapes.Clear();
                // Any Native shape makes coverage run here through Step instead of going to
                // EnqueueGeometry.
                bool native = false;
                foreach (ProtectionSource source in Sources)
                    if (Overlaps(source.Shape))
                    {
                        shapes.Add(source.Shape);
                        native |= source.Shape.Kind == ProtectionShape.ShapeKind.Native;
                    }
                // Coverage uses the triangles from the most recently accepted terrain build.
                coverage = new ProtectionCoverage(this, shapes.ToArray(), terrainTriangles);
                mainThreadCoverage = native;
                if (!native)
                {
                    overlay.EnqueueGeometry(coverage);
                    return false;
                }
            }
            if (coverage != null)
            {
                if (!mainThreadCoverage) return false;
                if (coverage.Step()) return true;
                AcceptCoverage(coverage);
            }
            return false;
        }

        internal void AcceptTerrain(ProtectionTerrainBuild result)
        {
            // Results from replaced, cancelled or evicted jobs are ignored, and an error from the
            // current job is rethrown.
            if (terrainBuild != result || result.Cancelled || Disposed) return;
            if (result.Error != null) throw new InvalidOperationException("Spawn protection terrain sampling failed.", result.Error);
            terrainTriangles = result.Triangles;
            terrainBuild = null;
            // Requeuing the chunk lets its next Step build coverage on the new terrain.
            overlay.QueueChunk(this);
        }

        internal void AcceptCoverage(ProtectionCoverage result)
        {
            if (coverage != result || result.Cancelled || Disposed) return;
            if (result.Error != null) throw new InvalidOperationException("Spawn protection coverage construction failed.", result.Error);
            GroundVertices = result.Vertices;
            GroundIndices = result.Indices;
            Boundary = result.Boundary;
            MinimumHeight = result.MinimumHeight;
            MaximumHeight = result.MaximumHeight;
            coverage = null;
            // With geometryDirty false and coverage cleared, Step builds nothing more until the
            // next Invalidate.
            geometryDirty = false;
            Ready = true;
            overlay.ChunkReady(this);
        }
    }

    /// <summary>
    /// Pairs an EffectArea with the Collider found on it at construction; the constructor does not
    /// set Shape.
    /// </summary>
    internal sealed class ProtectionSource
    {
        internal readonly EffectArea Area;
        internal Collider Collider;
        internal ProtectionShape Shape;
        internal ProtectionSource(EffectArea area)
        {
            Area = area;
            Collider = area.GetComponent<Collider>();
        }
    }

}
