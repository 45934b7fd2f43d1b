/*
 * When the add-on with this plugin id is loaded, stops each of its item icons from subscribing to
 * the icon size setting. One shared handler resizes all existing icons instead. The transpiler
 * turns the single subscription call in the icon's Setup into a call that does nothing, so the
 * setting's event holds no icons. IntegrationChanges.Defer receives the matching pair of actions
 * that subscribe and unsubscribe the shared handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class InventoryIconLifetime {
  internal static void Initialize(IntegrationPatches harmony) {
    if (!PluginIds.TryGet("MK_BetterUI", out var plugin)) return;
    // Passing true makes GetType throw when the icon type is absent, instead of returning null.
    var updater = plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.ItemIconUpdater", true)!;
    var setting = AccessTools.Field(plugin.Instance.GetType(), "iconScaleSize")?.GetValue(null) as ConfigEntry<float>;
    var apply = AccessTools.Method(updater, "IconScaleSize_SettingChanged");
    if (setting is null || apply is null)
      throw new InvalidOperationException("BetterUI's inventory icon size setting changed.");
    harmony.Patch(AccessTools.Method(updater, "Setup"), postfix: null, transpiler:
      new HarmonyMethod(typeof(InventoryIconLifetime), nameof(SubscribeWithIcon)));
    IntegrationChanges.Defer(Subscribe, Unsubscribe);

    void Changed(object sender, EventArgs arguments) {
      // FindObjectsOfTypeAll also returns inactive icons. The truth test skips icons Unity has
      // already destroyed.
      foreach (var icon in Resources.FindObjectsOfTypeAll(updater))
        if (icon) apply.Invoke(icon, null);
    }

    void Subscribe() => setting.SettingChanged += Changed;
    void Unsubscribe() => setting.SettingChanged -= Changed;
  }

  static IEnumerable<CodeInstruction> SubscribeWithIcon(IEnumerable<CodeInstruction> instructions) {
    var instructionList = instructions.ToList();
    var subscribe = AccessTools.Method(typeof(ConfigEntry<float>), "add_SettingChanged");
    var subscription = instructionList.FindIndex(instruction => instruction.Calls(subscribe));
    // Exactly one subscription call must exist. Otherwise the setup has changed shape, and this
    // throws instead of patching blindly.
    if (subscription < 0 || instructionList.Count(instruction => instruction.Calls(subscribe)) != 1)
      throw new InvalidOperationException("BetterUI's inventory icon subscription changed.");
    // The opcode becomes Call because the static replacement takes the setting and the handler in
    // the order they already sit on the stack.
    instructionList[subscription].opcode = OpCodes.Call;
    instructionList[subscription].operand = AccessTools.Method(typeof(InventoryIconLifetime), nameof(SkipSubscription));
    return instructionList;
  }

  static void SkipSubscription(ConfigEntry<float> setting, EventHandler handler) {}
}
