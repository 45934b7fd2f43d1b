// Stand-in for the game (assembly_valheim): a trader.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public EffectList m_levelUpEffect = new EffectList();
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
            {
                available.Add(item);
            }
        }
        return available;
    }
}
