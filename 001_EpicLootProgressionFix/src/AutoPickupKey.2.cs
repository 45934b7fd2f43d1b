/*
 * When EquipmentAndQuickSlots is loaded, this reads its six quick slot hotkey settings. It moves
 * the game's AutoPickup binding from V to right bracket whenever any of those hotkeys uses V. The
 * check runs once at startup if ZInput exists, and again after each ZInput load, reset or rebind,
 * so a reset or rebind back onto V is moved again.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLootProgressionFix;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Keeps auto pickup off any of EquipmentAndQuickSlots' hotkeys, rebinds included.</summary>
internal static class AutoPickupKey
{
	private static readonly ConfigEntry<KeyboardShortcut>[] quickSlotKeys = new ConfigEntry<KeyboardShortcut>[6];

	internal static void Initialize(Harmony harmony, ManualLogSource log)
	{
		if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var quickSlots)) return;
		for (var index = 0; index < quickSlotKeys.Length; index++)
		{
			var name = $"Quick slot hotkey {index + 1}";
			if (!quickSlots.Instance.Config.TryGetEntry(
				    "Hotkeys",
				    name,
				    out quickSlotKeys[index]))
				throw new InvalidOperationException("EquipmentAndQuickSlots' hotkey settings moved.");
		}
		// Each of these methods gets the same postfix, and the quick slot entries are read fresh
		// on every call, so later config changes count.
		foreach (var method in new[] { "Load", "Reset", "ResetToDefault", "OnRebindComplete" })
		{
			var target = AccessTools.Method(typeof(ZInput), method);
			if (target == null) throw new MissingMethodException(typeof(ZInput).FullName, method);
			harmony.Patch(target, postfix: new HarmonyMethod(typeof(AutoPickupKey), nameof(SeparateFromQuickSlot)));
		}

		if (ZInput.instance != null) SeparateFromQuickSlot(ZInput.instance);
		log.LogInfo("Auto pickup uses right bracket when V overlaps a quick slot; other personal bindings stay unchanged.");
	}

	// Rebinds auto pickup only while it sits on V and a quick slot hotkey also uses V.
	private static void SeparateFromQuickSlot(ZInput __instance)
	{
		if (!quickSlotKeys.Any(key => key.Value.MainKey == KeyCode.V)) return;
		var autoPickup = __instance.GetButtonDef("AutoPickup");
		if (autoPickup != null && string.Equals(autoPickup.GetActionPath(true), "<Keyboard>/v",
			    StringComparison.OrdinalIgnoreCase)) autoPickup.Rebind("<Keyboard>/rightBracket");
	}
}
