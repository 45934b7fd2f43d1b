// Stand-in for the game (assembly_valheim): world zones, global keys and locations.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 10f;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public float m_zoneTTL = 4f;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new();
    private readonly HashSet<string> m_globalKeys = new();
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new();
    private readonly Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    private readonly HashSet<Vector2s> m_generatedZones = new();
    private SimulationDistance m_simulationDistance = SimulationDistance.GetSimulationDistance(4);
    private readonly List<Vector2s> m_tempExpired = new();
    private bool m_skipSaving;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!ZNet.instance) return;
        m_simulationDistance = ZNet.instance.GetSyncedSimulationDistance();
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        UpdateTTL(Time.deltaTime);
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    /// <summary>
    /// Only adds the key on this machine; in the game the key goes to the server, which shares
    /// global keys with every client.
    /// </summary>
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public bool SkipSaving() => m_skipSaving;

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool ZonesWithinRadius(Vector2s zoneA, Vector2s zoneB, int zoneRadius, bool ghostZone)
    {
        int x = zoneA.x - zoneB.x, y = zoneA.y - zoneB.y;
        return x * x + y * y <= zoneRadius * zoneRadius + (ghostZone ? 0 : zoneRadius);
    }

    public bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        if (PokeLocalZone(center)) return true;
        int radius = m_simulationDistance.NearSimulationDistance;
        for (int y = center.y - radius; y <= center.y + radius; y++)
            for (int x = center.x - radius; x <= center.x + radius; x++)
            {
                Vector2s zone = new Vector2s(x, y);
                if (ZonesWithinRadius(center, zone, radius, false) && PokeLocalZone(zone)) return true;
            }
        return false;
    }

    private bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return false;
        }
        // A zone here is only an empty root object, while the game also builds the zone's terrain
        // and, for a new zone, its vegetation and locations.
        m_zones[zoneID] = new ZoneData { m_root = new GameObject("Zone " + zoneID) };
        m_generatedZones.Add(zoneID);
        return true;
    }

    public void UpdateTTL(float dt)
    {
        m_tempExpired.Clear();
        foreach (KeyValuePair<Vector2s, ZoneData> zone in m_zones)
        {
            zone.Value.m_ttl += dt;
            if (zone.Value.m_ttl > m_zoneTTL && !ZNetScene.instance.HaveInstanceInSector(zone.Key)) m_tempExpired.Add(zone.Key);
        }
        foreach (Vector2s zone in m_tempExpired)
        {
            Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
    }

    private ZoneLocation GetLocation(int hash) => m_locations.Find(location => location.Hash == hash);

    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool createProxy)
    {
        location.m_prefab.Load();
        GameObject prefab = location.m_prefab.Asset;
        Location component = prefab.GetComponent<Location>();
        Vector3 origin = component && component.m_useCustomInteriorTransform && component.m_interiorTransform ? component.m_interiorTransform.localPosition : Vector3.zero;
        ZNetView[] views = Utils.GetEnabledComponentsInChildren<ZNetView>(prefab);
        RandomSpawn[] randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(prefab);
        foreach (RandomSpawn randomSpawn in randomSpawns) randomSpawn.Prepare();
        foreach (DungeonGenerator generator in Utils.GetEnabledComponentsInChildren<DungeonGenerator>(prefab)) generator.Generate(mode);
        // A visiting client builds only the location's own parts; its network objects come from their saved ZDOs.
        GameObject root = mode == SpawnMode.Client ? new GameObject(prefab.name) : null;
        if (root) root.transform.SetPositionAndRotation(pos, rot);
        foreach (ZNetView view in mode == SpawnMode.Client ? new ZNetView[0] : views)
        {
            // Only the network objects that are active in the prefab are created.
            if (!view.gameObject.activeSelf) continue;
            GameObject created = Instantiate(view.gameObject, pos + rot * (view.transform.position - origin), rot * view.transform.rotation);
            if (mode == SpawnMode.Ghost) spawnedGhostObjects?.Add(created);
            root ??= created;
        }
        location.m_prefab.Release();
        if (createProxy) CreateLocationProxy(location, seed, pos, rot);
        return root;
    }

    private void CreateLocationProxy(ZoneLocation location, int seed, Vector3 pos, Quaternion rotation)
    {
        if (!m_locationProxyPrefab) return;
        ZNetView view = Instantiate(m_locationProxyPrefab, pos, rotation).GetComponent<ZNetView>();
        if (view && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_location, location.Hash);
            view.GetZDO().Set(ZDOVars.s_seed, seed);
        }
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = true };
    }

    private Heightmap GroundAt(Vector3 p) => Heightmap.FindHeightmap(p);

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float height) ? height : WorldGenerator.instance?.GetHeight(p.x, p.z) ?? 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = GroundAt(p);
        // The height is the heightmap object's own y, so all ground counts as flat; the game reads
        // the terrain's height at the point.
        height = heightmap ? heightmap.transform.position.y : 0f;
        return heightmap;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        p.y += heightMargin;
        if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 2000f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
        {
            height = hit.point.y;
            return true;
        }
        return GetGroundHeight(p, out height);
    }

    public bool FindFloor(Vector3 p, out float height) => GetSolidHeight(p, out height, 1);

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = GroundAt(p);
        // The normal is always straight up and the biome area always Median here, where the game
        // takes both from the terrain at the point.
        normal = Vector3.up;
        biome = hmap ? hmap.GetBiome(p) : Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Median;
        p.y = GetGroundHeight(p);
    }

    public bool IsBlocked(Vector3 p)
    {
        p.y += 2000f;
        return Physics.Raycast(p, Vector3.down, out _, 10000f, LayerMask.GetMask("Default", "static_solid", "piece"));
    }

    public static bool IsLavaPreHeightmap(Vector3 position, float lavaValue = 0.6f) =>
        WorldGenerator.instance?.GetBiome(position) == Heightmap.Biome.AshLands && Heightmap.FindHeightmap(position)?.IsLava(position, lavaValue) == true;
}
