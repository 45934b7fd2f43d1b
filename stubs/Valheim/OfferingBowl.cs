// Stand-in for the game (assembly_valheim): an altar where an offering summons a boss.
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Interactable
{
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public float m_spawnBossDelay = 5f;
    private Vector3 m_bossSpawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<Vector3>("RPC_SpawnBoss", RPC_SpawnBoss);
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && m_bossItem && UseItem(user, user.GetInventory().GetItem(m_bossItem.m_itemData.m_shared.m_name));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_bossItem || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name || IsBossSpawnQueued()
            || user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        // The boss appears at the bowl's own position in this stub, while the game searches for a
        // free spawn point within a set distance of the altar.
        m_nview.InvokeRPC("RPC_SpawnBoss", transform.position);
        return true;
    }

    private void RPC_SpawnBoss(long senderId, Vector3 point)
    {
        if (m_nview.IsOwner() && !IsBossSpawnQueued())
        {
            SpawnBoss(point);
        }
    }

    private void SpawnBoss(Vector3 point)
    {
        m_bossSpawnPoint = point;
        Invoke("DelayedSpawnBoss", m_spawnBossDelay);
    }

    private void DelayedSpawnBoss()
    {
        Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
    }

    public bool IsBossSpawnQueued()
    {
        return IsInvoking("DelayedSpawnBoss");
    }
}
