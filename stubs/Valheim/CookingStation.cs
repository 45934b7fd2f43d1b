// Stand-in for the game (assembly_valheim): a cooking station with slots that cook over time.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Slots here fill, cook and burn without any effect, while the game's station plays effects as
/// items are added, finish cooking and burn.
/// </summary>
public class CookingStation : MonoBehaviour, Interactable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public string m_addItemTooltip = "$piece_cstand_cook";
    public string m_fullyCookedTooltip = "$piece_cstand_ready";
    public string m_noCookableItemsMessage = "$msg_nocookitems";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Skills.SkillType m_skill;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_addFoodSwitch)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        }
        if (m_addFuelSwitch)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        }
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + (HaveDoneItem() ? "\n" + m_fullyCookedTooltip : "\n" + m_addItemTooltip));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && OnInteract(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return OnUseItem(user, item);
    }

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return item != null ? OnUseItem(user, item) : OnInteract(user);
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1
            || !user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            return false;
        }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
            return true;
        }
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, m_noCookableItemsMessage);
            return false;
        }
        return CookItem(user, item);
    }

    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return IsItemAllowed(item.m_dropPrefab.name) && CookItem(user, item);
    }

    private bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_requireFire && !IsFireLit() || GetFreeSlot() < 0)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null)
            {
                return item;
            }
        }
        return null;
    }

    private bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    private bool IsItemDone(string itemName)
    {
        return m_overCookedItem && itemName == m_overCookedItem.name || m_conversion.Exists(conversion => conversion.m_to.name == itemName);
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(conversion => conversion.m_from.name == itemName);
    }

    private bool IsFireLit()
    {
        if (m_useFuel)
        {
            return GetFuel() > 0f;
        }
        foreach (Transform point in m_fireCheckPoints)
        {
            foreach (Collider collider in Physics.OverlapSphere(point.position, 0.25f))
            {
                Fireplace fire = collider.GetComponentInParent<Fireplace>();
                if (fire && fire.IsBurning())
                {
                    return true;
                }
            }
        }
        return false;
    }

    private float GetFuel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out int status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot);
        status = zdo.GetInt("slotstatus" + slot);
    }

    private void SetSlot(int slot, string itemName, float cookedTime, int status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, status);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            if (itemName == "")
            {
                return i;
            }
        }
        return -1;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            if (itemName != "" && IsItemDone(itemName))
            {
                return true;
            }
        }
        return false;
    }

    private bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            if (itemName != "" && !IsItemDone(itemName))
            {
                return true;
            }
        }
        return false;
    }

    private float GetDeltaTime()
    {
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long start = zdo.GetLong(ZDOVars.s_startTime, now);
        zdo.Set(ZDOVars.s_startTime, now);
        return (float)TimeSpan.FromTicks(now - start).TotalSeconds;
    }

    public void UpdateCooking()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        if (m_nview.IsOwner() && (!m_requireFire || IsFireLit()))
        {
            float dt = GetDeltaTime();
            if (m_useFuel && (m_useFueldWhileEmpty || HaveUncookedItem()))
            {
                m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
            }
            for (int i = 0; i < m_slots.Length; i++)
            {
                GetSlot(i, out string itemName, out float cookedTime, out int status);
                if (itemName == "" || status == 2)
                {
                    continue;
                }
                cookedTime += dt;
                ItemConversion conversion = GetItemConversion(itemName);
                if (conversion != null && cookedTime > conversion.m_cookTime)
                {
                    SetSlot(i, conversion.m_to.name, cookedTime, 1);
                }
                else if (conversion == null && m_canOvercookItems && status == 1 && cookedTime > 2f * GetDoneTime(itemName))
                {
                    SetSlot(i, m_overCookedItem.name, cookedTime, 2);
                }
                else
                {
                    SetSlot(i, itemName, cookedTime, status);
                }
            }
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            SetSlotVisual(i, itemName);
        }
    }

    private float GetDoneTime(string itemName)
    {
        ItemConversion conversion = m_conversion.Find(candidate => candidate.m_to.name == itemName);
        return conversion != null ? conversion.m_cookTime : float.MaxValue;
    }

    /// <summary>
    /// The stub only adds a model to an empty slot and never removes one, so a slot keeps its first
    /// model after its item cooks or is taken; in the game the shown model follows the slot's item.
    /// </summary>
    public void SetSlotVisual(int i, string item)
    {
        Transform slot = m_slots[i];
        if (item != "" && slot.childCount == 0)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab)
            {
                Instantiate(prefab, slot).name = item;
            }
        }
    }

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && IsItemAllowed(itemName) && slot >= 0)
        {
            SetSlot(slot, itemName, 0f, 0);
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
        }
    }

    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            if (itemName != "" && IsItemDone(itemName))
            {
                SpawnItem(itemName, i, userPoint);
                SetSlot(i, "", 0f, 0);
                amount--;
            }
        }
    }

    private void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        Vector3 position = m_slots[slot].position;
        GameObject output = Instantiate(prefab, position, Quaternion.LookRotation(userPoint - position));
        output.GetComponent<ZNetView>()?.ClaimOwnership();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetCrafterStat", name);
    }
}
