// Stand-in for the game (assembly_valheim): a young creature that grows up.
using System.Collections.Generic;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public class GrownEntry
    {
        public GameObject m_prefab;
    }

    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs;

    public void Start()
    {
        InvokeRepeating("GrowUpdate", 1f, 1f);
    }

    public void GrowUpdate()
    {
        BaseAI ai = GetComponent<BaseAI>();
        if (ai == null || ai.GetTimeSinceSpawned() < m_growTime)
        {
            return;
        }
        // Picks uniformly among the alternates; the game weights each entry by an m_weight that
        // GrownEntry lacks here.
        GameObject prefab = m_altGrownPrefabs != null && m_altGrownPrefabs.Count > 0 ? m_altGrownPrefabs[Random.Range(0, m_altGrownPrefabs.Count)].m_prefab : m_grownPrefab;
        GameObject grown = Object.Instantiate(prefab, transform.position, transform.rotation);
        Character young = GetComponent<Character>();
        Character adult = grown.GetComponent<Character>();
        if (m_inheritTame && young != null && adult != null)
        {
            adult.m_tamed = young.IsTamed();
        }
        Object.Destroy(gameObject);
    }
}
