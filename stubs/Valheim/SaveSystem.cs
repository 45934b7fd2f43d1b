// Stand-in for the game (assembly_valheim): where saves go and how often they were written.
using System.IO;

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static uint s_saveNumber;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;

    public static uint GetSaveNumber() => s_saveNumber;

    public static string GetCharacterFolderPath(FileHelpers.FileSource fileSource)
    {
        string path = Path.Combine(Utils.GetSaveDataPath(fileSource), "characters");
        Directory.CreateDirectory(path);
        return path;
    }
}
