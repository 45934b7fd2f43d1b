// Stand-in for the game (assembly_valheim): a grid of items.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetAllItemsOfType(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true)
    {
        return m_inventory.FindAll(item => item.m_shared.m_itemType == type && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel));
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    /// <summary>
    /// Sums every item on each call here, where the game returns a total it refreshes whenever the
    /// inventory changes.
    /// </summary>
    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(item => (isPrefabName ? item.m_dropPrefab.name : item.m_shared.m_name) == name && (quality < 0 || item.m_quality == quality));
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        return m_inventory.Find(item => item.m_shared.m_ammoType == ammoName && (matchPrefabName == null || item.m_dropPrefab.name == matchPrefabName)
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable));
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return m_inventory.Exists(item => item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel));
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool ItemCheated(Piece.Requirement[] requirements, int quality = 1, bool worldLevelBased = true)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem && m_inventory.Exists(item => item.m_cheated && item.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name))
            {
                return true;
            }
        }
        return false;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private bool TopFirst(ItemDrop.ItemData item)
    {
        return item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        return m_inventory.Find(item => item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel
            && item.m_stack < item.m_shared.m_maxStackSize);
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        return CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack == null)
            {
                Vector2i slot = FindEmptySlot(TopFirst(item));
                item.m_gridPos = slot;
                m_inventory.Add(item);
                break;
            }
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height))
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData occupant = GetItemAt(x, y);
        if (occupant != null)
        {
            if (occupant.m_shared.m_name != item.m_shared.m_name || occupant.m_quality != item.m_quality
                || occupant.m_stack + amount > occupant.m_shared.m_maxStackSize)
            {
                return false;
            }
            occupant.m_stack += amount;
        }
        else if (amount == item.m_stack)
        {
            // The whole item moves into the empty slot.
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            Changed();
            return true;
        }
        else
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = amount;
            added.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(added);
        }
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position,
        bool cheated, bool pickedUp, bool dropIfFull)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = Game.m_worldLevel;
        bool added = position.x >= 0 ? AddItem(item, position) : AddItem(item);
        if (!added && dropIfFull && Player.m_localPlayer)
        {
            ItemDrop.DropItem(item, stack, Player.m_localPlayer.transform.position, Quaternion.identity);
        }
        return added ? item : null;
    }

    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID,
        string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, bool loaded)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        if (prefab == null)
        {
            return false;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        return AddItem(item, pos);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality)
                && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel))
            {
                int taken = Mathf.Min(item.m_stack, amount);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    public void RemoveItem(int index)
    {
        m_inventory.RemoveAt(index);
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y))
        {
            return false;
        }
        if (item.m_stack <= 0)
        {
            fromInventory.RemoveItem(item);
        }
        else
        {
            fromInventory.Changed();
        }
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y) || AddItem(item.Clone()))
            {
                fromInventory.RemoveItem(item);
            }
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            item.Save(pkg);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData saved = new ItemDrop.ItemData();
            int prefabHash = ItemDrop.ItemData.Load(pkg, saved, version);
            AddItem(prefabHash, saved.m_stack, saved.m_durability, saved.m_gridPos, saved.m_equipped, saved.m_quality, saved.m_variant, saved.m_crafterID,
                saved.m_crafterName, saved.m_customData, saved.m_worldLevel, saved.m_pickedUp, false, true);
        }
        Changed();
    }

    /// <summary>
    /// Only raises m_onChanged here; the game's inventory also refreshes its stored total weight.
    /// </summary>
    public void Changed(bool save = true, bool notify = true)
    {
        if (notify && m_onChanged != null)
        {
            m_onChanged();
        }
    }
}
