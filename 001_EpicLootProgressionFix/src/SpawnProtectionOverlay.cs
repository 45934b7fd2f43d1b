/*
 * Shows, while the local player holds the hammer and toggles it with Control plus the configured
 * key, a tinted ground highlight and a striped border for player-base effect areas in a 160-unit
 * window around the player. Tick creates or destroys one shared instance, and Update turns input
 * into the Requested flag and spends about a quarter millisecond per frame in UpdateCache. Areas
 * and heightmaps feed per-chunk jobs on a background worker, and Process collects the results and
 * rebuilds a mesh. That mesh is uploaded in small batches into back-buffer meshes over several
 * frames and then swapped in by CommitMesh. Harmony patches on EffectArea queue area changes into
 * the same instance.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EpicLootProgressionFix;

internal sealed class SpawnProtectionOverlay : MonoBehaviour
{
    /// <summary>
    /// The single live overlay, which Tick sets and clears. The static hooks reach the instance
    /// through it and do nothing while it is null.
    /// </summary>
    private static SpawnProtectionOverlay instance;
    /// <summary>
    /// Side of the square view window in world units, twice Reach, so the window spans minimumX to
    /// minimumX + 159.
    /// </summary>
    internal const int Cells = 160;
    internal const int ChunkCells = 32;
    /// <summary>
    /// A 160-unit window that is not aligned to 32 touches up to six chunks per axis, so
    /// renderChunks is a 6 x 6 ring buffer indexed by coordinate modulo 6.
    /// </summary>
    internal const int RenderSide = 6;
    internal const float Reach = 80f;
    internal const float BorderHeight = 2f;
    internal const float GroundHighlightHeight = 0.2f;
    /// <summary>
    /// Validation and bounds recalculation are skipped on every upload, so CommitMesh must set
    /// bounds itself.
    /// </summary>
    private const MeshUpdateFlags UploadFlags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds;
    /// <summary>
    /// Bound once by reflection to the player's non-public TakeInput, and used to gate the toggle
    /// key on the game's own input check.
    /// </summary>
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    internal static readonly Color32 GroundVertexColor = new(255, 255, 255, 255);
    /// <summary>
    /// Vertex data uploaded to the ground meshes must match this position-plus-colour layout. The
    /// border layout adds one UV pair for the stripe texture.
    /// </summary>
    private static readonly VertexAttributeDescriptor[] GroundLayout = new[]
    {
        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4)
    };
    private static readonly VertexAttributeDescriptor[] BorderLayout = new[]
    {
        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
        new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2)
    };

    private Player owner;
    /// <summary>
    /// Whether the player has toggled the overlay on. It is cleared whenever the hammer is put away
    /// or the local player changes.
    /// </summary>
    internal bool Requested;
    internal MeshRenderer BorderRenderer, GroundRenderer;
    internal Mesh BorderMesh, GroundMesh;
    private Mesh borderBack, groundBack;
    private MeshFilter borderFilter, groundFilter;
    private Material groundTint, borderTint;
    private Texture2D borderStripes;
    /// <summary>
    /// contoursDirty starts true so the first mesh build recomputes contours, and RestartMesh and
    /// SetView raise it again later.
    /// </summary>
    private bool seeded, hasView, meshDirty, meshStarted, contoursDirty = true;
    private float nextMoveRefresh;
    /// <summary>
    /// auditIndex walks sources round-robin across frames. minimumX and minimumZ are the floored
    /// world corner of the current window.
    /// </summary>
    private int auditIndex, minimumX, minimumZ;
    private float minimumHeight, maximumHeight;
    private Vector3 cachedCenter;
    /// <summary>
    /// sourceLookup maps each area to its source, and sources keeps the same objects in a list for
    /// indexed auditing and iteration.
    /// </summary>
    private readonly Dictionary<EffectArea, ProtectionSource> sourceLookup = new();
    private readonly List<ProtectionSource> sources = new();
    private readonly Queue<EffectArea> sourceChanges = new();
    /// <summary>
    /// queuedSources keeps an area from entering sourceChanges twice before Process dequeues it.
    /// </summary>
    private readonly HashSet<EffectArea> queuedSources = new();
    private readonly List<ProtectionTerrain> terrain = new();
    private readonly Dictionary<Vector2Int, ProtectionChunk> chunks = new();
    private readonly Queue<ProtectionChunk> work = new();
    private readonly List<Vector2Int> removedChunks = new();
    /// <summary>
    /// Chunks drawn in the current window, stored at ring positions. previousRenderChunks is
    /// compared with it after a view move to detect a changed set.
    /// </summary>
    private readonly ProtectionChunk[] renderChunks = new ProtectionChunk[RenderSide * RenderSide];
    private readonly ProtectionChunk[] previousRenderChunks = new ProtectionChunk[RenderSide * RenderSide];
    private List<ProtectionGroundVertex> groundBuild = new();
    private List<int> groundIndexBuild = new();
    private List<ProtectionBorderVertex> borderBuild = new();
    private List<ProtectionBoundarySegment> mergedBoundary = new();
    private List<ProtectionDrawRange> drawRanges = new();
    private readonly ProtectionGeometryWorker geometryWorker = new();
    private ProtectionMeshBuild meshBuild;
    private int meshPhase, uploadPosition, visibleBorderIndices;
    /// <summary>
    /// Index-buffer capacity already allocated per mesh, read by EnsureMesh to decide when to grow.
    /// </summary>
    private readonly Dictionary<Mesh, int> indexCapacities = new();
    private ProtectionGroundVertex[] groundData = Array.Empty<ProtectionGroundVertex>();
    private ProtectionBorderVertex[] borderData = Array.Empty<ProtectionBorderVertex>();
    private int[] groundIndices = Array.Empty<int>(), borderIndices = Array.Empty<int>();
    /// <summary>
    /// All zeros: copying it over a chunk's index range turns those triangles into degenerate ones
    /// on vertex 0, which hides them.
    /// </summary>
    private readonly int[] zeroIndices = new int[2048];

    /// <summary>
    /// Compares the right-hand item's shared name with the hammer token. A null, dead player or
    /// empty hand yields false.
    /// </summary>
    private static bool HoldingHammer(Player player) => player != null && !player.IsDead() && GameFields.RightItem(player)?.m_shared.m_name == "$item_hammer";
    internal static bool ShortcutHeld(Player player) => HoldingHammer(player) && Input.GetKey(Plugin.SpawnProtectionToggleKey.Value) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

    /// <summary>
    /// Keeps exactly one overlay alive while a local player exists on a non-dedicated game
    /// instance. It destroys the overlay as soon as any of those conditions stops holding.
    /// </summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || ZNet.instance.IsDedicated())
        {
            if (instance != null) Destroy(instance.gameObject);
            instance = null;
            return;
        }
        if (instance == null) { instance = new GameObject("Spawn protection overlay").AddComponent<SpawnProtectionOverlay>(); instance.owner = player; }
    }

    /// <summary>
    /// Builds front and back meshes for ground and border. The border renders on this object, and
    /// the ground renders on a child with its own filter, so the two materials draw separately.
    /// </summary>
    private void Awake()
    {
        GroundMesh = CreateMesh("Spawn protection protected ground");
        BorderMesh = CreateMesh("Spawn protection striped border");
        groundBack = CreateMesh("Spawn protection ground back buffer");
        borderBack = CreateMesh("Spawn protection border back buffer");
        groundTint = new Material(Shader.Find("Sprites/Default")) { name = "Spawn protection orange ground", color = Color.white };
        borderStripes = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Spawn protection diagonal stripes", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        borderTint = new Material(groundTint) { name = "Spawn protection striped border", mainTexture = borderStripes };
        ApplyColors(null, EventArgs.Empty);
        // Colour changes in the config rebuild the tint and texture at once. OnDestroy removes
        // these handlers.
        foreach (ConfigEntry<Color> entry in new[] { Plugin.SpawnProtectionGroundColor, Plugin.SpawnProtectionStripeColor, Plugin.SpawnProtectionStripeShadowColor }) entry.SettingChanged += ApplyColors;
        borderFilter = gameObject.AddComponent<MeshFilter>(); borderFilter.sharedMesh = BorderMesh;
        BorderRenderer = gameObject.AddComponent<MeshRenderer>(); BorderRenderer.sharedMaterial = borderTint;
        GameObject highlight = new("Protected ground highlight"); highlight.transform.SetParent(transform, false);
        groundFilter = highlight.AddComponent<MeshFilter>(); groundFilter.sharedMesh = GroundMesh;
        GroundRenderer = highlight.AddComponent<MeshRenderer>(); GroundRenderer.sharedMaterial = groundTint;
        foreach (MeshRenderer renderer in new[] { BorderRenderer, GroundRenderer })
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Both renderers start hidden, and Update enables them only while the overlay is
            // requested.
            renderer.receiveShadows = false; renderer.enabled = false;
        }
    }

    private void ApplyColors(object sender, EventArgs arguments)
    {
        groundTint.color = Plugin.SpawnProtectionGroundColor.Value;
        Color stripe = Plugin.SpawnProtectionStripeColor.Value, shadow = Plugin.SpawnProtectionStripeShadowColor.Value;
        Color[] pixels = new Color[64 * 64];
        // Diagonal bands with a 64-pixel period, stripe colour for the first half and shadow for
        // the second. For example (10,20) gives 30, stripe; (20,20) gives 40, shadow; (40,30)
        // wraps to 6, stripe.
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = (x + y) % 64 < ChunkCells ? stripe : shadow;
        borderStripes.SetPixels(pixels); borderStripes.Apply();
    }

    private static Mesh CreateMesh(string name)
    {
        // 32-bit indices let a mesh exceed 65,535 vertices, and MarkDynamic suits buffers that are
        // rewritten often.
        Mesh mesh = new() { name = name, indexFormat = IndexFormat.UInt32, subMeshCount = 1 };
        mesh.MarkDynamic();
        return mesh;
    }

    /// <summary>
    /// Stops the worker and destroys the meshes, materials and texture this component created,
    /// since Unity does not free them with the GameObject.
    /// </summary>
    private void OnDestroy()
    {
        foreach (ConfigEntry<Color> entry in new[] { Plugin.SpawnProtectionGroundColor, Plugin.SpawnProtectionStripeColor, Plugin.SpawnProtectionStripeShadowColor }) entry.SettingChanged -= ApplyColors;
        geometryWorker.Stop();
        Destroy(GroundMesh); Destroy(BorderMesh); Destroy(groundBack); Destroy(borderBack);
        Destroy(groundTint); Destroy(borderTint); Destroy(borderStripes);
    }

    /// <summary>
    /// Runs once on the first requested frame. It queues every existing player-base area and
    /// registers every loaded non-distant heightmap, and the Harmony hooks and TerrainChanged keep
    /// both lists current after that.
    /// </summary>
    private void Seed()
    {
        if (seeded) return;
        seeded = true;
        foreach (EffectArea area in EffectArea.GetAllAreas()) if ((area.m_type & EffectArea.Type.PlayerBase) != 0) QueueSource(area);
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps()) if (!heightmap.IsDistantLod) terrain.Add(new ProtectionTerrain(heightmap));
    }

    private void Update()
    {
        // The frame budget is measured from here, so input handling counts against it too.
        long tickStart = Stopwatch.GetTimestamp();
        Player player = Player.m_localPlayer;
        if (player != owner) { owner = player; Requested = false; }
        bool hammer = HoldingHammer(player);
        // Toggling needs the key to go down this frame while ShortcutHeld confirms Control and the
        // hammer, and TakeInput must accept. Putting the hammer away forces the overlay off.
        if (!hammer) Requested = false;
        else if (Input.GetKeyDown(Plugin.SpawnProtectionToggleKey.Value) && ShortcutHeld(player) && TakeInput(player)) Requested = !Requested;
        bool visible = Requested && hammer;
        if (BorderRenderer.enabled != visible) BorderRenderer.enabled = visible;
        if (GroundRenderer.enabled != visible) GroundRenderer.enabled = visible;
        // Requested is only still true when HoldingHammer passed, so player is non-null below.
        if (!Requested) return;
        // Frequency / 4000 ticks is 0.25 ms. With a 10 MHz timer that is 2,500 ticks.
        UpdateCache(player.transform.position, tickStart + Stopwatch.Frequency / 4_000L);
    }

    private void UpdateCache(Vector3 position, long deadline)
    {
        Seed();
        // The first call always sets the view. After that it moves only when no mesh build is
        // pending, at least a second has passed since the last move, and the player has shifted
        // one unit or more on x or z.
        if (!hasView || !meshDirty && Time.unscaledTime >= nextMoveRefresh && (Mathf.Abs(position.x - cachedCenter.x) >= 1f || Mathf.Abs(position.z - cachedCenter.z) >= 1f)) SetView(position);
        // This re-captures roughly every source once per second, clamped to 1..8 per frame. For
        // example, 30 sources at 0.016 s gives ceil(0.48) = 1, and 600 sources gives 10, capped to
        // 8.
        int audit = Math.Min(8, Math.Max(1, Mathf.CeilToInt(sources.Count * Time.unscaledDeltaTime)));
        for (int step = 0; step < audit && sources.Count > 0; step++)
        {
            if (auditIndex >= sources.Count) auditIndex = 0;
            Capture(sources[auditIndex++].Area);
        }
        Process(deadline);
    }

    /// <summary>
    /// The plain reference null check admits destroyed Unity objects, so a destroyed area still
    /// reaches Capture, where it is removed.
    /// </summary>
    private void QueueSource(EffectArea area) { if (area is not null && queuedSources.Add(area)) sourceChanges.Enqueue(area); }
    internal static void AreaChanged(EffectArea area) { if (instance != null) instance.QueueSource(area); }
    /// <summary>
    /// Re-captures the area immediately instead of queuing it, so a collider change updates the
    /// shape on the same call.
    /// </summary>
    internal static void ColliderChanged(Collider collider)
    {
        if (instance == null || collider == null) return;
        EffectArea area = collider.GetComponent<EffectArea>();
        if (area != null) instance.Capture(area);
    }

    /// <summary>
    /// Creates a source only for a live player-base area. It then refreshes its shape and queues
    /// every chunk touched by either the old or the new shape, or already holding the source,
    /// handing each chunk the old shape as well.
    /// </summary>
    private void Capture(EffectArea area)
    {
        if (!sourceLookup.TryGetValue(area, out ProtectionSource source))
        {
            if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) return;
            source = new ProtectionSource(area); sourceLookup.Add(area, source); sources.Add(source);
        }
        // The collider is looked up once and cached on the source.
        if (area != null && source.Collider == null) source.Collider = area.GetComponent<Collider>();
        ProtectionShape shape = ProtectionShape.Capture(area, source.Collider);
        if (!shape.Equals(source.Shape))
        {
            ProtectionShape old = source.Shape; source.Shape = shape;
            foreach (ProtectionChunk chunk in chunks.Values) if (chunk.Overlaps(old) || chunk.Overlaps(shape) || chunk.Sources.Contains(source)) { chunk.Queue(source, old); QueueChunk(chunk); }
        }
        // A destroyed area (Unity null) is dropped only after its last shape change has been
        // queued to the chunks.
        if (area == null) { sourceLookup.Remove(area); sources.Remove(source); }
    }

    /// <summary>
    /// Linear scan over every source's current shape. It returns false when there are no sources.
    /// </summary>
    internal bool Contains(Vector3 point)
    {
        foreach (ProtectionSource source in sources) if (source.Shape.Contains(point)) return true;
        return false;
    }

    /// <summary>
    /// Jobs posted here come back through geometryWorker.TryCompleted in Process.
    /// </summary>
    internal void EnqueueGeometry(ProtectionGeometryJob job) => geometryWorker.Enqueue(job);

    internal IEnumerable<ProtectionTerrain> Terrain => terrain;

    /// <summary>
    /// Ignored before Seed, which reads all heightmaps itself. Only the first matching entry is
    /// replaced, and the old one is flagged unloaded before it is dropped.
    /// </summary>
    internal static void TerrainChanged(Heightmap heightmap, bool removed = false)
    {
        if (instance == null || !instance.seeded) return;
        ProtectionTerrain old = null;
        for (int index = 0; index < instance.terrain.Count; index++)
        {
            if (instance.terrain[index].Heightmap != heightmap) continue;
            old = instance.terrain[index]; old.Loaded = false; instance.terrain.RemoveAt(index);
            break;
        }
        ProtectionTerrain current = null;
        if (!removed && heightmap != null && !heightmap.IsDistantLod) { current = new ProtectionTerrain(heightmap); instance.terrain.Add(current); }
        // Chunks overlapping either the old or the new footprint lose their cached terrain and are
        // re-queued.
        foreach (ProtectionChunk chunk in instance.chunks.Values) if (chunk.Overlaps(old) || chunk.Overlaps(current)) { chunk.InvalidateTerrain(); instance.QueueChunk(chunk); }
    }

    private void SetView(Vector3 center)
    {
        // The window's corner is the floored position minus Reach. For example x = 100.7 gives
        // minimumX = 20, covering 20..179.
        cachedCenter = center; minimumX = Mathf.FloorToInt(center.x) - (int)Reach; minimumZ = Mathf.FloorToInt(center.z) - (int)Reach; hasView = true; nextMoveRefresh = Time.unscaledTime + 1f;
        // Float division with FloorToInt rounds negative coordinates down, where integer division
        // would round toward zero. The loaded range keeps a one-chunk margin: minimumX = 20 gives
        // chunks -1 to 6.
        int firstX = Mathf.FloorToInt((minimumX - ChunkCells) / (float)ChunkCells), firstZ = Mathf.FloorToInt((minimumZ - ChunkCells) / (float)ChunkCells);
        int lastX = Mathf.FloorToInt((minimumX + Cells + ChunkCells - 1) / (float)ChunkCells), lastZ = Mathf.FloorToInt((minimumZ + Cells + ChunkCells - 1) / (float)ChunkCells);
        removedChunks.Clear();
        foreach (KeyValuePair<Vector2Int, ProtectionChunk> pair in chunks)
        {
            if (pair.Key.x >= firstX && pair.Key.x <= lastX && pair.Key.y >= firstZ && pair.Key.y <= lastZ) continue;
            removedChunks.Add(pair.Key);
        }
        // Evicted chunks have their drawn triangles hidden before removal, so the visible mesh
        // shows no stale area.
        foreach (Vector2Int key in removedChunks) { ProtectionChunk old = chunks[key]; old.Evict(); InvalidateDraw(old); chunks.Remove(key); }
        for (int z = firstZ; z <= lastZ; z++) for (int x = firstX; x <= lastX; x++)
        {
            Vector2Int key = new(x, z);
            if (!chunks.ContainsKey(key))
            {
                ProtectionChunk chunk = new(this, key); chunks.Add(key, chunk);
                // A new chunk receives every source it overlaps, with default as the old shape.
                foreach (ProtectionSource source in sources) if (chunk.Overlaps(source.Shape)) chunk.Queue(source, default);
                QueueChunk(chunk);
            }
        }
        Array.Copy(renderChunks, previousRenderChunks, renderChunks.Length);
        Array.Clear(renderChunks, 0, renderChunks.Length);
        int renderFirstX = Mathf.FloorToInt(minimumX / (float)ChunkCells), renderFirstZ = Mathf.FloorToInt(minimumZ / (float)ChunkCells);
        // For minimumX = 20 the drawn chunks run from 0 to floor(179 / 32) = 5, which lies inside
        // the loaded range, so the lookup below always finds the key.
        int renderLastX = Mathf.FloorToInt((minimumX + Cells - 1) / (float)ChunkCells), renderLastZ = Mathf.FloorToInt((minimumZ + Cells - 1) / (float)ChunkCells);
        // Positive modulo places chunk x = -1 at slot 5. Six consecutive chunks never share a
        // slot.
        for (int z = renderFirstZ; z <= renderLastZ; z++) for (int x = renderFirstX; x <= renderLastX; x++) renderChunks[(z % RenderSide + RenderSide) % RenderSide * RenderSide + (x % RenderSide + RenderSide) % RenderSide] = chunks[new Vector2Int(x, z)];
        for (int i = 0; i < renderChunks.Length; i++) if (renderChunks[i] != previousRenderChunks[i]) contoursDirty = true;
        // This rebuild raises contours only if the drawn chunk set changed above.
        RestartMesh(false);
    }

    /// <summary>
    /// The Queued flag keeps a chunk in the work queue at most once, and disposed chunks are never
    /// queued.
    /// </summary>
    internal void QueueChunk(ProtectionChunk chunk) { if (!chunk.Queued && !chunk.Disposed) { chunk.Queued = true; work.Enqueue(chunk); } }
    /// <summary>
    /// Hides a chunk's triangles in the visible ground mesh immediately by zeroing its index range
    /// in 2048-entry blocks. For example, 5000 indices are cleared as 2048, 2048 and 904. The
    /// border has no per-chunk ranges, so it is hidden whole by an empty submesh until the next
    /// commit.
    /// </summary>
    internal void InvalidateDraw(ProtectionChunk chunk)
    {
        if (chunk.DrawCount == 0 && !IsRendered(chunk)) return;
        for (int written = 0; written < chunk.DrawCount; written += zeroIndices.Length) GroundMesh.SetIndexBufferData(zeroIndices, 0, chunk.DrawStart + written, Math.Min(zeroIndices.Length, chunk.DrawCount - written), UploadFlags);
        chunk.DrawCount = 0;
        if (visibleBorderIndices > 0) { BorderMesh.SetSubMesh(0, new SubMeshDescriptor(0, 0, MeshTopology.Triangles), UploadFlags); visibleBorderIndices = 0; }
        RestartMesh(true);
    }

    private bool IsRendered(ProtectionChunk chunk)
    {
        foreach (ProtectionChunk rendered in renderChunks) if (ReferenceEquals(rendered, chunk)) return true;
        return false;
    }

    internal void ChunkReady(ProtectionChunk chunk) { if (IsRendered(chunk)) RestartMesh(true); }
    /// <summary>
    /// Cancels the build in flight by flag and by dropping the reference, so Process discards its
    /// result when it arrives. The next StepMesh then starts a fresh build.
    /// </summary>
    internal void RestartMesh(bool contoursChanged = true)
    {
        if (meshBuild != null) { meshBuild.Cancelled = true; meshBuild = null; }
        meshDirty = true; meshStarted = false; contoursDirty |= contoursChanged;
    }

    private void Process(long deadline)
    {
        // Dequeuing also frees the dedupe entry, so a later change to the same area can be queued
        // again.
        while (sourceChanges.Count > 0 && Stopwatch.GetTimestamp() < deadline) { EffectArea area = sourceChanges.Dequeue(); queuedSources.Remove(area); Capture(area); }
        // Each pass first handles a completed job, then a chunk step. The mesh advances only once
        // the worker has nothing pending and the chunk queue is empty, and the loop stops at the
        // deadline or when idle.
        while (Stopwatch.GetTimestamp() < deadline)
        {
            if (geometryWorker.TryCompleted(out ProtectionGeometryJob job))
            {
                if (job is ProtectionCoverage coverage) coverage.Chunk.AcceptCoverage(coverage);
                else if (job is ProtectionTerrainBuild terrainBuild) terrainBuild.Chunk.AcceptTerrain(terrainBuild);
                else
                {
                    ProtectionMeshBuild build = (ProtectionMeshBuild)job;
                    // Results from cancelled or superseded builds are ignored. Phase 4 starts the
                    // batched upload.
                    if (ReferenceEquals(build, meshBuild) && !build.Cancelled)
                    {
                        // A build error is rethrown here, so it surfaces from Update on the main
                        // thread.
                        if (build.Error != null) throw new InvalidOperationException("Spawn protection mesh construction failed.", build.Error);
                        groundBuild = build.GroundVertices; groundIndexBuild = build.GroundIndices; borderBuild = build.BorderVertices; drawRanges = build.DrawRanges; mergedBoundary = build.Boundary;
                        minimumHeight = build.MinimumHeight; maximumHeight = build.MaximumHeight; meshBuild = null; contoursDirty = false; meshPhase = 4; uploadPosition = 0;
                    }
                }
            }
            else if (work.Count > 0) { ProtectionChunk chunk = work.Dequeue(); chunk.Queued = false; if (!chunk.Disposed && chunk.Step()) QueueChunk(chunk); }
            else if (geometryWorker.Pending == 0 && meshDirty) StepMesh();
            else break;
        }
    }

    /// <summary>
    /// Advances the mesh state machine by one bounded step per call. The steps are: start the
    /// build, size the back buffers at phase 4, upload ground at 5, border vertices at 6, border
    /// indices at 7, then commit.
    /// </summary>
    private void StepMesh()
    {
        if (!meshStarted) { meshStarted = true; meshBuild = new ProtectionMeshBuild(renderChunks, terrain.ToArray(), minimumX, minimumZ, mergedBoundary, contoursDirty); geometryWorker.Enqueue(meshBuild); return; }
        if (meshPhase == 4) { EnsureMesh(groundBack, false, groundBuild.Count, groundIndexBuild.Count); EnsureMesh(borderBack, true, borderBuild.Count, borderBuild.Count / 4 * 6); EnsureArrays(); meshPhase = 5; uploadPosition = 0; return; }
        if (meshPhase == 5)
        {
            // Ground vertices and indices share one position. For example, 3000 vertices and 4500
            // indices upload as 2048/2048, then 952/2048, then 0/404, ending at 4500.
            int groundCount = Math.Min(2048, Math.Max(0, groundBuild.Count - uploadPosition)), indexCount = Math.Min(2048, Math.Max(0, groundIndexBuild.Count - uploadPosition));
            if (groundCount > 0) { groundBuild.CopyTo(uploadPosition, groundData, uploadPosition, groundCount); groundBack.SetVertexBufferData(groundData, uploadPosition, uploadPosition, groundCount, 0, UploadFlags); }
            if (indexCount > 0) { groundIndexBuild.CopyTo(uploadPosition, groundIndices, uploadPosition, indexCount); groundBack.SetIndexBufferData(groundIndices, uploadPosition, uploadPosition, indexCount, UploadFlags); }
            uploadPosition += Math.Max(groundCount, indexCount);
            // Empty geometry passes straight through, because 0 equals the maximum of two zero
            // counts. Phases 6 and 7 behave the same way.
            if (uploadPosition == Math.Max(groundBuild.Count, groundIndexBuild.Count)) { meshPhase = 6; uploadPosition = 0; }
            return;
        }
        if (meshPhase == 6)
        {
            int count = Math.Min(2048, borderBuild.Count - uploadPosition);
            if (count > 0) { borderBuild.CopyTo(uploadPosition, borderData, uploadPosition, count); borderBack.SetVertexBufferData(borderData, uploadPosition, uploadPosition, count, 0, UploadFlags); uploadPosition += count; }
            if (uploadPosition == borderBuild.Count) { meshPhase = 7; uploadPosition = 0; }
            return;
        }
        if (meshPhase == 7)
        {
            // Border indices come straight from the prebuilt quad pattern, six per four vertices,
            // in batches of 4096.
            int required = borderBuild.Count / 4 * 6, count = Math.Min(4096, required - uploadPosition);
            if (count > 0) { borderBack.SetIndexBufferData(borderIndices, uploadPosition, uploadPosition, count, UploadFlags); uploadPosition += count; }
            if (uploadPosition == required) meshPhase = 8;
            return;
        }
        CommitMesh();
    }

    /// <summary>
    /// Buffers grow only when too small, to the next power of two of at least 64, and never shrink.
    /// For example, 3000 vertices become 4096.
    /// </summary>
    private void EnsureMesh(Mesh mesh, bool border, int vertices, int indices)
    {
        if (border) { if (vertices > mesh.vertexCount) mesh.SetVertexBufferParams(Mathf.NextPowerOfTwo(Mathf.Max(64, vertices)), BorderLayout); }
        else if (vertices > mesh.vertexCount) mesh.SetVertexBufferParams(Mathf.NextPowerOfTwo(Mathf.Max(64, vertices)), GroundLayout);
        indexCapacities.TryGetValue(mesh, out int capacity);
        if (indices > capacity) { capacity = Mathf.NextPowerOfTwo(Mathf.Max(64, indices)); mesh.SetIndexBufferParams(capacity, IndexFormat.UInt32); indexCapacities[mesh] = capacity; }
    }
    private void EnsureArrays()
    {
        // Staging arrays also grow to powers of two and are reused across builds.
        if (groundData.Length < groundBuild.Count) Array.Resize(ref groundData, Mathf.NextPowerOfTwo(groundBuild.Count));
        if (borderData.Length < borderBuild.Count) Array.Resize(ref borderData, Mathf.NextPowerOfTwo(borderBuild.Count));
        if (groundIndices.Length < groundIndexBuild.Count) Array.Resize(ref groundIndices, Mathf.NextPowerOfTwo(groundIndexBuild.Count));
        int borderIndexCount = borderBuild.Count / 4 * 6;
        if (borderIndices.Length < borderIndexCount)
        {
            int previousQuads = borderIndices.Length / 6;
            Array.Resize(ref borderIndices, Mathf.NextPowerOfTwo(borderIndexCount));
            // Only newly added quads are filled. Quad q uses vertices 4q..4q+3 as triangles
            // (0,2,1) and (1,2,3), so quad 1 is 4,6,5,5,6,7. The pattern never depends on mesh
            // content.
            for (int quad = previousQuads; quad < borderIndices.Length / 6; quad++) { int offset = quad * 6, vertex = quad * 4; borderIndices[offset] = vertex; borderIndices[offset + 1] = vertex + 2; borderIndices[offset + 2] = vertex + 1; borderIndices[offset + 3] = vertex + 1; borderIndices[offset + 4] = vertex + 2; borderIndices[offset + 5] = vertex + 3; }
        }
    }
    private void CommitMesh()
    {
        float minHeight = minimumHeight, maxHeight = maximumHeight;
        // An infinite minimum is treated as no heights, and the player's height is used instead.
        if (float.IsInfinity(minHeight)) minHeight = maxHeight = cachedCenter.y;
        // Centred on the window, spanning min to max height plus the border and one extra unit.
        // For example, heights 30 and 40 give centre y 36 and size 13.
        Bounds renderBounds = new(new Vector3(minimumX + Reach, (minHeight + maxHeight + BorderHeight) * .5f, minimumZ + Reach), new Vector3(160f, maxHeight - minHeight + BorderHeight + 1f, 160f));
        groundBack.bounds = borderBack.bounds = renderBounds;
        int borderIndexCount = borderBuild.Count / 4 * 6;
        groundBack.SetSubMesh(0, new SubMeshDescriptor(0, groundIndexBuild.Count, MeshTopology.Triangles) { bounds = renderBounds, vertexCount = groundBuild.Count }, UploadFlags);
        borderBack.SetSubMesh(0, new SubMeshDescriptor(0, borderIndexCount, MeshTopology.Triangles) { bounds = renderBounds, vertexCount = borderBuild.Count }, UploadFlags);
        // The filled back buffers become the visible meshes, and the old visible pair becomes the
        // back buffers for the next build.
        Mesh swap = GroundMesh; GroundMesh = groundBack; groundBack = swap; swap = BorderMesh; BorderMesh = borderBack; borderBack = swap;
        groundFilter.sharedMesh = GroundMesh; borderFilter.sharedMesh = BorderMesh;
        // Every chunk's range is reset before the new ranges are applied, so InvalidateDraw clears
        // only index ranges in the mesh now shown.
        foreach (ProtectionChunk chunk in chunks.Values) chunk.DrawCount = 0;
        foreach (ProtectionDrawRange range in drawRanges) { range.Chunk.DrawStart = range.Start; range.Chunk.DrawCount = range.Count; }
        visibleBorderIndices = borderIndexCount; meshDirty = false;
    }
}

[HarmonyPatch(typeof(EffectArea), "Awake")] internal static class SpawnProtectionAreaCreation
{
    /// <summary>
    /// A newly awoken area is queued, and Capture decides whether it is a player-base source.
    /// </summary>
    private static void Postfix(EffectArea __instance) => SpawnProtectionOverlay.AreaChanged(__instance);
}

[HarmonyPatch(typeof(EffectArea), "OnDestroy")] internal static class SpawnProtectionAreaRemoval
{
    /// <summary>
    /// Runs before the area's own OnDestroy body. By the time Process handles it, the area is
    /// Unity-null and Capture removes it.
    /// </summary>
    private static void Prefix(EffectArea __instance) => SpawnProtectionOverlay.AreaChanged(__instance);
}

[HarmonyPatch(typeof(EffectArea), "OnEnable")] internal static class SpawnProtectionAreaEnablement
{
    /// <summary>
    /// A re-enabled area is queued again so its shape is recaptured.
    /// </summary>
    private static void Postfix(EffectArea __instance) => SpawnProtectionOverlay.AreaChanged(__instance);
}
