// Stand-in for the game (assembly_valheim): a spawner of one creature at a fixed spot.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unlike the game's spawner, this one spawns again once the respawn time passes, even while its
/// last creature still lives.
/// </summary>
public class CreatureSpawner : MonoBehaviour
{
    public class Group : List<CreatureSpawner>
    {
        public void SpawnWeighted()
        {
            if (Count > 0) this[Random.Range(0, Count)].Spawn();
        }
    }

    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawner", Random.Range(2f, 3f), 2f);
    }

    public void UpdateSpawner()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_aliveTime);
        if (last != 0 && (ZNet.instance.GetTime().Ticks - last) / 1e7 < m_respawnTimeMinuts * 60f) return;
        Spawn();
    }

    public ZNetView Spawn()
    {
        if (!m_creaturePrefab) return null;
        GameObject creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        return creature.GetComponent<ZNetView>();
    }
}
