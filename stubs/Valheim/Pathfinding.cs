// Stand-in for the game (assembly_valheim): navigation tiles, agent profiles and path queries; a path is the straight line
// between two built tiles, and it ends short of a carving NavMeshObstacle that holds its goal.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid
    }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build;
        public bool m_canWalk = true;
        public bool m_avoidWater;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;

        public AgentSettings(AgentType type) => m_agentType = type;
    }

    private class NavMeshTile
    {
        public Vector3Int m_tile;
        public float m_pokeTime = -1000f;
        public NavMeshData m_data;
        public NavMeshDataInstance m_instance;
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links1 = new();
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links2 = new();
    }

    public static Pathfinding instance;
    public LayerMask m_layers;
    public LayerMask m_waterLayers;
    public float m_tileSize = 64f;
    public float m_tileTimeout = 30f;
    public float m_linkCost = 10f;
    private readonly List<AgentSettings> m_agentSettings = new();
    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new();
    private NavMeshTile m_buildTile;
    private readonly Queue<NavMeshLinkInstance> m_linkRemoveQueue = new();
    private readonly Queue<NavMeshDataInstance> m_tileRemoveQueue = new();
    private readonly RaycastHit[] tempHitArray = new RaycastHit[255];

    private void Awake()
    {
        instance = this;
        AddAgent(AgentType.Humanoid).m_build.agentHeight = 2f;
    }

    private void Update()
    {
        TimeoutTiles();
        UpdateNavMesh();
        DestroyQueuedNavmeshData();
    }

    // Tiles are built one at a time in the background: a poked tile with no mesh starts building
    // on one update, and its mesh is in place on the next.
    private void UpdateNavMesh()
    {
        if (m_buildTile != null)
        {
            // The tile gets an empty NavMeshData with nothing baked into it, unlike the game,
            // which builds the tile's mesh from the geometry in it; IsBuilt and GetPath only look
            // at whether the instance is valid.
            m_buildTile.m_data = new NavMeshData();
            m_buildTile.m_instance = NavMesh.AddNavMeshData(m_buildTile.m_data);
            m_buildTile = null;
            return;
        }
        foreach (NavMeshTile tile in m_tiles.Values)
        {
            if (tile.m_instance.valid) continue;
            m_buildTile = tile;
            return;
        }
    }

    private bool IsBuilt(Vector3 point, AgentType agentType)
    {
        PokeArea(point, agentType);
        return m_tiles[GetTile(point, agentType)].m_instance.valid;
    }

    private AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        while (m_agentSettings.Count <= (int)type) m_agentSettings.Add(null);
        AgentSettings settings = new AgentSettings(type);
        if (copy != null) settings.m_build = copy.m_build;
        m_agentSettings[(int)type] = settings;
        return settings;
    }

    private Vector3Int GetTile(Vector3 point, AgentType agent) =>
        new Vector3Int(Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize), Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize), (int)agent);

    public void PokeArea(Vector3 point, AgentType agentType)
    {
        Vector3Int id = GetTile(point, agentType);
        if (!m_tiles.TryGetValue(id, out NavMeshTile tile)) m_tiles[id] = tile = new NavMeshTile { m_tile = id };
        tile.m_pokeTime = Time.time;
    }

    private void TimeoutTiles()
    {
        foreach (KeyValuePair<Vector3Int, NavMeshTile> pair in m_tiles)
        {
            NavMeshTile tile = pair.Value;
            if (Time.time - tile.m_pokeTime <= m_tileTimeout || tile == m_buildTile) continue;
            foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in tile.m_links1) m_linkRemoveQueue.Enqueue(link.Value);
            foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in tile.m_links2) m_linkRemoveQueue.Enqueue(link.Value);
            m_tileRemoveQueue.Enqueue(tile.m_instance);
            m_tiles.Remove(pair.Key);
            break;
        }
    }

    private void DestroyQueuedNavmeshData()
    {
        while (m_linkRemoveQueue.Count > 0) NavMesh.RemoveLink(m_linkRemoveQueue.Dequeue());
        while (m_tileRemoveQueue.Count > 0) NavMesh.RemoveNavMeshData(m_tileRemoveQueue.Dequeue());
    }

    public void FindGround(Vector3 p, bool testWater, List<Vector3> hits, AgentSettings settings)
    {
        p.y = 6000f;
        int count = Physics.RaycastNonAlloc(p, Vector3.down, tempHitArray, 10000f, testWater ? m_layers.value | m_waterLayers.value : m_layers.value);
        for (int i = 0; i < count; i++) hits.Add(tempHitArray[i].point);
    }

    public void ConnectAlongEdge(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1, float step, AgentSettings settings)
    {
        // Links already in the list are queued for removal and no new ones are made, so the list
        // is left empty; the game places links between points along the edge.
        foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in links) m_linkRemoveQueue.Enqueue(link.Value);
        links.Clear();
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireComplete = false, bool cleanup = true, bool cleanGoal = false)
    {
        path.Clear();
        // Both ends are poked, so that their tiles get built; a search over a tile not built yet fails.
        bool built = IsBuilt(from, agentType);
        if (!IsBuilt(to, agentType) || !built) return false;
        Vector3 end = to;
        foreach (NavMeshObstacle obstacle in Object.FindObjectsByType<NavMeshObstacle>(FindObjectsSortMode.None))
        {
            if (!obstacle.isActiveAndEnabled || !obstacle.carving) continue;
            if (obstacle.Contains(from)) return false;
            if (!obstacle.Contains(end)) continue;
            // The goal is cut out of the mesh: the path ends where the line from the start enters it.
            if (requireComplete) return false;
            float along = 1f;
            while (along > 0f && obstacle.Contains(Vector3.Lerp(from, to, along))) along -= 0.01f;
            end = Vector3.Lerp(from, to, Mathf.Max(0f, along));
        }
        path.Add(from);
        path.Add(end);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => GetPath(from, to, new List<Vector3>(), agentType, true);
}
