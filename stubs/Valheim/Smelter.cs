// Stand-in for the game (assembly_valheim): a smelter, kiln or other converter.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public float m_maxFuel = 10f;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private float m_addedOreTime = -1000f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    public void OnDestroyed()
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
        }
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(conversion => conversion.m_from && conversion.m_from.gameObject.name == itemName);
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            foreach (ItemConversion conversion in m_conversion)
            {
                item = item ?? user.GetInventory().GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            }
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        if (!IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        m_addedOreTime = Time.time;
        if (m_addOreAnimationDuration > 0f)
        {
            SetAnimation(true);
        }
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name);
            return false;
        }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview.GetZDO().GetInt("spawnAmount") <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    public string OnHoverAddFuel()
    {
        return Localization.instance.Localize(m_name + " (" + m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + "/" + m_maxFuel + ")");
    }

    public string OnHoverEmptyOre()
    {
        return Localization.instance.Localize(m_name + " (" + m_nview.GetZDO().GetInt("spawnAmount") + ")");
    }

    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = new List<string>();
        foreach (ItemConversion conversion in m_conversion)
        {
            if (player.GetInventory().HaveItem(conversion.m_from.m_itemData.m_shared.m_name))
            {
                items.Add(conversion.m_from.m_itemData.m_shared.m_name);
            }
        }
        return items.Count > 0;
    }

    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage)
    {
        bool can = TryGetItems(player, switchRef, out List<string> items);
        if (!can && sendErrorMessage)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        }
        return can;
    }

    public string GetQueuedOre()
    {
        return GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";
    }

    private int GetQueueSize()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    }

    private void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int size = GetQueueSize();
        for (int i = 1; i < size; i++)
        {
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        }
        zdo.Set(ZDOVars.s_queued, size - 1);
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name))
        {
            return;
        }
        int size = GetQueueSize();
        m_nview.GetZDO().Set("item" + size, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, size + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f);
        }
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string ore = zdo.GetString("spawnOre");
        int amount = zdo.GetInt("spawnAmount");
        if (amount > 0)
        {
            Spawn(ore, amount);
        }
        zdo.Set("spawnOre", "");
        zdo.Set("spawnAmount", 0);
    }

    private void SetAnimation(bool active)
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (animator)
        {
            animator.SetBool("active", active);
        }
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion != null)
        {
            GameObject output = Instantiate(conversion.m_to.gameObject, transform.position, transform.rotation);
            output.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
        }
    }

    public bool IsActive()
    {
        return (m_maxFuel == 0f || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f) && GetQueueSize() > 0;
    }

    public void UpdateSmelter()
    {
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(ZDOVars.s_startTime);
            zdo.Set(ZDOVars.s_startTime, now);
            float processed = zdo.GetFloat("accTime") + (last == 0 ? 0f : (float)TimeSpan.FromTicks(now - last).TotalSeconds);
            if (GetQueuedOre() == "")
            {
                processed = 0f;
            }
            // This stub uses a fixed 10 seconds and one fuel for each ore, where the game reads
            // both from the smelter's settings.
            while (processed >= 10f && IsActive())
            {
                processed -= 10f;
                string ore = GetQueuedOre();
                RemoveOneOre();
                if (m_maxFuel > 0f)
                {
                    zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) - 1f);
                }
                zdo.Set("spawnOre", ore);
                zdo.Set("spawnAmount", zdo.GetInt("spawnAmount") + 1);
            }
            zdo.Set("accTime", processed);
        }
    }
}
