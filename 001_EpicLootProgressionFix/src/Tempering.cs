/*
 * Patches the Epic Loot temper panel. The button patch turns tempering off whenever temper data is
 * missing or its chance is zero. For a stacked item in the local player's bag, the start patch
 * refuses to begin without a free slot. The finish patch splits one item off the stack before the
 * original tempers and points the selected element and the temper data at that single item. Its
 * postfix then refreshes the selected row and adds a list row for the rest of the stack.
 */
using System;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(TemperPanel), nameof(TemperPanel.CanTemper))]
internal static class TemperingChanceButton
{
  internal static readonly AccessTools.FieldRef<TemperPanel, TemperData> Data =
    AccessTools.FieldRefAccess<TemperPanel, TemperData>("temperData");

  private static void Postfix(TemperPanel __instance, ref bool __result)
  {
    // A null data object makes the lifted comparison false, so the button is off when data is
    // missing as well as when the chance is zero.
    __result &= Data(__instance)?.probability > 0f;
  }
}

internal static class TemperOneOfStack
{
  private static readonly Func<TemperPanel, Player, bool> HaveRequirements =
    AccessTools.MethodDelegate<Func<TemperPanel, Player, bool>>(
      AccessTools.Method(typeof(TemperPanel), "HaveRequirements"));

  private static ItemDrop.ItemData Stacked(TemperPanel panel)
  {
    ItemDrop.ItemData item = panel.selectedItemElement ?
      panel.selectedItemElement._item : null;
    Player player = Player.m_localPlayer;
    // Only a real stack of two or more that is still in the local player's inventory qualifies.
    // Single items and items outside that inventory return null and take the normal path.
    if (item == null || item.m_stack <= 1 || !player ||
      !player.GetInventory().ContainsItem(item))
    {
      return null;
    }

    return item;
  }

  private static void NoRoom(ItemDrop.ItemData item)
  {
    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
      "Make room in the bag to temper one " +
      Localization.instance.Localize(item.m_shared.m_name) + " from the stack.");
  }

  [HarmonyPatch(typeof(TemperPanel), nameof(TemperPanel.OnStartTemper))]
  private static class Start
  {
    private static bool Prefix(TemperPanel __instance)
    {
      // If tempering is already running, the stack check is skipped and the original runs
      // unchanged.
      ItemDrop.ItemData item = __instance.IsTempering() ? null : Stacked(__instance);
      if (item == null || Player.m_localPlayer.GetInventory().HaveEmptySlot())
      {
        return true;
      }

      NoRoom(item);
      return false;
    }
  }

  [HarmonyPatch(typeof(TemperPanel), nameof(TemperPanel.OnTemper))]
  private static class Finish
  {
    private static bool Prefix(TemperPanel __instance, out ItemDrop.ItemData __state)
    {
      __state = null;
      ItemDrop.ItemData stack = Stacked(__instance);
      // Every case the original would reject by itself falls through to it unchanged, so the stack
      // is split only when tempering can go ahead.
      if (stack == null || TemperingChanceButton.Data(__instance) == null ||
        !__instance.selectedEnchantmentElement ||
        !HaveRequirements(__instance, Player.m_localPlayer))
      {
        return true;
      }

      ItemDrop.ItemData single = ServingTrayStacks.TakeOne(
        Player.m_localPlayer.GetInventory(), stack);
      // A null result from TakeOne is handled like having no room to split, and the original is
      // skipped.
      if (single == null)
      {
        NoRoom(stack);
        return false;
      }

      __instance.selectedItemElement._item = single;
      // The temper data is rebuilt for the single item with the selected effect, so the original
      // reads that item instead of the stack.
      TemperingChanceButton.Data(__instance) = new TemperData(single,
        __instance.selectedEnchantmentElement._effect.EffectType);
      // The remaining stack reaches the postfix through __state, where null means no split took
      // place.
      __state = stack;
      return true;
    }

    private static void Postfix(TemperPanel __instance, ItemDrop.ItemData __state)
    {
      if (__instance.selectedItemElement)
      {
        // Setting the element's own item again refreshes the selected row whether or not a split
        // happened.
        __instance.selectedItemElement.SetItem(__instance.selectedItemElement._item);
      }
      if (__state == null)
      {
        return;
      }

      // The selected row now holds the split item, so a new row is built for the remaining stack.
      // It takes its index from the shared element list, and clicking it selects it unless
      // tempering is in progress.
      GameObject row = UnityEngine.Object.Instantiate(__instance.itemListPrefab,
        __instance.itemListRoot);
      row.SetActive(true);
      ItemElement element = row.GetComponent<ItemElement>();
      element.SetItem(__state);
      element.index = ItemElement.elements.IndexOf(element);
      element.button.onClick.AddListener(() =>
      {
        if (!__instance.IsTempering())
        {
          __instance.SetSelectedItem(element);
        }
      });
    }
  }
}
