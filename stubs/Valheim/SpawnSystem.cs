// Stand-in for the game (assembly_valheim): the natural creature spawner of a zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public string m_requiredGlobalKey = "";
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 90f;
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public float m_groupRadius = 3f;
        public bool m_huntPlayer;
        public bool m_spawnAtNight = true;
        public float m_levelUpMinCenterDistance;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    private static readonly List<SpawnSystem> m_instances = new();
    private static readonly List<Player> m_tempNearPlayers = new();
    public List<SpawnSystemList> m_spawnLists = new();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
        InvokeRepeating("UpdateSpawning", 10f, 4f);
    }

    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>
    /// Unlike the game, this stub looks only at the local player, and it never checks a spawn
    /// entry's biome, required global key, spawn limit or night flag before spawning.
    /// </summary>
    private void UpdateSpawning()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_tempNearPlayers.Clear();
        if (Player.m_localPlayer) m_tempNearPlayers.Add(Player.m_localPlayer);
        DateTime time = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists) UpdateSpawnList(list.m_spawners, time, false, "b_");
    }

    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, string groupSalt)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < spawners.Count; i++)
        {
            SpawnData spawn = spawners[i];
            if (!spawn.m_enabled || !spawn.m_prefab) continue;
            int key = (groupSalt + spawn.m_prefab.name + (i + 1)).GetStableHashCode();
            DateTime last = new DateTime(zdo.GetLong(key));
            if ((currentTime - last).TotalSeconds < spawn.m_spawnInterval) continue;
            zdo.Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) continue;
            if (FindBaseSpawnPoint(spawn, m_tempNearPlayers, out Vector3 spawnCenter, out Player targetPlayer) && IsSpawnPointGood(spawn, ref spawnCenter))
                Spawn(spawn, spawnCenter, eventSpawners);
        }
    }

    /// <summary>
    /// The game picks a random point between the minimum and maximum radius around a nearby player.
    /// This stub always uses the first listed player and a point along +Z at the maximum radius.
    /// </summary>
    private bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        targetPlayer = allPlayers.Count > 0 ? allPlayers[0] : null;
        spawnCenter = targetPlayer ? targetPlayer.transform.position + Vector3.forward * spawn.m_spawnRadiusMax : Vector3.zero;
        return targetPlayer;
    }

    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) =>
        !ZoneSystem.instance || !ZoneSystem.instance.GetSolidHeight(spawnPoint, out spawnPoint.y) || spawnPoint.y > ZoneSystem.instance.m_waterLevel;

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject creature = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        BaseAI ai = creature.GetComponent<BaseAI>();
        if (ai && critter.m_huntPlayer) ai.SetHuntPlayer(true);
    }
}
