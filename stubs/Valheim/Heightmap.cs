// Stand-in for the game (assembly_valheim): a terrain tile with its heights, biomes and paint.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    /// <summary>
    /// Only Median is defined here; the game's enum also has Edge = 1 and Everything = 3.
    /// </summary>
    public enum BiomeArea
    {
        Median = 2
    }

    private static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 32;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public float m_cultivationMask;
    public bool m_isLava;
    public List<float> m_heights = new List<float>();
    private int m_pokes;
    private int m_paintPokes;

    public bool IsDistantLod { get; set; }

    private void OnEnable() => s_heightmaps.Add(this);

    private void OnDisable() => s_heightmaps.Remove(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static void ForceGenerateAll()
    {
        foreach (Heightmap heightmap in s_heightmaps) heightmap.Regenerate();
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(heightmap => heightmap.IsPointInside(point));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) =>
        heightmaps.AddRange(s_heightmaps.FindAll(heightmap => heightmap.IsPointInside(point, radius)));

    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.GetBiome(point) ?? Biome.None;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 center = transform.position;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }

    /// <summary>
    /// Returns the tile's single m_biome whatever the point, where the game reads the biome at the
    /// point, so one tile can span several biomes.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public float GetCultivationMask(Vector3 point) => m_cultivationMask;

    public bool IsCultivated(Vector3 worldPoint) => m_cultivationMask > 0.5f;

    public bool IsLava(Vector3 worldPoint, float lavaValue = 0.6f) => m_isLava;

    public float GetLodHideDistance() => 1000f;

    public void Poke(int delayed, bool paintOnly)
    {
        // A paint-only refresh redraws the paint and leaves the heights and collision alone.
        if (paintOnly)
        {
            m_paintPokes++;
            return;
        }
        m_pokes++;
        if (delayed == 0) Regenerate();
    }

    public void Regenerate() => RebuildCollisionMesh();

    private void RebuildCollisionMesh() => m_pokes = 0;
}
