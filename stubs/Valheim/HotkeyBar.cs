// Stand-in for the game (assembly_valheim): the hotkey bar.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public GameObject m_elementPrefab;
    private List<ElementData> m_elements = new List<ElementData>();
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    // One slot for each of the eight hotkeys; the items in the inventory's first row are shown in them.
    private void UpdateIcons(Player player)
    {
        while (m_elements.Count < 8)
        {
            GameObject slot = Instantiate(m_elementPrefab, transform);
            m_elements.Add(new ElementData { m_go = slot, m_icon = slot.transform.Find("icon").GetComponent<Image>(), m_amount = slot.transform.Find("amount").GetComponent<TMP_Text>() });
        }
        m_items.Clear();
        if (player != null)
        {
            m_items.AddRange(player.GetInventory().GetAllItems().FindAll(item => item.m_gridPos.y == 0 && item.m_gridPos.x < m_elements.Count));
        }
        foreach (ElementData element in m_elements)
        {
            element.m_used = false;
        }
        // Only the icon and the stack count are set here; the game's hotkey bar also marks
        // equipped items and shows durability, which this stub leaves out.
        foreach (ItemDrop.ItemData item in m_items)
        {
            ElementData element = m_elements[item.m_gridPos.x];
            element.m_used = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
        }
    }
}
