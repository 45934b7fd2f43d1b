// Stand-in for the game (assembly_valheim): where save files live.
public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }
}
