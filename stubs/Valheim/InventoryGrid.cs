// Stand-in for the game (assembly_valheim): an inventory shown as a grid of cells.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows an inventory as a grid of cells: UpdateInventory stores the inventory, reads the gamepad,
/// then redraws. UpdateGui rebuilds the cells only when the inventory's size or the cell count
/// changes, laying them out row by row so that cell (x, y) sits at index y*width+x, then clears
/// every cell and fills the ones under each item's grid position. The gamepad moves the selection
/// only up and down; past the top or bottom row it calls the neighbouring-grid callbacks instead,
/// and button A reports the selected item through m_onSelected.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<Vector2i> OnMoveToUpperInventoryGrid;
    public Action<Vector2i> OnMoveToLowerInventoryGrid;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public UIGroupHandler m_uiGroup;
    public ScrollRectEnsureVisible m_ensureVisible;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;
    private int m_width = 4;
    private int m_height = 4;
    private bool jumpToNextContainer;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateGamepad()
    {
        if (!ZInput.m_gamepadActive)
        {
            return;
        }
        if (ZInput.GetButtonDown("JoyDPadUp"))
        {
            if (m_selected.y == 0)
            {
                OnMoveToUpperInventoryGrid?.Invoke(m_selected);
            }
            else
            {
                m_selected = new Vector2i(m_selected.x, m_selected.y - 1);
            }
        }
        if (ZInput.GetButtonDown("JoyDPadDown"))
        {
            if (m_selected.y >= m_height - 1)
            {
                jumpToNextContainer = true;
                OnMoveToLowerInventoryGrid?.Invoke(m_selected);
            }
            else
            {
                m_selected = new Vector2i(m_selected.x, m_selected.y + 1);
            }
        }
        if (ZInput.GetButtonDown("JoyButtonA") && m_onSelected != null)
        {
            m_onSelected(this, GetGamepadSelectedItem(), m_selected, Modifier.Select);
        }
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements)
            {
                Destroy(old.gameObject);
            }
            m_elements.Clear();
            m_width = width;
            m_height = height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    GameObject cell = Instantiate(m_elementPrefab, m_gridRoot);
                    ((RectTransform)cell.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement added = cell.GetComponent<InventoryElement>();
                    added.Position = new Vector2i(x, y);
                    m_elements.Add(added);
                }
            }
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_durability.gameObject.SetActive(false);
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null)
            {
                continue;
            }
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.white * 0.5f : Color.white;
            element.m_durability.gameObject.SetActive(item.m_shared.m_useDurability);
            element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = string.Format("{0}/{1}", item.m_stack, item.m_shared.m_maxStackSize);
        }
    }

    private InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    private Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = m_elements.Find(candidate => candidate.gameObject == go);
        return element ? element.Position : new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        return m_inventory.GetItemAt(cursorPosition.x, cursorPosition.y);
    }

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        return GetItem(m_selected);
    }

    public InventoryElement GetGamepadSelectedElement()
    {
        return GetElement(m_selected.x, m_selected.y, m_width);
    }

    public void SetGamepadSelection(Vector2i pos)
    {
        m_selected = pos;
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
