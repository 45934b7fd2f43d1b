// Stand-in for the game (assembly_valheim): a dungeon generator; it places its rooms from the room database, each room at an open doorway.
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes = Room.Theme.Crypt;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    private Room[] m_loadedRooms;
    private readonly List<RoomConnection> m_openConnections = new List<RoomConnection>();

    public void Awake() => m_loadedRooms = GetComponentsInChildren<Room>();

    public void OnDestroy() => m_loadedRooms = null;

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        // Each enabled room of the dungeon's themes is placed once: the first at the generator,
        // each next one at the oldest doorway still open.
        m_openConnections.Clear();
        foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
        {
            if (!room.m_enabled || (room.m_theme & m_themes) == 0) continue;
            RoomConnection from = m_openConnections.Count > 0 ? m_openConnections[0] : null;
            PlaceRoom(room, from ? from.transform.position : transform.position, transform.rotation, from, mode);
        }
        m_loadedRooms = GetComponentsInChildren<Room>();
    }

    private void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        room.m_prefab.Load();
        GameObject prefab = room.m_prefab.Asset;
        foreach (RandomSpawn spawn in Utils.GetEnabledComponentsInChildren<RandomSpawn>(prefab))
        {
            spawn.Prepare();
        }
        // The room's network objects go into the world; a visiting client gets them from their saved ZDOs.
        foreach (ZNetView view in Utils.GetEnabledComponentsInChildren<ZNetView>(prefab))
        {
            if (mode != ZoneSystem.SpawnMode.Client) Instantiate(view.gameObject, pos + rot * view.transform.position, rot * view.transform.rotation);
        }
        // The room itself stands under the generator, without the network objects placed above.
        ZNetView.m_forceDisableInit = true;
        GameObject placed = Instantiate(prefab, transform);
        ZNetView.m_forceDisableInit = false;
        placed.name = prefab.name;
        placed.transform.SetPositionAndRotation(pos, rot);
        foreach (ZNetView view in placed.GetComponentsInChildren<ZNetView>(true))
        {
            if (view.gameObject != placed) DestroyImmediate(view.gameObject);
        }
        // Its doorways stay open for the next rooms; the one it was placed at is now closed.
        m_openConnections.Remove(fromConnection);
        m_openConnections.AddRange(Utils.GetEnabledComponentsInChildren<RoomConnection>(placed));
        room.m_prefab.Release();
    }
}
