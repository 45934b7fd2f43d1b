/*
 * Resets a shard item's display variant to zero each time the item is initialized on drop, cloned
 * or loaded. Three Harmony postfixes pass the finished item to one shared check. That check acts
 * only when the shared data declares one variant and one icon.
 */
using EpicLoot.Crafting;
using HarmonyLib;
using JetBrains.Annotations;

namespace EpicLootProgressionFix;

internal static class ShardstoneVariants
{
	private static void Normalize(ItemDrop.ItemData? item)
	{
		// A null item or null shared data, a variant that is already zero, or more than one
		// declared variant leaves the item untouched.
		if (item?.m_shared is { } data && item.m_variant != 0 && data.m_variants == 1)
		{
			if (data.m_icons?.Length == 1
				&& EpicLoot.ItemDataExtensions.IsShardStone(item))
			{
				item.m_variant = 0;
			}
		}
	}

	[HarmonyPatch(typeof(ItemDrop_Awake_Patch), nameof(ItemDrop_Awake_Patch.InitializeItemData))]
	[UsedImplicitly]
	private static class Created
	{
		private static void Postfix(ItemDrop.ItemData itemData)
		{
			Normalize(itemData);
		}
	}

	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone))]
	[UsedImplicitly]
	private static class Copied
	{
		private static void Postfix(ItemDrop.ItemData __result)
		{
			Normalize(__result);
		}
	}

	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Load), typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item))]
	[UsedImplicitly]
	private static class Loaded
	{
		/// <summary>
		/// __1 is Load's second argument, the item being filled in from the package.
		/// </summary>
		private static void Postfix(ItemDrop.ItemData __1)
		{
			Normalize(__1);
		}
	}
}
