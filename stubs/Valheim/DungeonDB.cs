// Stand-in for the game (assembly_valheim): the database of dungeon rooms.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// Nothing fills m_roomByHash, so GetRoom gives null, unlike the game, which maps its rooms.
/// </summary>
public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public Room.Theme m_theme;
        public bool m_enabled = true;
    }

    public static DungeonDB instance;

    public List<RoomData> m_rooms = new List<RoomData>();
    private readonly Dictionary<int, RoomData> m_roomByHash = new Dictionary<int, RoomData>();

    private void Awake()
    {
        instance = this;
    }

    public static List<RoomData> GetRooms()
    {
        return instance != null ? instance.m_rooms : new List<RoomData>();
    }

    public RoomData GetRoom(int hash)
    {
        return m_roomByHash.TryGetValue(hash, out RoomData room) ? room : null;
    }

    public bool SkipSaving()
    {
        return false;
    }
}
