/*
 * Adjusts the trader's bag-row upgrades each time its stock is listed. The first two row purchases
 * get later required global keys, and a third row purchase priced at 3000 is added, copying its
 * effects and icon from the second. The ThirdPurchaseKey check stops repeat calls from adding it
 * twice, and nothing is added when the second purchase is missing.
 */
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class InventoryUpgradeProgression
    {
        internal const string ThirdPurchaseKey = "valheim.epiclootprogressionfix.invslot3";

        private static void Prefix(Trader __instance)
        {
            if (__instance.m_name != "$npc_haldor") return;
            Trader.TradeItem second = null;
            bool added = false;
            // Entries are recognised by their increment key and buy key, not by their position in
            // the list.
            foreach (Trader.TradeItem item in __instance.m_items)
            {
                if (item.m_incrementKey != "invrows") continue;
                if (item.m_buyKey == "invslot1")
                {
                    item.m_requiredGlobalKey = "defeated_gdking";
                }
                else if (item.m_buyKey == "invslot2")
                {
                    item.m_requiredGlobalKey = "defeated_bonemass";
                    second = item;
                }
                else if (item.m_buyKey == ThirdPurchaseKey)
                {
                    added = true;
                }
            }
            if (second == null || added) return;
            __instance.m_items.Add(new Trader.TradeItem
            {
                m_price = 3000,
                m_requiredGlobalKey = "defeated_goblinking",
                m_levelUpEffect = second.m_levelUpEffect,
                m_buyPlayerEffects = second.m_buyPlayerEffects,
                m_icon = second.m_icon,
                m_name = "Roomier pockets",
                m_tooltip = "Permanently adds one inventory row (8 slots).",
                m_buyKey = ThirdPurchaseKey,
                m_incrementKey = "invrows",
                m_incrementAmount = 1
            });
        }
    }
}
