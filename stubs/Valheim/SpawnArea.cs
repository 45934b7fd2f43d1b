// Stand-in for the game (assembly_valheim): a spawner that keeps creatures around it, such as a nest.
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public List<SpawnData> m_prefabs = new();
    public float m_spawnRadius = 2f;
    public float m_spawnIntervalSec = 30f;
    public bool m_onGroundOnly;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawn", 2f, 2f);
    }

    public void UpdateSpawn()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SpawnOne();
    }

    public bool SpawnOne()
    {
        if (m_prefabs.Count == 0) return false;
        // Picks each entry with the same chance, ignoring m_weight, unlike the game's spawner,
        // which picks by weight.
        SpawnData data = m_prefabs[Random.Range(0, m_prefabs.Count)];
        Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
        Instantiate(data.m_prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
        return true;
    }
}
