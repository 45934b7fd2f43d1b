// Stand-in for the game (assembly_valheim): the biome a weather lookup is for.
public struct BiomeSector
{
    public Heightmap.Biome Biome;
}
