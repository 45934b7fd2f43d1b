// Stand-in for the game (assembly_valheim): a chest or other container.
using System;
using UnityEngine;

/// <summary>
/// In this stub, CheckAccess ignores the player ID and only asks PrivateArea, while the game's
/// container also checks its own privacy setting against that player. RPC_RequestStack here only
/// runs the open request, whereas in the game it stacks the player's items into the container.
/// </summary>
public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null)
        {
            return;
        }
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
    }

    private void OnDestroyed()
    {
        if (m_nview && m_nview.IsOwner())
        {
            DropAllItems();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsOwner()
    {
        return m_nview.IsOwner();
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private bool CheckAccess(long playerID)
    {
        return PrivateArea.CheckAccess(transform.position, 0f, false);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !CheckAccess(player.GetPlayerID()))
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner())
        {
            bool granted = !m_inUse && CheckAccess(playerID);
            if (granted)
            {
                m_nview.GetZDO().SetOwner(uid);
            }
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
        }
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer && InventoryGui.instance)
        {
            InventoryGui.instance.Show(this);
        }
    }

    private void RPC_RequestStack(long uid, long playerID)
    {
        RPC_RequestOpen(uid, playerID);
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (m_nview.IsOwner())
        {
            bool granted = !m_inUse && CheckAccess(playerID);
            if (granted)
            {
                m_nview.GetZDO().SetOwner(uid);
            }
            m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", granted);
        }
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer)
        {
            Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        }
    }

    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
        m_inventory.GetAllItems().Clear();
        Save();
    }

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner())
        {
            Save();
        }
    }

    public void Save()
    {
        ZPackage package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(package.GetArray()));
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public bool Load()
    {
        if (m_nview.GetZDO().DataRevision == m_lastRevision)
        {
            return false;
        }
        m_lastRevision = m_nview.GetZDO().DataRevision;
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (items.Length == 0)
        {
            return false;
        }
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(items)));
        m_loading = false;
        return true;
    }
}
