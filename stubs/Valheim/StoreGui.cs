// Stand-in for the game (assembly_valheim): the trader's buy and sell screen.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public ItemDrop m_coinPrefab;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private List<Trader.TradeItem> m_listed = new List<Trader.TradeItem>();

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_rootPanel && m_instance.m_rootPanel.activeSelf;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    private void Update()
    {
        if (!m_rootPanel.activeSelf || !m_trader)
        {
            return;
        }
        UpdateBuyButton();
    }

    private void FillList()
    {
        m_listed = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        if (m_selectedItem != null && !m_listed.Contains(m_selectedItem))
        {
            m_selectedItem = null;
        }
    }

    private int GetPlayerCoins()
    {
        return Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }

    private void UpdateBuyButton()
    {
        bool canBuy = m_selectedItem != null && GetPlayerCoins() >= m_selectedItem.m_price && Player.m_localPlayer.GetInventory().HaveEmptySlot();
        if (m_buyButton)
        {
            m_buyButton.interactable = canBuy;
        }
    }

    public void SelectItem(Trader.TradeItem item)
    {
        m_selectedItem = item;
    }

    private void BuySelectedItem()
    {
        if (m_selectedItem == null || GetPlayerCoins() < m_selectedItem.m_price)
        {
            return;
        }
        ItemDrop.ItemData bought = m_selectedItem.m_prefab.m_itemData.Clone();
        bought.m_dropPrefab = m_selectedItem.m_prefab.gameObject;
        bought.m_stack = m_selectedItem.m_stack;
        if (Player.m_localPlayer.GetInventory().AddItem(bought))
        {
            Player.m_localPlayer.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        }
        FillList();
    }

    /// <summary>
    /// Selling here only refreshes the list, whereas the game removes the chosen item from the
    /// inventory and pays coins for it.
    /// </summary>
    private void SellItem()
    {
        FillList();
    }
}
