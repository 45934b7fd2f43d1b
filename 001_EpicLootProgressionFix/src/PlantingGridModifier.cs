/*
 * Makes the planting add-on's grid modifier a rebindable game button instead of a fixed key.
 * Initialize finds the add-on's config, hint and input-state fields by reflection, then patches
 * button registration and the keyboard settings page so the button exists and appears as a control
 * row. The add-on's input prefix is rewritten so its key-down and key-up checks read that button,
 * and a prefix clears the held flag after skipped frames. A postfix on the add-on's hint refresh
 * shows the button's bound key. Initialize must run once before any of these patches can fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Valheim.SettingsGui;

namespace EpicLootProgressionFix;

internal static class PlantingGridModifier
{
  /// <summary>
  /// Used as the game button's name and, prefixed with "kbmBinding_", as the key under which a
  /// saved binding is read.
  /// </summary>
  internal const string Button = "EpicLootProgressionFix.PlantingGridModifier";
  /// <summary>
  /// Turns the add-on's configured KeyCode into the binding path that becomes the button's default.
  /// </summary>
  private static readonly Func<KeyCode, bool, string> KeyCodeToPath = AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(AccessTools.Method(typeof(ZInput), nameof(ZInput.KeyCodeToPath)));
  /// <summary>
  /// Invoked on each registration, so the default always follows the add-on's current config value.
  /// </summary>
  private static Func<KeyCode> LegacyKey = null!;
  private static FieldInfo keyboardHint = null!;
  private static FieldInfo modifierHeld = null!;
  /// <summary>
  /// Frame of the last input-prefix run; starting at -2 makes the first run count as a gap.
  /// </summary>
  private static int lastInputFrame = -2;

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
  {
    // Skips runs with a null graphics device and games without the add-on; a missing add-on type
    // or member makes the lookups below throw.
    if (SystemInfo.graphicsDeviceType is UnityEngine.Rendering.GraphicsDeviceType.Null || !PluginIds.TryGet("advize.PlantEasily", out PluginInfo plugin)) return;
    Assembly assembly = plugin.Instance.GetType().Assembly;
    Type context = assembly.GetType("Advize_PlantEasily.ModContext", true);
    FieldInfo config = AccessTools.Field(context, "config")
      ?? throw new InvalidOperationException("PlantEasily's configuration changed.");
    MethodInfo legacy = AccessTools.PropertyGetter(config.FieldType, "KeyboardModifierKey")
      ?? throw new InvalidOperationException("PlantEasily's modifier setting changed.");
    LegacyKey = () => (KeyCode)legacy.Invoke(config.GetValue(null), null)!;
    Type hints = assembly.GetType("Advize_PlantEasily.KeyHintPatches", true);
    keyboardHint = AccessTools.Field(hints, "_keyboardHint")
      ?? throw new InvalidOperationException("PlantEasily's grid hint changed.");

    // ResetKBMButtons rebuilds the keyboard buttons, so registering in its postfix keeps the
    // button after every reset.
    harmony.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.ResetKBMButtons)),
      postfix: new(typeof(PlantingGridModifier), nameof(RegisterButton)));
    harmony.Patch(AccessTools.Method(typeof(KeyboardMouseSettings), "SetupKeys"),
      prefix: new(typeof(PlantingGridModifier), nameof(AddControl)));
    Type input = assembly.GetType("Advize_PlantEasily.InputPatches", true);
    modifierHeld = AccessTools.Field(input, "modifierHeld")
      ?? throw new InvalidOperationException("PlantEasily's modifier state changed.");
    harmony.Patch(AccessTools.Method(input, "Prefix", new[] { typeof(Player) }),
      prefix: new(typeof(PlantingGridModifier), nameof(ReleaseAfterInterruption)),
      transpiler: new(typeof(PlantingGridModifier), nameof(UseNativeModifier)));
    harmony.Patch(AccessTools.Method(hints, "UpdateKeyboardHints"),
      postfix: new(typeof(PlantingGridModifier), nameof(ShowNativeModifier)));
    // If ZInput already exists, its reset may have run before this patch, so the button is
    // registered directly.
    if (ZInput.instance is not null) RegisterButton(ZInput.instance);
    log.LogInfo("PlantEasily's planting grid modifier is a personal control in Settings, Keyboard & Mouse.");
  }

  private static void RegisterButton(ZInput __instance)
  {
    // Keeps repeated resets and the direct call in Initialize from adding the button twice.
    if (__instance.GetButtonDef(Button) is not null) return;
    // The add-on's key gives the default path; a saved binding, when present, replaces it on the
    // next line.
    NativeControlRows.AddButton(__instance, Button, KeyCodeToPath(LegacyKey(), false), false, true, true, 0f, 0f);
    if (PlatformPrefs.HasKey("kbmBinding_" + Button)) __instance.GetButtonDef(Button).Rebind(PlatformPrefs.GetString("kbmBinding_" + Button, ""));
  }

  private static void AddControl(KeyboardMouseSettings __instance) => NativeControlRows.Add(__instance, Button, "PlantingGridModifier", "Planting grid modifier");

  private static void ReleaseAfterInterruption()
  {
    // More than one frame since the last run means the prefix missed frames, so a key-up may have
    // gone unseen; clearing modifierHeld then releases the modifier. Example: last run at 100, now
    // 101 keeps it; now 105 clears it.
    if (Time.frameCount - lastInputFrame > 1) modifierHeld.SetValue(null, false);
    lastInputFrame = Time.frameCount;
  }

  /// <summary>
  /// For each read of KeyboardModifierKey, swaps the first GetKeyDown or GetKeyUp call within the
  /// next three instructions for Pressed or Released, which take the same arguments so the stack
  /// stays balanced. Any count other than two swaps throws, so the patch fails instead of applying
  /// half a rewrite.
  /// </summary>
  private static IEnumerable<CodeInstruction> UseNativeModifier(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = instructions.ToList();
    MethodInfo down = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) });
    MethodInfo up = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyUp), new[] { typeof(KeyCode), typeof(bool) });
    int replaced = 0;
    for (int i = 0; i < code.Count; i++)
    {
      if (code[i].operand is not MethodInfo { Name: "get_KeyboardModifierKey" }) continue;
      // Looks only at i+1 to i+3; a key read at index 10 is matched with a call at 11, 12 or 13.
      for (int j = i + 1; j < Math.Min(code.Count, i + 4); j++)
      {
        if (code[j].Calls(down)) code[j].operand = AccessTools.Method(typeof(PlantingGridModifier), nameof(Pressed));
        else if (!code[j].Calls(up)) continue;
        else code[j].operand = AccessTools.Method(typeof(PlantingGridModifier), nameof(Released));
        // The replacements are static methods, so the call opcode is forced whatever the original
        // used.
        code[j].opcode = OpCodes.Call;
        replaced++;
        break;
      }
    }

    if (replaced != 2) throw new InvalidOperationException("PlantEasily's grid modifier input changed.");
    return code;
  }

  /// <summary>
  /// The pushed KeyCode and flag are ignored; the state comes from the rebindable button.
  /// </summary>
  private static bool Pressed(KeyCode _, bool __) => ZInput.GetButtonDown(Button);
  private static bool Released(KeyCode _, bool __) => ZInput.GetButtonUp(Button);

  private static void ShowNativeModifier()
  {
    // Does nothing when the hint is missing or destroyed or input is not yet set up.
    if (keyboardHint.GetValue(null) is not GameObject hint || !hint || ZInput.instance is null) return;
    // The key label is the first child of the hint's second child; the bound key string is
    // localized before display.
    hint.transform.GetChild(1).GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text =
      Localization.instance.Localize(ZInput.instance.GetBoundKeyString(Button, true));
  }
}
