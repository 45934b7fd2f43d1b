// Stand-in for the game (assembly_valheim): a dead character's ragdoll.
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public bool m_dropItems = true;
    public GameObject m_lootSpawnJoint;
    public float m_ttl = 8f;

    // The corpse lies for its time, then spawns its loot and leaves the world.
    public void Awake()
    {
        Invoke(nameof(DestroyNow), m_ttl);
    }

    public void DestroyNow()
    {
        SpawnLoot(GetAverageBodyPosition());
        ZNetScene.instance.Destroy(gameObject);
    }

    private List<KeyValuePair<GameObject, int>> m_drops;

    // The dead creature's drops stay with the corpse until it spawns its loot.
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_drops = characterDrop != null && m_dropItems ? characterDrop.GenerateDropList() : null;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_drops, m_drops?.Count ?? 0);
    }

    public void SpawnLoot(Vector3 center)
    {
        if (m_drops != null) CharacterDrop.DropItems(m_drops, center, 0.75f);
        m_drops = null;
    }

    public Vector3 GetAverageBodyPosition()
    {
        return transform.position;
    }
}
