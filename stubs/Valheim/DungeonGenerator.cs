// Stand-in for the game (assembly_valheim): a dungeon generator; its rooms are the Room children already in place.
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes = Room.Theme.Crypt;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    private Room[] m_loadedRooms;

    public void Awake() => m_loadedRooms = GetComponentsInChildren<Room>();

    public void OnDestroy() => m_loadedRooms = null;

    public void Generate(ZoneSystem.SpawnMode mode) => m_loadedRooms = GetComponentsInChildren<Room>();

    private void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        room.m_prefab.Load();
        GameObject prefab = room.m_prefab.Asset;
        foreach (RandomSpawn spawn in Utils.GetEnabledComponentsInChildren<RandomSpawn>(prefab))
        {
            spawn.Prepare();
        }
        // The room's network objects go into the world, its doorways under the generator.
        foreach (ZNetView view in Utils.GetEnabledComponentsInChildren<ZNetView>(prefab))
        {
            Instantiate(view.gameObject, pos + rot * view.transform.position, rot * view.transform.rotation);
        }
        foreach (RoomConnection connection in Utils.GetEnabledComponentsInChildren<RoomConnection>(prefab))
        {
            Instantiate(connection, transform).transform.position = pos + rot * connection.transform.position;
        }
        room.m_prefab.Release();
    }
}
