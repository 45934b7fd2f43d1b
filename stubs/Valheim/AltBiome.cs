// Stand-in for the game (assembly_valheim): a biome's alternative spawn list, and the list of them.
using System.Collections.Generic;

public class AltBiome
{
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public static class AltBiomeList
{
    public static List<AltBiome> m_altBiomes = new List<AltBiome>();
}
