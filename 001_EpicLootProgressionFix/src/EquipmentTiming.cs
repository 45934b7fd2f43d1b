/*
 * Reworks the player's minor-action queue through Harmony patches installed by Initialize. Queued
 * equips of worn gear are capped in length and followed by a shorter pause. Equip toggles pressed
 * during an attack, or instant-equip toggles pressed during a dodge, are stored in Pressed and
 * replayed from the queue update once both end. Jump and dodge clear only the non-equip actions.
 * The queue and its pause are read and written through field references to the player's private
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class EquipmentTiming
{
	private const float WearableSeconds = 0.8f, PauseSeconds = 0.15f, NativePauseSeconds = 0.3f;

	internal static void Initialize(IntegrationPatches harmony)
	{
		Type patch = typeof(EquipmentTiming);
		harmony.Patch(AccessTools.Method(typeof(Player), "QueueEquipAction"),
			postfix: new HarmonyMethod(patch, nameof(SetDuration)));
		harmony.Patch(AccessTools.Method(typeof(Player), "QueueUnequipAction"),
			postfix: new HarmonyMethod(patch, nameof(SetDuration)));
		harmony.Patch(AccessTools.Method(typeof(Player), "UpdateActionQueue"),
			new HarmonyMethod(patch, nameof(RememberAction)), new HarmonyMethod(patch, nameof(ShortenPause)));
		harmony.Patch(AccessTools.Method(typeof(Player), "CheckRun"),
			new HarmonyMethod(patch, nameof(PauseSprintForEquip)));
		harmony.Patch(ToggleMethod, prefix: new HarmonyMethod(patch, nameof(HoldOrSupersede)));
		harmony.Patch(AccessTools.Method(typeof(Player), "OnJump"), transpiler: new HarmonyMethod(patch, nameof(KeepThroughJump)));
		harmony.Patch(AccessTools.Method(typeof(Player), "UpdateDodge"), transpiler: new HarmonyMethod(patch, nameof(KeepThroughDodge)));
	}

	private static bool IsEquipAction(Player.MinorActionData action) =>
		action.m_type is Player.MinorActionData.ActionType.Equip or Player.MinorActionData.ActionType.Unequip;

	/// <summary>
	/// Returning false with __result set to false skips the original CheckRun, so sprinting stays
	/// off while any equip or unequip waits in the queue.
	/// </summary>
	private static bool PauseSprintForEquip(Player __instance, ref bool __result)
	{
		foreach (Player.MinorActionData action in ActionQueue(__instance))
		{
			if (!IsEquipAction(action)) continue;
			__result = false;
			return false;
		}

		return true;
	}

	private static bool IsWearable(ItemDrop.ItemData item) => item is not null && item.m_shared.m_itemType is
		ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or
		ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.Utility;

	private static bool IsHandItem(ItemDrop.ItemData item) => item?.m_shared.m_itemType is
		ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or
		ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or
		ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Shield;

	private static readonly List<ItemDrop.ItemData> Pressed = new();

	private static bool HoldOrSupersede(Player __instance, ItemDrop.ItemData item, ref bool __result)
	{
		if (__instance != Player.m_localPlayer || item is null || !item.IsEquipable()) return true;
		// && binds tighter than ||, so any toggle during an attack is held, but during a dodge
		// only items that equip instantly are held.
		if (__instance.InAttack() || __instance.InDodge() && item.m_shared.m_equipDuration <= 0f)
		{
			// A second press of the same item while it is held cancels the first. Setting __result
			// to true reports the toggle as handled without running it.
			if (!Pressed.Remove(item)) Pressed.Add(item);
			__result = true;
			return false;
		}

		// Equipping a tool supersedes a pending hand-item equip.
		if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && item.m_shared.m_equipDuration <= 0f &&
			!__instance.IsItemEquiped(item))
		{
			ActionQueue(__instance).RemoveAll(action => action.m_type == Player.MinorActionData.ActionType.Equip &&
				IsHandItem(action.m_item));
		}

		return true;
	}

	private static void ApplyPressed(Player player)
	{
		if (Pressed.Count == 0 || player != Player.m_localPlayer || player.InAttack() || player.InDodge()) return;
		// The list is copied and emptied before replay, so a toggle that gets held again is kept
		// for the next update and does not change the list being looped over. Items no longer in
		// the inventory are dropped.
		ItemDrop.ItemData[] items = Pressed.ToArray();
		Pressed.Clear();
		foreach (ItemDrop.ItemData item in items)
		{
			if (player.GetInventory().ContainsItem(item)) Toggle(player, item);
		}
	}

	private static void SetDuration(Player __instance, ItemDrop.ItemData item)
	{
		if (!IsWearable(item)) return;
		List<Player.MinorActionData> actions = ActionQueue(__instance);
		// Searches from the end to reach the action just queued for this item. A duration of 1.5s
		// becomes 0.8s, while 0.5s stays as it is.
		for (int i = actions.Count - 1; i >= 0; i--)
		{
			if (actions[i].m_item != item || !IsEquipAction(actions[i])) continue;
			actions[i].m_duration = Mathf.Min(actions[i].m_duration, WearableSeconds);
			return;
		}
	}

	private static bool RememberAction(Player __instance, out Player.MinorActionData __state)
	{
		__state = null;
		ApplyPressed(__instance);
		List<Player.MinorActionData> actions = ActionQueue(__instance);
		// When the head equip would start during a dodge, its animation flag is reset and the
		// original update is skipped, so the action waits in the queue until the dodge ends.
		if (ActionPause(__instance) <= 0f && actions.Count > 0 && IsEquipAction(actions[0]) && __instance.InDodge())
		{
			if (ActionAnimation(__instance) is not null)
			{
				Animation(__instance).SetBool(ActionAnimation(__instance), false);
				ActionAnimation(__instance) = null;
			}

			return false;
		}

		// The head action can finish this update only when the pause has expired; otherwise null
		// is passed on.
		__state = ActionPause(__instance) <= 0f && actions.Count > 0 ? actions[0] : null;
		return true;
	}

	private static void ShortenPause(Player __instance, Player.MinorActionData __state)
	{
		if (__state is null || __state.m_type == Player.MinorActionData.ActionType.Reload || !IsWearable(__state.m_item)) return;
		// If the action is still queued, it did not finish, so the current pause belongs to
		// something else.
		if (ActionQueue(__instance).Contains(__state)) return;
		// Only the native 0.3s pause is shortened; hand-item timing stays untouched.
		if (Mathf.Approximately(ActionPause(__instance), NativePauseSeconds)) ActionPause(__instance) = PauseSeconds;
	}

	/// <summary>
	/// A jump keeps equips and unequips, plus reloads of items that StaffReload.Reloads accepts. A
	/// dodge keeps only equips and unequips.
	/// </summary>
	private static void ClearForJump(Player player) => ClearExcept(player, action => IsEquipAction(action) ||
		action.m_type == Player.MinorActionData.ActionType.Reload && StaffReload.Reloads(action.m_item));

	private static void ClearForDodge(Player player) => ClearExcept(player, IsEquipAction);

	private static void ClearExcept(Player player, Predicate<Player.MinorActionData> keep)
	{
		ActionQueue(player).RemoveAll(action => !keep(action));
	}

	/// <summary>
	/// Swaps the ClearActionQueue call in OnJump for ClearForJump. The count and the message state
	/// that exactly one match is expected.
	/// </summary>
	private static IEnumerable<CodeInstruction> KeepThroughJump(IEnumerable<CodeInstruction> instructions) =>
		Transpilers.CallInstead(instructions, instruction => instruction.Calls(ClearActionQueueMethod),
			AccessTools.Method(typeof(EquipmentTiming), nameof(ClearForJump)), 1,
			"Player.OnJump changed; expected one action queue clear.");

	private static IEnumerable<CodeInstruction> KeepThroughDodge(IEnumerable<CodeInstruction> instructions) =>
		Transpilers.CallInstead(instructions, instruction => instruction.Calls(ClearActionQueueMethod),
			AccessTools.Method(typeof(EquipmentTiming), nameof(ClearForDodge)), 1,
			"Player.UpdateDodge changed; expected one action queue clear.");

	/// <summary>
	/// Field references give ref access, so assigning to a call such as ActionPause(player) writes
	/// the private field.
	/// </summary>
	private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue =
		AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

	private static readonly AccessTools.FieldRef<Player, float> ActionPause =
		AccessTools.FieldRefAccess<Player, float>("m_actionQueuePause");

	private static readonly AccessTools.FieldRef<Player, string> ActionAnimation =
		AccessTools.FieldRefAccess<Player, string>("m_actionAnimation");

	private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animation =
		AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

	/// <summary>
	/// ToggleMethod must stay above Toggle, because static initializers run in textual order and
	/// Toggle is built from ToggleMethod.
	/// </summary>
	private static readonly MethodInfo ToggleMethod = AccessTools.Method(typeof(Player), "ToggleEquipped");
	private static readonly Func<Player, ItemDrop.ItemData, bool> Toggle =
		AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, bool>>(ToggleMethod);
	private static readonly MethodInfo ClearActionQueueMethod =
		AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ClearActionQueue));
}
