// Stand-in for the game (assembly_valheim): drops loot at its spot from time to time.
using UnityEngine;

public class LootSpawner : MonoBehaviour
{
    public GameObject[] m_items = new GameObject[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawner", 10f, 2f);
    }

    private void UpdateSpawner()
    {
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            foreach (GameObject drop in m_items)
            {
                Instantiate(drop, transform.position, Quaternion.identity);
            }
        }
    }
}
