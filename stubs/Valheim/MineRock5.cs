// Stand-in for the game (assembly_valheim): a mineable rock of many parts.
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health = 2f;
        public bool m_supported = true;
    }

    public List<HitArea> m_hitAreas = new List<HitArea>();
    public DropTable m_dropItems = new DropTable();
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.None;

    public void Damage(HitData hit)
    {
        // Unlike the game, ownership, tool tier and damage resistances are not checked; the damage
        // goes straight to the area.
        RPC_Damage(ZNet.GetUID(), hit, GetAreaIndex(hit.m_hitCollider));
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        DamageArea(hitAreaIndex, hit);
    }

    public int GetAreaIndex(Collider area)
    {
        return m_hitAreas.FindIndex(hitArea => hitArea.m_collider == area);
    }

    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count)
        {
            return false;
        }
        m_hitAreas[hitAreaIndex].m_health -= hit.GetTotalDamage();
        UpdateSupport();
        return true;
    }

    public void UpdateSupport()
    {
        float ground = transform.position.y + 0.5f;
        foreach (HitArea area in m_hitAreas)
        {
            area.m_supported = false;
        }
        // A living area is supported on the ground or next to a supported area; three passes spread the support.
        for (int pass = 0; pass < 3; pass++)
        {
            foreach (HitArea area in m_hitAreas)
            {
                if (area.m_supported || area.m_health <= 0f)
                {
                    continue;
                }
                area.m_supported = area.m_collider == null || area.m_collider.transform.position.y <= ground
                    || m_hitAreas.Exists(other => other != area && other.m_supported && other.m_collider != null
                        && Vector3.Distance(other.m_collider.transform.position, area.m_collider.transform.position) < 1.5f);
            }
        }
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }
}
