// Stand-in for the game (assembly_valheim): a barrel that turns one item into another over time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Interactable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public Transform m_roofCheckPoint;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private bool m_exposed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating("SlowUpdate", 2f, 2f);
    }

    public string GetHoverText()
    {
        int content = GetContent();
        return Localization.instance.Localize(m_name + (content == 0 ? " ( $piece_container_empty )\n[$KEY_Use] $piece_fermenter_add" : GetFermentationTime() > m_fermentationDuration ? " ( $piece_fermenter_ready )" : " ( $piece_fermenter_fermenting )"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetContent() == 0 || GetFermentationTime() <= m_fermentationDuration)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetContent() != 0 || m_exposed || m_conversion.Find(conversion => conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) == null
            || !user.GetInventory().RemoveItem(item, 1))
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
        return true;
    }

    public void SlowUpdate()
    {
        UpdateCover(2f, false);
    }

    private void UpdateCover(float dt, bool forceUpdate)
    {
        if (m_roofCheckPoint)
        {
            Cover.GetCoverForPoint(m_roofCheckPoint.position, out float cover, out bool roofed);
            m_exposed = !roofed || cover < 0.7f;
        }
    }

    private int GetContent()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_item);
    }

    private double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - start).TotalSeconds;
    }

    private void RPC_AddItem(long sender, int itemHash, bool cheated)
    {
        if (m_nview.IsOwner() && GetContent() == 0)
        {
            // Stores the hash of the item's prefab name, which RPC_Tap matches against each
            // conversion's m_from prefab name hash; the game keeps the prefab name as a string
            // instead.
            m_nview.GetZDO().Set(ZDOVars.s_item, itemHash);
            m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        }
    }

    private void RPC_Tap(long sender)
    {
        int content = GetContent();
        if (!m_nview.IsOwner() || content == 0 || GetFermentationTime() <= m_fermentationDuration)
        {
            return;
        }
        ItemConversion conversion = m_conversion.Find(candidate => candidate.m_from.gameObject.name.GetStableHashCode() == content);
        if (conversion != null)
        {
            Transform point = m_outputPoint ? m_outputPoint : transform;
            for (int i = 0; i < conversion.m_producedItems; i++)
            {
                Instantiate(conversion.m_to.gameObject, point.position, point.rotation);
            }
        }
        m_nview.GetZDO().Set(ZDOVars.s_item, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
    }
}
