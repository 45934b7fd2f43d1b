/*
 * Before Haldor's trade list is built, the inventory-row purchases invslot1 and invslot2 get
 * boss-defeat global keys as requirements. When invslot2 exists and the third purchase is missing,
 * a third row purchase is appended, reusing the second's effects and icon. The presence check
 * stops repeated calls from adding it twice.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Haldor's inventory-row purchases unlock with boss progress, and a third row purchase
/// is appended after the second one when it is missing.
/// </summary>
[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class InventoryUpgradeProgression
{
  /// <summary>
  /// Buy key of the appended row purchase, also used to detect that it is already in the list.
  /// </summary>
  internal const string ThirdPurchaseKey = "valheim.epiclootprogressionfix.invslot3";

  private static void Prefix(Trader __instance)
  {
    if (__instance.m_name != "$npc_haldor") return;
    Trader.TradeItem second = null;
    bool thirdPresent = false;
    foreach (Trader.TradeItem item in __instance.m_items)
      if (item.m_incrementKey == "invrows")
      {
        if (item.m_buyKey == "invslot1") item.m_requiredGlobalKey = "defeated_gdking";
        else if (item.m_buyKey == "invslot2")
        {
          item.m_requiredGlobalKey = "defeated_bonemass";
          second = item;
        }
        else if (item.m_buyKey == ThirdPurchaseKey) thirdPresent = true;
      }

    if (second == null || thirdPresent) return;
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
