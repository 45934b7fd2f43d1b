/*
 * Lets the trader sell an item when the inventory has no empty slot but existing matching stacks
 * can absorb the amount bought. The buy-button transpiler swaps the one empty-slot test for
 * HasRoom, and the Buy prefix checks HasRoom again before the purchase runs. When the optional
 * stacking plugin is present, Show and Sell first call its inventory-patching method so stack
 * sizes are current before capacity is judged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using EpicLoot.Data;
using HarmonyLib;

namespace EpicLootProgressionFix
{
  [HarmonyPatch(typeof(StoreGui))]
  internal static class TraderStacking
  {
    private static readonly FieldInfo SelectedItem = AccessTools.Field(typeof(StoreGui), "m_selectedItem");

    /// <summary>
    /// Bound to ItemInfo.IsStackable. HasRoom treats a null result as "these two items cannot share
    /// a stack".
    /// </summary>
    private static readonly Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>> StackData =
      AccessTools.MethodDelegate<Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>>(
        AccessTools.Method(typeof(ItemInfo), nameof(ItemInfo.IsStackable)));

    /// <summary>
    /// Null when the optional plugin is not loaded; the prefixes below then do nothing because of
    /// the null-conditional invoke.
    /// </summary>
    private static readonly Func<Inventory, bool> RefreshLimits = BindStackLimits();

    private static Func<Inventory, bool> BindStackLimits()
    {
      if (!PluginIds.TryGet("shudnal.ItemStacksItemWeights", out var plugin)) return null;
      var assembly = plugin.Instance.GetType().Assembly;
      // The second argument is true, so a missing type throws here, during static initialisation,
      // instead of yielding a null delegate.
      var processing = assembly.GetType("ItemStacksItemWeights.ItemProcessing", true);
      return AccessTools.MethodDelegate<Func<Inventory, bool>>(
        AccessTools.Method(processing, "PatchInventory"));
    }

    [HarmonyPatch(nameof(StoreGui.Show))]
    [HarmonyPrefix]
    private static void Show() => RefreshLimits?.Invoke(Player.m_localPlayer.GetInventory());

    [HarmonyPatch(nameof(StoreGui.SellItem))]
    [HarmonyPrefix]
    private static void Sell() => RefreshLimits?.Invoke(Player.m_localPlayer.GetInventory());

    /// <summary>
    /// Sums the free space in partial stacks that match the offer. Example: an offer of 50 with max
    /// stack 100, and stacks of 80 and 70, gives remaining 50, then 30, then 0, so it returns true.
    /// </summary>
    private static bool HasRoom(Inventory inventory, Trader.TradeItem offer)
    {
      if (inventory.HaveEmptySlot()) return true;
      if (offer?.m_prefab == null) return false;

      var purchased = offer.m_prefab.m_itemData;
      // The offer is capped at one full stack, so an oversized offer never needs more than one
      // stack's worth of room.
      var remaining = Math.Min(offer.m_stack, purchased.m_shared.m_maxStackSize);
      foreach (var existing in inventory.GetAllItems())
      {
        // A stack counts only if name, quality and world level match, it is not already full, and
        // the stacking check accepts it.
        if (existing.m_shared.m_name != purchased.m_shared.m_name ||
            existing.m_quality != purchased.m_quality ||
            existing.m_worldLevel != Game.m_worldLevel ||
            existing.m_stack >= existing.m_shared.m_maxStackSize ||
            StackData(purchased, existing) == null) continue;
        remaining -= existing.m_shared.m_maxStackSize - existing.m_stack;
        if (remaining <= 0) return true;
      }

      return false;
    }

    [HarmonyPatch(nameof(StoreGui.UpdateBuyButton))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> BuyButton(IEnumerable<CodeInstruction> instructions)
    {
      var code = instructions.ToList();
      var emptySlot = AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveEmptySlot));
      if (code.Count(instruction => instruction.Calls(emptySlot)) != 1)
        throw new InvalidOperationException("Trader purchase capacity check changed.");

      var index = code.FindIndex(instruction => instruction.Calls(emptySlot));
      // Jumps that targeted the original call must now land on the new first load. Otherwise the
      // extra arguments would be skipped on those paths.
      code.Insert(index, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]));
      code.Insert(index + 1, new CodeInstruction(OpCodes.Ldfld, SelectedItem));
      // The inventory is already on the stack, followed by this and m_selectedItem, so the call
      // becomes the static HasRoom(inventory, tradeItem).
      code[index + 2].opcode = OpCodes.Call;
      code[index + 2].operand = AccessTools.Method(typeof(TraderStacking), nameof(HasRoom));
      return code;
    }

    [HarmonyPatch(nameof(StoreGui.BuySelectedItem))]
    [HarmonyPrefix]
    private static bool Buy(Trader.TradeItem ___m_selectedItem)
    {
      var offer = ___m_selectedItem;
      return offer?.m_prefab == null || HasRoom(Player.m_localPlayer.GetInventory(), offer);
    }
  }
}
