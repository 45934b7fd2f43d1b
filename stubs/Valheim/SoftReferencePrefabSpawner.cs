// Stand-in for the game (assembly_valheim): spawns a soft-referenced prefab under itself once it is loaded.
using SoftReferenceableAssets;
using UnityEngine;

public class SoftReferencePrefabSpawner : MonoBehaviour
{
    public SoftReference<GameObject> m_prefab;
    private GameObject m_instance;

    private void Start() => SpawnPrefab();

    public void SpawnPrefab()
    {
        if (m_instance || !m_prefab.IsValid) return;
        m_prefab.Load();
        m_instance = Instantiate(m_prefab.Asset, transform);
    }
}
