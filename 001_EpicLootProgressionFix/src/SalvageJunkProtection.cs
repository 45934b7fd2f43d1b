/*
 * Keeps EpicLoot's Junk-mode salvage from counting or consuming favorite-protected items, while
 * other conversions and enchanting removals run as before. Three static flags carry context from
 * outer calls to inner inventory calls. The recipe-listing patch raises ListingJunk, the
 * DoMainAction patch raises ConvertingJunk after rechecking costs, and the InventoryManagement
 * CountItem/RemoveItem patch raises FilteringInventory. The Inventory.CountItems and
 * Inventory.RemoveItem prefixes replace the game's logic only while those flags are up. Every
 * scope saves the prior flag in __state and restores it in a Finalizer, so nested or throwing
 * calls leave the flags as they found them.
 */
namespace EpicLootProgressionFix
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Reflection.Emit;
	using EpicLoot;
	using EpicLoot.CraftingV2;
	using EpicLoot_UnityLib;
	using HarmonyLib;
	using Jotunn.Extensions;
	using UnityEngine;

	// Salvage's recipe, result, action, and material displays should not turn protected equipment
	// into invisible ingredients. Regular enchanting removals are unchanged.
	internal static class SalvageJunkProtection
	{
		/// <summary>
		/// Up while GetConversionRecipes builds a Junk list; the CountItem scope reads it to start
		/// filtering.
		/// </summary>
		internal static bool ListingJunk;
		/// <summary>
		/// Up for the whole of a Junk DoMainAction. The payment prefix needs both this and
		/// FilteringInventory before it takes over removal.
		/// </summary>
		internal static bool ConvertingJunk;
		/// <summary>
		/// While true, the Inventory count and removal prefixes use CanUse instead of the game's
		/// own logic.
		/// </summary>
		internal static bool FilteringInventory;

		/// <summary>
		/// Bound to the non-public Inventory.Changed(bool, bool). The payment prefix edits stacks
		/// directly and skips the original, so it calls this afterwards to run the inventory's
		/// change handling.
		/// </summary>
		internal static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
			AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

		/// <summary>
		/// A null panel counts as not Junk.
		/// </summary>
		internal static bool IsJunk(ConvertUI panel) => panel != null && GameFields.ConversionMode(panel) == MaterialConversionType.Junk;

		/// <summary>
		/// Reports the mode of the first active ConvertUI on an open table. This lets counts made
		/// while the salvage panel is merely on screen also be filtered. It returns false when the
		/// table is missing or inactive, or when no salvage panel is active.
		/// </summary>
		internal static bool ShowingJunk()
		{
			EnchantingTableUI ui = EnchantingTableUI.instance;
			if (ui == null || !ui.gameObject.activeInHierarchy)
			{
				return false;
			}

			foreach (EnchantingTableUIPanelBase panel in ui.Panels)
			{
				if (panel is ConvertUI salvage && salvage.isActiveAndEnabled)
				{
					return IsJunk(salvage);
				}
			}

			return false;
		}

		/// <summary>
		/// A null name matches any name and a negative quality matches any quality. matchWorldLevel
		/// rejects items below Game.m_worldLevel. Before Plugin.Ready, or with no local player,
		/// nothing is usable, so counts become 0 and payment takes nothing. Items outside the
		/// player's own inventory are judged by the storage favorite rule.
		/// </summary>
		internal static bool CanUse(Inventory inventory, ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
		{
			Player player = Player.m_localPlayer;
			if (!Plugin.Ready || player == null || name != null && item.m_shared.m_name != name || quality >= 0 && item.m_quality != quality || matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
			{
				return false;
			}

			return inventory != player.GetInventory()
				? !FavoriteProtection.IsFavoriteInStorage(item)
				: !FavoriteProtection.IsFavorite(player, item);
		}

		/// <summary>
		/// Sums the stacks that CanUse accepts. For example, stacks of 5 and 3 where the 3 is a
		/// favorite count as 5. The default quality of -1 accepts any quality.
		/// </summary>
		internal static int Count(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true)
		{
			int count = 0;
			foreach (ItemDrop.ItemData item in inventory.GetAllItems())
			{
				if (CanUse(inventory, item, name, quality, matchWorldLevel))
				{
					count += item.m_stack;
				}
			}

			return count;
		}
	}

	// While salvage recipes are listed, material counts leave protected items out.
	[HarmonyPatch(typeof(EnchantingUIController), nameof(EnchantingUIController.GetConversionRecipes))]
	internal static class SalvageJunkRecipeCounts
	{
		/// <summary>
		/// __0 is the requested conversion type; the old flag is kept so the Finalizer can restore
		/// it.
		/// </summary>
		private static void Prefix(MaterialConversionType __0, out bool __state)
		{
			__state = SalvageJunkProtection.ListingJunk;
			SalvageJunkProtection.ListingJunk = __0 == MaterialConversionType.Junk;
		}

		private static void Finalizer(bool __state) => SalvageJunkProtection.ListingJunk = __state;
	}

	[HarmonyPatch]
	internal static class SalvageJunkMaterialScope
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(InventoryManagement), nameof(InventoryManagement.CountItem), new[] { typeof(string) });
			yield return AccessTools.Method(typeof(InventoryManagement), nameof(InventoryManagement.RemoveItem), new[] { typeof(string), typeof(int) });
		}

		/// <summary>
		/// CountItem filters while Junk recipes are being listed or the Junk panel is showing.
		/// RemoveItem filters only during a Junk conversion. The flag is only ever raised here, so
		/// an enclosing scope's true is never cleared early.
		/// </summary>
		private static void Prefix(MethodBase __originalMethod, out bool __state)
		{
			__state = SalvageJunkProtection.FilteringInventory;
			bool counting = __originalMethod.Name == nameof(InventoryManagement.CountItem) &&
				(SalvageJunkProtection.ListingJunk || SalvageJunkProtection.ShowingJunk());
			if (SalvageJunkProtection.ConvertingJunk || counting)
			{
				SalvageJunkProtection.FilteringInventory = true;
			}
		}

		private static void Finalizer(bool __state) => SalvageJunkProtection.FilteringInventory = __state;
	}

	// This applies only during the salvage material count and actual removal.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) })]
	internal static class SalvageJunkInventoryCounts
	{
		// The name, quality and world-level arguments pass straight into Count; returning false
		// skips the game's count.
		private static bool Prefix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
		{
			if (!SalvageJunkProtection.FilteringInventory)
			{
				return true;
			}

			__result = SalvageJunkProtection.Count(__instance, __0, __1, __2);
			return false;
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
	internal static class SalvageJunkInventoryPayment
	{
		// Pay in stack order, but never remove a protected item. This matters only while
		// actually salvaging.
		private static bool Prefix(Inventory __instance, string __0, int __1, int __2, bool __3)
		{
			// Both flags are required, so removals outside an actual Junk salvage keep the game's
			// behavior.
			if (!SalvageJunkProtection.FilteringInventory || !SalvageJunkProtection.ConvertingJunk)
			{
				return true;
			}

			foreach (ItemDrop.ItemData item in __instance.GetAllItems())
			{
				if (!SalvageJunkProtection.CanUse(__instance, item, __0, __2, __3))
				{
					continue;
				}

				// Example: 7 needed from a usable 5, a favorite 4 and a usable 6. The loop takes
				// 5, skips the favorite, then takes 2, leaving stacks of 0, 4 and 4.
				int used = Math.Min(item.m_stack, __1);
				item.m_stack -= used;
				__1 -= used;
				if (__1 <= 0)
				{
					break;
				}
			}

			// Emptied stacks are dropped after the loop rather than during it, so the enumeration
			// is not disturbed.
			__instance.GetAllItems().RemoveAll(item => item.m_stack <= 0);
			SalvageJunkProtection.Changed(__instance, false, false);
			return false;
		}
	}

	// Recheck the selected salvage cost before converting. This cancellation path never changes
	// inventory.
	[HarmonyPatch(typeof(ConvertUI), nameof(ConvertUI.DoMainAction))]
	internal static class RecheckSalvageJunk
	{
		private static bool Prefix(ConvertUI __instance, out bool __state)
		{
			__state = SalvageJunkProtection.ConvertingJunk;
			if (!SalvageJunkProtection.IsJunk(__instance))
			{
				return true;
			}

			// Raised before the cost check and kept through the original action. This makes the
			// InventoryManagement patches filter the counts and removals made during this call.
			SalvageJunkProtection.ConvertingJunk = true;
			List<InventoryItemListElement> costs = ConvertUI.GetConversionCost(
				__instance.AvailableItems.GetSelectedItems<ConversionRecipeUnity>());
			// Plugin.Ready is tested first, so the local player is only touched once the plugin is
			// ready. The no-cost cheat skips the material check.
			if (Plugin.Ready && (Player.m_localPlayer.NoCostCheat() || costs.All(cost =>
			    InventoryManagement.Instance.HasItem(cost.GetItem()))))
			{
				return true;
			}

			// Passes RefreshAvailableItems as the callback and picks the message by whether the
			// plugin initialized.
			FavoriteProtection.CancelSelection(__instance, __instance.RefreshAvailableItems, Plugin.Ready
				? "Salvage cancelled: not enough unprotected materials remain. Nothing was consumed."
				: "Salvage blocked: EpicLoot Progression Fix did not initialize. Fix the mod installation first.");
			return false;
		}

		/// <summary>
		/// Runs even when the Prefix cancels the action, so the flag is always restored.
		/// </summary>
		private static void Finalizer(bool __state) => SalvageJunkProtection.ConvertingJunk = __state;
	}
}
