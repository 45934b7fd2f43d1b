// Stand-in for the game (assembly_valheim): a mineable rock.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public Collider[] m_hitAreas = new Collider[0];
    public float m_health = 2f;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.None;

    public void Damage(HitData hit)
    {
        RPC_Hit(ZNet.GetUID(), hit, GetAreaIndex(hit.m_hitCollider));
    }

    public int GetAreaIndex(Collider area)
    {
        return System.Array.IndexOf(m_hitAreas, area);
    }

    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        // Unlike the game, tool tier and hit area are ignored; this only lowers one shared health.
        m_health -= hit.GetTotalDamage();
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }
}
