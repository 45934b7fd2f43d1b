/*
 * When the HUD mod is loaded, its cooking-station tooltip is wired into the station previews.
 * Initialize finds the tooltip type, the option property and BuildLines by reflection. It hands
 * BuildLines and a live reader of the option to StationInputPreviews through a deferred
 * set-and-clear pair. It then gives the HUD's append step a skipping prefix and gives BuildLines a
 * transpiler that sends its item-name lookup to ItemName.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

// FedoHud appends its cooking-station tooltip through AppendToSwitch. While
// station previews are enabled that append is skipped; its BuildLines output
// is shown there instead, with item names localized.
// FedoHud's own mod option still hides or shows its cooking-timer segments.
internal static class StationInputFedo
{
  internal static void Initialize(IntegrationPatches harmony)
  {
    // Without the plugin nothing is patched and the preview delegates are left untouched.
    if (!PluginIds.TryGet("fedo.hud", out var plugin))
      return;
    var assembly = plugin.Instance.GetType().Assembly;
    // Passing true makes a missing type throw, just as the property and lookup checks below throw,
    // so a changed HUD mod stops Initialize before anything is patched.
    var tooltip = assembly.GetType("FedoHud.CookingStationTooltip", true)!;
    var option = AccessTools.Property(plugin.Instance.GetType(), "ShowCookingTooltip")
      ?? throw new MissingMemberException("FedoHud's cooking preference changed.");
    var show = AccessTools.MethodDelegate<Func<CookingStation, string>>(
      AccessTools.Method(tooltip, "BuildLines"));
    IntegrationChanges.Defer(() =>
    {
      StationInputPreviews.CookingTimers = show;
      StationInputPreviews.ShowCookingTimers = () => (bool)option.GetValue(plugin.Instance);
    }, () =>
    {
      StationInputPreviews.CookingTimers = null;
      StationInputPreviews.ShowCookingTimers = null;
    });
    harmony.Patch(AccessTools.Method(tooltip, "AppendToSwitch"),
      new HarmonyMethod(typeof(StationInputFedo), nameof(UseFinalSwitch)));
    harmony.Patch(AccessTools.Method(tooltip, "BuildLines"),
      transpiler: new HarmonyMethod(typeof(StationInputFedo), nameof(LocalizeTimerItems)));
  }

  /// <summary>
  /// A Harmony prefix that returns false skips the original, so the HUD's own append runs only
  /// while StationInputPreviews is disabled.
  /// </summary>
  static bool UseFinalSwitch() => !OptionalIntegrations.Enabled(typeof(StationInputPreviews));

  static IEnumerable<CodeInstruction> LocalizeTimerItems(IEnumerable<CodeInstruction> instructions)
  {
    var source = instructions.ToList();
    var lookup = source.Where(instruction =>
      instruction.operand is MethodInfo method &&
      method.Name == "LocalizeOrRaw" &&
      method.DeclaringType!.FullName == "FedoHud.GameLocalization").ToArray();
    // Exactly one match is required, because with none or several there is no single call to
    // redirect.
    if (lookup.Length != 1)
      throw new InvalidOperationException("FedoHud's cooking item-name lookup changed.");
    lookup[0].operand = AccessTools.Method(typeof(StationInputFedo), nameof(ItemName));
    return source;
  }

  static string ItemName(string prefabName)
  {
    // The raw prefab name is localized when ObjectDB is not ready, the prefab is unknown or it has
    // no ItemDrop; otherwise the item's shared name token is localized.
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
    return Localization.instance.Localize(drop ? drop.m_itemData.m_shared.m_name : prefabName);
  }
}
