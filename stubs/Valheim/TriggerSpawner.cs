// Stand-in for the game (assembly_valheim): a spawner fired by a trigger, such as a trap.
using UnityEngine;

public class TriggerSpawner : MonoBehaviour
{
    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public float m_minSpawnInterval = 10f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool TrySpawning()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefabs.Length == 0) return false;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime);
        if (last != 0 && (ZNet.instance.GetTime().Ticks - last) / 1e7 < m_minSpawnInterval * 60f) return false;
        m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        Spawn();
        return true;
    }

    private void Spawn() => Instantiate(m_creaturePrefabs[Random.Range(0, m_creaturePrefabs.Length)], transform.position, transform.rotation);
}
