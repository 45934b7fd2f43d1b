/*
 * Resolves a hotkey shared by two storage mods by patching each mod's key-down check. The quick
 * stack check is refused whenever its main key maps to the same input path as the configured
 * container toggle key and the toggle's modifiers are held. The container mod's check, for a
 * shortcut equal to a toggle key that names Shift, is replaced by one that accepts either Shift.
 * Input paths come from the game's ZInput.KeyCodeToPath and are cached per KeyCode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AccessTools = HarmonyLib.AccessTools;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace EpicLootProgressionFix;

// AzuCraftyBoxes and Quick Stack both bind the same unmodified key, so the first
// shortcut checked wins. This gives the configured container key priority.
internal static class ChestSupplySwitch
{
    private static readonly Func<KeyCode, bool, string> KeyCodeToPath = AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(AccessTools.Method(typeof(ZInput), "KeyCodeToPath"));
    private static readonly Dictionary<KeyCode, string> Paths = new Dictionary<KeyCode, string>();
    /// <summary>
    /// Private key array of a KeyboardShortcut, with the main key first.
    /// </summary>
    private static readonly AccessTools.StructFieldRef<BepInEx.Configuration.KeyboardShortcut, KeyCode[]> Keys = AccessTools.StructFieldRefAccess<BepInEx.Configuration.KeyboardShortcut, KeyCode[]>("_allKeys");
    /// <summary>
    /// Stays null until Initialize finds both mods, which makes HasPriority return false.
    /// </summary>
    private static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> toggleKey;

    // Only KeyCodes are cached; held bindings stay read every check.
    private static string PathOf(KeyCode key)
    {
        // Each KeyCode is converted once and then served from Paths.
        if (!Paths.TryGetValue(key, out string cached)) Paths[key] = cached = KeyCodeToPath(key, false);
        return cached;
    }

    internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
    {
        // Patches only when both mods are loaded; a missing setting or method throws before
        // anything is patched.
        if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out PluginInfo crafty) || !PluginIds.TryGet("goldenrevolver.quick_stack_store", out PluginInfo quickStack)) return;

        if (!crafty.Instance.Config.TryGetEntry("3 - Keys", "Container Toggle Key", out toggleKey))
            throw new InvalidOperationException("AzuCraftyBoxes' container toggle key moved.");

        MethodInfo stackerKey = AccessTools.Method(quickStack.Instance.GetType().Assembly.GetType("QuickStackStore.KeybindChecker"), "IsKeyDown", new[] { typeof(BepInEx.Configuration.KeyboardShortcut) });
        MethodInfo crateKey = AccessTools.Method(crafty.Instance.GetType().Assembly.GetType("AzuCraftyBoxes.KeyboardExtensions"), "IsKeyDown", new[] { typeof(BepInEx.Configuration.KeyboardShortcut) });
        if (stackerKey == null || crateKey == null) throw new InvalidOperationException("A chest shortcut's hotkey check moved.");
        harmony.Patch(stackerKey, prefix: new HarmonyMethod(typeof(ChestSupplySwitch), nameof(NotOnToggleKey)));
        harmony.Patch(crateKey, prefix: new HarmonyMethod(typeof(ChestSupplySwitch), nameof(EitherShiftForToggle)));
        log.LogInfo($"AzuCraftyBoxes' container toggle key, {toggleKey.Value}, accepts either Shift and takes priority over Quick Stack.");
    }

    private static bool NotOnToggleKey(BepInEx.Configuration.KeyboardShortcut __0, ref bool __result)
    {
        // Shortcuts without a main key pass through; otherwise paths are compared, so any KeyCode
        // mapping to the toggle's path yields. Returning false with __result false reports the
        // quick stack key as not pressed.
        if (__0.MainKey == KeyCode.None || !HasPriority(PathOf(__0.MainKey))) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// The path compare ignores case; only the toggle's modifiers are required to be held, not its
    /// main key.
    /// </summary>
    internal static bool HasPriority(string actionPath)
    {
        if (toggleKey == null) return false;
        BepInEx.Configuration.KeyboardShortcut shortcut = toggleKey.Value;
        return shortcut.MainKey != KeyCode.None &&
            string.Equals(actionPath, PathOf(shortcut.MainKey), StringComparison.OrdinalIgnoreCase) && ModifiersHeld(shortcut);
    }

    // A crate shortcut matching a toggle key that names a Shift accepts either Shift.
    private static bool EitherShiftForToggle(BepInEx.Configuration.KeyboardShortcut __0, ref bool __result)
    {
        BepInEx.Configuration.KeyboardShortcut key = toggleKey.Value;
        // Any other shortcut, differing modifiers, or a toggle without Shift runs the original
        // check. For example, with toggle LeftShift+G and a shortcut of LeftShift+G, RightShift+G
        // now also counts.
        if (__0.MainKey != key.MainKey || !SameModifiers(__0, key) || !NamesShift(key)) return true;
        // True only on the frame the main key goes down, with every modifier held.
        __result = key.MainKey != KeyCode.None && Input.GetKeyDown(key.MainKey) && ModifiersHeld(key);
        return false;
    }

    // Every key after the main one is a modifier.
    private static KeyCode[] AllKeys(BepInEx.Configuration.KeyboardShortcut shortcut) => Keys(ref shortcut) ?? Array.Empty<KeyCode>();

    private static bool SameModifiers(BepInEx.Configuration.KeyboardShortcut first, BepInEx.Configuration.KeyboardShortcut second)
    {
        KeyCode[] a = AllKeys(first), b = AllKeys(second);
        // A missing array and one holding only the main key both mean no modifiers; Math.Max makes
        // lengths 0 and 1 equal.
        if (Math.Max(a.Length, 1) != Math.Max(b.Length, 1)) return false;
        // Modifiers are compared by position, so the same keys in another order do not match.
        for (int index = 1; index < a.Length; index++) if (a[index] != b[index]) return false;
        return true;
    }

    private static bool NamesShift(BepInEx.Configuration.KeyboardShortcut shortcut)
    {
        KeyCode[] keys = AllKeys(shortcut);
        for (int index = 1; index < keys.Length; index++)
            if (keys[index] == KeyCode.LeftShift || keys[index] == KeyCode.RightShift) return true;
        return false;
    }

    private static bool ModifiersHeld(BepInEx.Configuration.KeyboardShortcut shortcut)
    {
        KeyCode[] keys = AllKeys(shortcut);
        for (int modifier = 1; modifier < keys.Length; modifier++)
            if (!ModifierHeld(keys[modifier])) return false;
        return true;
    }

    /// <summary>
    /// Either Shift satisfies a Shift modifier; any other modifier needs that exact key.
    /// </summary>
    private static bool ModifierHeld(KeyCode key) => key == KeyCode.LeftShift || key == KeyCode.RightShift
        ? Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
        : Input.GetKey(key);
}
