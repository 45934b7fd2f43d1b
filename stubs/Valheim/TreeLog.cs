// Stand-in for the game (assembly_valheim): a felled log.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    /// <summary>
    /// Health only drops in this stub; in the game the log breaks up once its health runs out.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!hit.CheckToolTier(m_minToolTier, true)) return;
        float health = (m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health) - hit.GetTotalDamage();
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
    }
}
