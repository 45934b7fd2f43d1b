// Stand-in for the game (assembly_valheim): an item stand.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public bool m_autoAttach;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    private ZNetView m_nview;
    private string m_attached = "";

    public bool HaveAttachment()
    {
        return m_attached != "";
    }

    public string GetHoverText()
    {
        return HaveAttachment() ? m_attached : "$piece_itemstand_attach";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment())
        {
            return false;
        }
        // Unlike the game, the removed item is not dropped back into the world; only the stored
        // name is cleared.
        m_attached = "";
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment())
        {
            return false;
        }
        m_attached = item.m_shared.m_name;
        return true;
    }
}
