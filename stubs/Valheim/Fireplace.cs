// Stand-in for the game (assembly_valheim): a fire that burns fuel.
using System;
using UnityEngine;

public class Fireplace : MonoBehaviour, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void Start()
    {
        if (m_nview.GetZDO() != null)
        {
            InvokeRepeating("UpdateFireplace", 0f, 2f);
        }
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)) + "/" + m_maxFuel + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // alt and m_canTurnOff are ignored, so this stub never turns the fire off; in the game a
        // fire with m_canTurnOff can be switched off and on.
        if (hold || !m_canRefill || m_infiniteFuel)
        {
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel, true))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        if (Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name && Interact(user, false, false);
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        if (!m_canRefill || m_infiniteFuel || !m_fuelItem)
        {
            return false;
        }
        bool have = player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name, true);
        if (!have && sendErrorMessage)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name);
        }
        return have;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
        }
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
    }

    public void UpdateFireplace()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        if (m_nview.IsOwner() && m_secPerFuel > 0f)
        {
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(ZDOVars.s_lastTime, now);
            zdo.Set(ZDOVars.s_lastTime, now);
            float burned = (float)TimeSpan.FromTicks(now - last).TotalSeconds / m_secPerFuel;
            if (!m_infiniteFuel)
            {
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(zdo.GetFloat(ZDOVars.s_fuel) - burned, 0f));
            }
        }
        if (m_enabledObject)
        {
            m_enabledObject.SetActive(IsBurning());
        }
    }
}
