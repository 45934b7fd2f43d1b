// Stand-in for the game (assembly_valheim): the weather choices of one biome.
using System.Collections.Generic;

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new();
}
