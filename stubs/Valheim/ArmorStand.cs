// Stand-in for the game (assembly_valheim): an armor stand.
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public Transform m_dropSpawnPoint;
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_nview.Register<string>("RPC_DropItemByName", RPC_DropItemByName);
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
    }

    public int GetNrOfAttachedItems()
    {
        int count = 0;
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (m_nview.GetZDO().GetInt($"{i}_item") != 0)
            {
                count++;
            }
        }
        return count;
    }

    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int index = m_slots.FindIndex(slot => slot.m_switch == caller);
        if (index < 0)
        {
            return false;
        }
        if (item == null)
        {
            m_nview.InvokeRPC("RPC_DropItemByName", caller.name);
            return true;
        }
        if (m_slots[index].m_supportedTypes.Count > 0 && !m_slots[index].m_supportedTypes.Contains(item.m_shared.m_itemType))
        {
            return false;
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, item.m_dropPrefab.name.GetStableHashCode(), item.m_variant);
        user.UnequipItem(item);
        user.GetInventory().RemoveOneItem(item);
        m_effects.Create(transform.position, Quaternion.identity);
        return true;
    }

    private void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().SetOwner(sender);
        }
    }

    /// <summary>
    /// Only clears the slot's item key in this stub, unlike the game, which also drops the item
    /// into the world before clearing it.
    /// </summary>
    public void RPC_DropItemByName(long sender, string name)
    {
        int index = m_slots.FindIndex(slot => slot.m_switch.name == name);
        if (index >= 0 && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set($"{index}_item", 0);
        }
    }

    private void RPC_SetVisualItem(long sender, int index, int hash, int variant)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set($"{index}_item", hash);
            m_nview.GetZDO().Set($"{index}_variant", variant);
        }
    }

    public void OnDestroyed()
    {
        for (int i = 0; i < m_slots.Count; i++)
        {
            m_nview.GetZDO().Set($"{i}_item", 0);
        }
    }
}
