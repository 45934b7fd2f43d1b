// Stand-in for the game (assembly_valheim): a sap root.
using System;
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<float>("RPC_Drain", RPC_Drain);
    }

    /// <summary>
    /// No regeneration is applied in this stub, unlike the game, where a sap root's level refills
    /// over time.
    /// </summary>
    public float GetLevel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel);
    }

    private double GetTimeSinceLastUpdate()
    {
        DateTime now = ZNet.instance.GetTime();
        ZDO zdo = m_nview.GetZDO();
        DateTime last = new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks));
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        return Math.Max(0, (now - last).TotalSeconds);
    }

    private void ModifyLevel(float mod)
    {
        m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Clamp(GetLevel() + mod, 0f, m_maxLevel));
    }

    public void RPC_Drain(long caller, float amount)
    {
        if (m_nview.IsOwner() && GetLevel() > amount)
        {
            ModifyLevel(-amount);
        }
    }
}
