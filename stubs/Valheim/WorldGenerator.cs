// Stand-in for the game (assembly_valheim): the world's seed, biomes and base heights.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public int m_seed;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_height = 31f;

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// Ignores the position here, while the game derives biomes from world noise.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public float GetHeight(float wx, float wy) => m_height;

    public static double GetAshlandsOceanGradient(Vector3 pos) => instance?.GetBiome(pos) == Heightmap.Biome.AshLands ? 1.0 : -1.0;
}
