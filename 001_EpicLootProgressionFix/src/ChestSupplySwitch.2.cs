/*
 * Makes AzuCraftyBoxes' container toggle key win over Quick Stack when both plugins are loaded,
 * and lets a Shift modifier in that toggle accept either Shift key. Initialize reads the toggle
 * shortcut and prefixes each plugin's IsKeyDown: Quick Stack's check reports false for a key whose
 * input path matches the toggle while its modifiers are held, and AzuCraftyBoxes' check is
 * re-evaluated for the toggle shortcut itself.
 */
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx;
using System.Linq;

namespace EpicLootProgressionFix
{
    internal static class ChestSupplySwitch
    {
        /// <summary>
        /// Does nothing unless both plugins are present; a missing config entry or check method
        /// throws before any patch is applied.
        /// </summary>
        internal static void Initialize(Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out PluginInfo crafty) ||
                !PluginIds.TryGet("goldenrevolver.quick_stack_store", out PluginInfo quick)) return;
            if (!crafty.Instance.Config.TryGetEntry("3 - Keys", "Container Toggle Key", out toggleKey))
                throw new System.InvalidOperationException("AzuCraftyBoxes' container toggle key moved.");
            System.Reflection.MethodInfo quickCheck =
                AccessTools.Method(quick.Instance.GetType().Assembly.GetType("QuickStackStore.KeybindChecker"),
                    "IsKeyDown", new[]{typeof(KeyboardShortcut)});
            System.Reflection.MethodInfo craftyCheck =
                AccessTools.Method(crafty.Instance.GetType().Assembly.GetType("AzuCraftyBoxes.KeyboardExtensions"),
                    "IsKeyDown", new[]{typeof(KeyboardShortcut)});
            if (quickCheck == null || craftyCheck == null)
                throw new System.InvalidOperationException("A chest shortcut's hotkey check moved.");
            harmony.Patch(quickCheck, prefix: new HarmonyMethod(
                typeof(ChestSupplySwitch), nameof(NotOnToggleKey)));
            harmony.Patch(craftyCheck, prefix: new HarmonyMethod(
                typeof(ChestSupplySwitch), nameof(EitherShiftForToggle)));
            log.LogInfo("AzuCraftyBoxes' container toggle key, " + toggleKey.Value +
                ", accepts either Shift and takes priority over Quick Stack.");
        }
        /// <summary>
        /// ZInput's input path for a key code, so keys are compared by path rather than KeyCode.
        /// </summary>
        static readonly System.Func<UnityEngine.KeyCode, bool, string> KeyCodeToPath =
            AccessTools.MethodDelegate<System.Func<UnityEngine.KeyCode, bool, string>>(
                AccessTools.Method(typeof(ZInput), "KeyCodeToPath"));
        static ConfigEntry<KeyboardShortcut> toggleKey;
        /// <summary>
        /// Quick Stack prefix: skips the original and returns false when the shortcut's main key
        /// maps to the toggle's path and HasPriority holds; other shortcuts run unchanged.
        /// </summary>
        static bool NotOnToggleKey(KeyboardShortcut __0, ref bool __result)
        {
            if (__0.MainKey == UnityEngine.KeyCode.None || !HasPriority(KeyCodeToPath(__0.MainKey, false)))
                return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// True only when the toggle has a main key, its path equals actionPath ignoring case, and
        /// every toggle modifier is held.
        /// </summary>
        internal static bool HasPriority(string actionPath)
        {
            if (toggleKey == null) return false;
            KeyboardShortcut shortcut = toggleKey.Value;
            return shortcut.MainKey != UnityEngine.KeyCode.None &&
                System.String.Equals(actionPath, KeyCodeToPath(shortcut.MainKey, false),
                    System.StringComparison.OrdinalIgnoreCase) &&
                shortcut.Modifiers.All(ModifierHeld);
        }
        /// <summary>
        /// Applies only to a shortcut equal to the toggle that includes a Shift; it then reports
        /// whether the main key went down this frame with all modifiers held, so LeftShift plus the
        /// key also fires with RightShift.
        /// </summary>
        static bool EitherShiftForToggle(KeyboardShortcut __0, ref bool __result)
        {
            KeyboardShortcut shortcut = toggleKey.Value;
            if (__0.MainKey != shortcut.MainKey ||
                !__0.Modifiers.SequenceEqual(shortcut.Modifiers) ||
                !shortcut.Modifiers.Any(key => key == UnityEngine.KeyCode.LeftShift ||
                    key == UnityEngine.KeyCode.RightShift)) return true;
            __result = shortcut.MainKey != UnityEngine.KeyCode.None &&
                UnityEngine.Input.GetKeyDown(shortcut.MainKey) &&
                shortcut.Modifiers.All(ModifierHeld);
            return false;
        }
        /// <summary>
        /// Either Shift key satisfies a LeftShift or RightShift modifier; any other modifier needs
        /// its exact key.
        /// </summary>
        static bool ModifierHeld(UnityEngine.KeyCode key) =>
            key == UnityEngine.KeyCode.LeftShift || key == UnityEngine.KeyCode.RightShift
                ? UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) ||
                    UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift)
                : UnityEngine.Input.GetKey(key);
    }
}
