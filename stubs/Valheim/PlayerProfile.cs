// Stand-in for the game (assembly_valheim): a player's saved profile.
using System.Collections.Generic;

/// <summary>
/// Holds a player's name, id, worlds, player data and stats, and serialises them into memory on
/// save.
/// </summary>
public class PlayerProfile
{
    public class WorldPlayerData
    {
    }

    public class PlayerStats
    {
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public List<Dictionary<string, float>> m_enemyStats = new List<Dictionary<string, float>> { new Dictionary<string, float>() };
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

        public float this[PlayerStatType type]
        {
            get => m_stats.TryGetValue(type, out float value) ? value : 0f;
            set => m_stats[type] = value;
        }
    }

    public byte[] m_playerData;
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public string m_playerName = "";
    public long m_playerID;
    private byte[] m_saved;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public float GetStat(PlayerStatType type, DifficultyRequirement difficulty) => m_playerStats[(int)difficulty][type];

    /// <summary>
    /// Reads nothing and only reports whether a filename was set, unlike the game, which loads the
    /// profile file.
    /// </summary>
    public bool Load()
    {
        return m_filename != null;
    }

    public bool Save()
    {
        // Keeps the package bytes in memory rather than writing a file.
        if (m_filename == null) return false;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_worldData.Count);
        foreach (long world in m_worldData.Keys) pkg.Write(world);
        pkg.Write(m_playerData ?? new byte[0]);
        pkg.Write(m_playerStats[0].m_stats.Count);
        foreach (KeyValuePair<PlayerStatType, float> stat in m_playerStats[0].m_stats)
        {
            pkg.Write((int)stat.Key);
            pkg.Write(stat.Value);
        }
        m_saved = pkg.GetArray();
        return true;
    }

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    // The profile as its last save wrote it (name, id, played worlds, player data, statistics), or null before any save.
    public ZPackage LoadPlayerDataFromDisk()
    {
        return m_saved != null ? new ZPackage(m_saved) : null;
    }

    public void IncrementStatItemCraft(string item, float amount, bool cheated)
    {
        if (!cheated)
        {
            m_playerStats[0].m_itemCraftStats.TryGetValue(item, out float count);
            m_playerStats[0].m_itemCraftStats[item] = count + amount;
        }
    }
}
