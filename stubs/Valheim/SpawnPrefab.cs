// Stand-in for the game (assembly_valheim): an object that spawns one prefab when it starts.
using UnityEngine;

public class SpawnPrefab : MonoBehaviour
{
    public GameObject m_prefab;
    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        Invoke("TrySpawn", 0f);
    }

    private void TrySpawn()
    {
        if (!m_prefab || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) != 0) return;
        m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        Instantiate(m_prefab, transform.position, transform.rotation);
    }
}
