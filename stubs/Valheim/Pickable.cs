// Stand-in for the game (assembly_valheim): a pickable resource.
using System;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    public int m_bonusYieldAmount;
    public float m_maxLevelBonusChance;
    public Skills.SkillType m_pickRaiseSkill;
    private ZNetView m_nview;
    private bool m_picked;
    private long m_pickedTime;

    public int GetEnabled => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_enabled, 1) : 1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_picked = m_nview.GetZDO().GetBool("picked");
            m_pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        }
    }

    public bool GetPicked()
    {
        return m_picked;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview.IsOwner())
        {
            if (picked)
            {
                m_pickedTime = ZNet.instance.GetTime().Ticks;
                m_nview.GetZDO().Set(ZDOVars.s_pickedTime, m_pickedTime);
            }
            m_nview.GetZDO().Set("picked", picked);
        }
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void UpdateRespawn()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_picked && m_respawnTimeMinutes > 0f
            && (ZNet.instance.GetTime() - new DateTime(m_pickedTime)).TotalMinutes > m_respawnTimeMinutes)
        {
            SetPicked(false);
        }
    }

    public string GetHoverText()
    {
        return m_picked ? "" : Localization.instance.Localize(m_itemPrefab ? m_itemPrefab.name : "");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || !m_nview.IsValid() || GetEnabled == 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked)
        {
            return;
        }
        for (int i = 0; i < m_amount + bonus; i++)
        {
            Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity);
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }
}
