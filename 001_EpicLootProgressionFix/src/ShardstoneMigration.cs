/*
 * Finds magic items whose socketed shardstones or runes no longer fit, returns those, and
 * recomputes stored values for sockets whose effect type is in RefreshedEffects. Repair handles
 * one item's returns. RefreshValues recomputes on a copied preview and writes back only the
 * sockets that changed. Player spawns and inventory changes queue one coroutine that runs a frame
 * later. Container reads and loads, and ground-item Start, Load and SlowUpdate, repair at once
 * when this client owns the object. The repairing flag stops re-entry while delivery or saving
 * fires these same hooks.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;

// Remove shardstones and runes whose current effect is invalid for the item, return them, and
// notify the player. Overflow is dropped just above the owner. Values of listed socket effects
// are recomputed.
[HarmonyPatch]
internal static class ShardstoneMigration
{
	/// <summary>
	/// Only sockets whose shard effect resolves to one of these types have their values recomputed.
	/// </summary>
	private static readonly HashSet<string> RefreshedEffects = new()
	{
		MagicEffectType.UseAdrenalineAsStamina, MagicEffectType.PerfectDodgeGivesSpeed,
		MagicEffectType.RestingHealthRegen, MagicEffectType.IncreaseMiningDrop, MagicEffectType.IncreaseTreeDrop,
		MagicEffectType.DaySailingSpeed, MagicEffectType.SailingSpeed
	};

	/// <summary>
	/// Bound to non-public Save methods so that repaired containers and ground items persist their
	/// new contents.
	/// </summary>
	private static readonly Action<Container> SaveContainer = AccessTools.MethodDelegate<Action<Container>>(
		AccessTools.Method(typeof(Container), "Save"));
	private static readonly Action<ItemDrop> SaveDrop = AccessTools.MethodDelegate<Action<ItemDrop>>(
		AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes));
	/// <summary>
	/// True while a player repair coroutine is pending, so bursts of inventory changes start only
	/// one.
	/// </summary>
	private static bool queued;
	private static bool repairing;

	// EpicLoot's effect definitions and the game's object databases must be loaded before items are inspected.
	private static bool Ready => Plugin.Ready && ZNetScene.instance != null && ObjectDB.instance != null &&
		MagicItemEffectDefinitions.AllDefinitions.Count > 0;

	/// <summary>
	/// Returns how many items went back to the player, or 0 when nothing was done. Conflicts are
	/// checked once before the sockets UI is closed, and again on a fresh read afterwards.
	/// </summary>
	internal static int Repair(ItemDrop.ItemData? item, Inventory? destination, Vector3 overflowPosition)
	{
		MagicItem? magic = item?.GetMagicItem();
		if (!Ready || magic == null || magic.Sockets.Count == 0 || item!.m_stack < 1)
		{
			return 0;
		}

		if (SocketConflicts.Returns(item, magic).Count == 0)
		{
			return 0;
		}

		RerollShardstones.CloseOpenSockets(item);
		magic = item.GetMagicItem();
		if (magic == null)
		{
			return 0;
		}

		List<SocketedEffect> invalid = SocketConflicts.Returns(item, magic);
		if (invalid.Count == 0)
		{
			return 0;
		}

		List<ItemDrop.ItemData> returns = [];
		foreach (SocketedEffect socket in invalid)
		{
			ItemDrop.ItemData? shard = ShardSocketManager.ReconstructShardItem(socket);
			if (shard == null)
			{
				// If any shard cannot be rebuilt, this gives up before anything is delivered or
				// saved.
				return 0;
			}

			// One shard per unit of the stack. For example, a stack of 3 with 2 invalid sockets
			// yields 6 returns.
			for (int i = 0; i < item.m_stack; i++)
			{
				returns.Add(shard.Clone());
			}
		}

		// When Deliver fails, the item is left unsaved and 0 is reported.
		if (!RerollShardstones.Deliver(item, magic, invalid, returns, destination, overflowPosition))
		{
			return 0;
		}

		item.SaveMagicItem(magic);
		RerollShardstones.NotifyReturns(destination);
		return returns.Count;
	}

	internal static bool RefreshValues(ItemDrop.ItemData? item)
	{
		MagicItem? magic = item?.GetMagicItem();
		if (!Ready || magic == null || magic.Sockets.Count == 0)
		{
			return false;
		}

		// affected is indexed in step with Sockets, marking the initialized sockets whose effect
		// type is listed.
		bool[] affected = magic.Sockets.Select(socket => socket != null &&
			socket.ShardType != ShardType.NotInitialized &&
			RefreshedEffects.Contains(Shards.GetShardEffect(item, socket.ShardType)?.EffectType)).ToArray();
		if (!affected.Any(value => value))
		{
			return false;
		}

		// The preview copies each socket, so recomputing does not touch the item's real sockets
		// until the changes are chosen.
		MagicItem preview = new()
		{
			Sockets = magic.Sockets
				.Select(socket => socket == null ? null : new SocketedEffect(
					socket.Effect, socket.SourcePrefab, socket.SourceRarity)
				{ ShardType = socket.ShardType, StackMultiplier = socket.StackMultiplier })
				.ToList()
		};
		ShardSocketManager.RecomputeSocketValues(item, preview);
		int[] changed = Enumerable.Range(0, affected.Length).Where(index => affected[index] && (
			magic.Sockets[index].Effect?.EffectType != preview.Sockets[index].Effect?.EffectType ||
			magic.Sockets[index].Effect?.EffectValue != preview.Sockets[index].Effect?.EffectValue ||
			magic.Sockets[index].StackMultiplier != preview.Sockets[index].StackMultiplier)).ToArray();
		if (changed.Length == 0)
		{
			return false;
		}

		// When this item is open in the sockets UI, that view is closed first and the whole check
		// runs again.
		if (SocketsUI.OpenEquipment == item)
		{
			RerollShardstones.CloseOpenSockets(item);
			return RefreshValues(item);
		}

		foreach (int index in changed)
		{
			magic.Sockets[index].Effect = preview.Sockets[index].Effect;
			magic.Sockets[index].StackMultiplier = preview.Sockets[index].StackMultiplier;
		}

		item.SaveMagicItem(magic);
		return true;
	}

	private static int RepairInventory(Inventory? inventory, Vector3 position, out bool changed)
	{
		changed = false;
		if (!Ready || repairing || inventory == null)
		{
			return 0;
		}

		repairing = true;
		try
		{
			int removed = 0;
			bool updated = false;
			// The loop goes over a snapshot, since returning shards can add items to this same
			// inventory.
			foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
			{
				removed += Repair(item, inventory, position);
				updated |= RefreshValues(item);
			}

			// Repair already notifies for its own returns, so this only covers changes to values
			// alone.
			if (updated)
			{
				RerollShardstones.NotifyReturns(inventory);
			}

			changed = removed > 0 || updated;
			return removed;
		}
		finally
		{
			repairing = false;
		}
	}

	[HarmonyPatch(typeof(Game), "SpawnPlayer"), HarmonyPostfix]
	private static void Spawned() => QueuePlayer(Player.m_localPlayer);

	[HarmonyPatch(typeof(Player), "OnInventoryChanged"), HarmonyPostfix]
	private static void InventoryChanged(Player __instance) => QueuePlayer(__instance);

	private static void QueuePlayer(Player? player)
	{
		if (queued || repairing || !Ready || player == null || player != Player.m_localPlayer || Game.instance == null)
		{
			return;
		}

		queued = true;
		Game.instance.StartCoroutine(RepairPlayer(player));
	}

	private static System.Collections.IEnumerator RepairPlayer(Player player)
	{
		// Waits a frame, then clears queued so that a later change can queue a new repair.
		yield return null;
		queued = false;
		if (player == null || player != Player.m_localPlayer || player.IsDead())
		{
			yield break;
		}

		// Overflow is placed one unit above the player.
		int removed = RepairInventory(player.GetInventory(), player.transform.position + Vector3.up, out _);
		if (removed > 0)
		{
			player.Message(MessageHud.MessageType.Center,
				"Returned incompatible shardstones and runes: " + removed + ". Full inventory overflow is on the ground.");
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
	private static void Leaving() => queued = false;

	// Owned containers are checked when their inventory is read and after they load.
	[HarmonyPatch(typeof(Container), nameof(Container.GetInventory)), HarmonyPostfix]
	private static void ContainerInventory(Container __instance, Inventory __result)
	{
		ZNetView? view = __instance.GetComponent<ZNetView>();
		// Only the owning client repairs, and SaveContainer runs only when something changed.
		if (!Ready || repairing || view == null || !view.IsValid() || !view.IsOwner())
		{
			return;
		}

		RepairInventory(__result, __instance.transform.position + Vector3.up, out bool changed);
		if (changed)
		{
			SaveContainer(__instance);
		}
	}

	[HarmonyPatch(typeof(Container), "Load"), HarmonyPostfix]
	private static void ContainerLoaded(Container __instance, bool __result)
	{
		// A failed load skips the check.
		if (__result)
		{
			ContainerInventory(__instance, __instance.GetInventory());
		}
	}

	[HarmonyPatch(typeof(ItemDrop), "Start"), HarmonyPostfix]
	private static void GroundStarted(ItemDrop __instance) => GroundItem(__instance);
	[HarmonyPatch(typeof(ItemDrop), "Load"), HarmonyPostfix]
	private static void GroundLoaded(ItemDrop __instance) => GroundItem(__instance);
	/// <summary>
	/// This runs repeatedly, but an item with no conflicts and no value changes returns early
	/// without saving.
	/// </summary>
	[HarmonyPatch(typeof(ItemDrop), "SlowUpdate"), HarmonyPostfix]
	private static void GroundUpdated(ItemDrop __instance) => GroundItem(__instance);

	private static void GroundItem(ItemDrop? drop)
	{
		ZNetView? view = drop?.GetComponent<ZNetView>();
		if (!Ready || repairing || view == null || !view.IsValid() || !view.IsOwner())
		{
			return;
		}

		repairing = true;
		try
		{
			// With no destination inventory, the returns go to Deliver with only the position
			// above the drop.
			int removed = Repair(drop!.m_itemData, null, drop.transform.position + Vector3.up);
			if (RefreshValues(drop.m_itemData) || removed > 0)
			{
				SaveDrop(drop);
			}
		}
		finally
		{
			repairing = false;
		}
	}
}
