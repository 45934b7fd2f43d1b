// Stand-in for the game (assembly_valheim): a destructible object.
using UnityEngine;

/// <summary>
/// Damage only lowers local health and sets m_destroyed; unlike the game, nothing is destroyed.
/// </summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public bool m_destroyed;
    public DestructibleType m_destructibleType = DestructibleType.None;

    public void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view) view.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(ZNet.GetUID(), hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        m_destroyed = m_health <= 0f;
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }
}
