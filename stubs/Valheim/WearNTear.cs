// Stand-in for the game (assembly_valheim): the health, wear and support of a built piece.
using System;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    private static int s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
    private static int s_terrainLayer = LayerMask.NameToLayer("terrain");
    public Action m_onDestroyed;
    public float m_health = 100f;
    public bool m_burnable = true;
    public bool m_noSupportWear = true;
    public float m_maxSupport = 100f;
    private ZNetView m_nview;
    private float m_createTime;
    private float m_support = 100f;
    private bool m_clearCachedSupport;
    private bool m_haveAshRoof;
    private GameObject m_ashroof;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_createTime = Time.time;
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health) == 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public void OnPlaced()
    {
        m_createTime = -1f;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.None;
    }

    public void UpdateWear(float time)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (!m_haveAshRoof)
        {
            m_haveAshRoof = HaveAshRoof();
        }
        if (m_burnable && !m_haveAshRoof)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - m_health * 0.005f);
        }
        UpdateSupport();
        if (m_noSupportWear && m_support < 10f)
        {
            Destroy();
        }
    }

    public bool HaveAshRoof()
    {
        if (m_haveAshRoof)
        {
            return true;
        }
        if (Physics.Raycast(transform.position, Vector3.up, out RaycastHit hit, 100f, s_rayMask))
        {
            m_ashroof = hit.collider.gameObject;
        }
        return m_ashroof;
    }

    /// <summary>
    /// Fixed per prefab here, while the game's maximum depends on the piece's material.
    /// </summary>
    private float GetMaxSupport()
    {
        return m_maxSupport;
    }

    private void UpdateSupport()
    {
        bool grounded = false;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, 0.5f, s_rayMask))
        {
            if (collider.gameObject.layer == s_terrainLayer)
            {
                grounded = true;
            }
        }
        m_support = grounded ? GetMaxSupport() : m_support * 0.9f;
        m_clearCachedSupport = false;
    }

    private void ClearCachedSupport()
    {
        m_clearCachedSupport = true;
    }

    public void Damage(HitData hit)
    {
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        // No damage modifiers apply in this stub, while the game first reduces the hit by the
        // piece's resistances.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Destroy(hit);
        }
    }

    /// <summary>
    /// hitData and blockDrop are ignored here, while the game uses them for the piece's drops and
    /// hit effects.
    /// </summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        m_nview.Destroy();
    }
}
