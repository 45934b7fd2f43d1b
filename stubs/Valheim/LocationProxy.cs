// Stand-in for the game (assembly_valheim): a placed location, spawned from its stored data.
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
    private GameObject m_instance;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    private void OnDestroy()
    {
        if (m_instance) Destroy(m_instance);
    }

    private bool SpawnLocation()
    {
        if (m_instance || !m_nview || !m_nview.IsValid() || !ZoneSystem.instance) return false;
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.m_locations.Find(zoneLocation => zoneLocation.Hash == m_nview.GetZDO().GetInt(ZDOVars.s_location));
        if (location == null) return false;
        m_instance = ZoneSystem.instance.SpawnLocation(location, m_nview.GetZDO().GetInt(ZDOVars.s_seed), transform.position, transform.rotation,
            ZoneSystem.SpawnMode.Client, null, false);
        return m_instance;
    }
}
