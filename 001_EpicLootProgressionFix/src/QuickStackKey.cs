/*
 * Moves Quick Stack's keyboard shortcut onto a native ZInput button with its own row in the
 * Keyboard & Mouse settings. RegisterButton adds the button after every keyboard reset, and
 * AddControl adds its row before the page sets up its keys. Two transpilers then route Quick
 * Stack's key check and its build-tool block through QuickStackPressed. That method reads the
 * native button on keyboard and Quick Stack's configured shortcut on a controller. The reflected
 * config field and IsKeyDown delegate are bound before any patch is applied.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Valheim.SettingsGui;

namespace EpicLootProgressionFix
{
    // Give Quick Stack's keyboard shortcut a native row in Settings, Keyboard & Mouse, with P as the
    // default. A controller shortcut keeps using Quick Stack's own configured key.
    //
    // Nothing is patched without a graphics device.
    internal static class QuickStackKey
    {
        internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
        {
            // Both conditions return before any field is bound, so the reflected members stay
            // unset in those cases.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                || !PluginIds.TryGet("goldenrevolver.quick_stack_store", out var quickStack))
            {
                return;
            }

            var plugin = quickStack.Instance.GetType().Assembly;
            // GetType with true throws when a Quick Stack type is missing, so a changed layout
            // stops Initialize here.
            quickStackKey = AccessTools.Field(
                plugin.GetType("QuickStackStore.QSSConfig+QuickStackConfig", true), "QuickStackKeybind");
            ControllerKey = AccessTools.StaticFieldRefAccess<ConfigEntry<KeyboardShortcut>>(quickStackKey);
            ControllerKeyDown = AccessTools.MethodDelegate<System.Func<KeyboardShortcut, bool>>(
                AccessTools.Method(plugin.GetType("QuickStackStore.KeybindChecker", true), "IsKeyDown"));

            const string resetButtons = "ResetKBMButtons";
            harmony.Patch(
                AccessTools.Method(typeof(ZInput), resetButtons),
                postfix: new HarmonyMethod(typeof(QuickStackKey), nameof(RegisterButton)));
            harmony.Patch(
                AccessTools.Method(typeof(KeyboardMouseSettings), "SetupKeys"),
                prefix: new HarmonyMethod(typeof(QuickStackKey), nameof(AddControl)));
            harmony.Patch(
                AccessTools.Method(plugin.GetType("QuickStackStore.KeybindChecker+Player_Update_Patch", true), "HandleGenericKeys"),
                transpiler: new HarmonyMethod(typeof(QuickStackKey), nameof(UsePersonalBinding)));

            // Quick Stack ignores its shortcuts while a build tool is held. Let the keyboard control
            // through there; controller input stays blocked.
            harmony.Patch(
                AccessTools.Method(plugin.GetType("QuickStackStore.KeybindChecker", true), "IgnoreKeyPressesDueToPlayer"),
                transpiler: new HarmonyMethod(typeof(QuickStackKey), nameof(AllowQuickStackWithBuildTool)));

            if (ZInput.instance != null)
            {
                // When ZInput already exists, its reset has already run. The button is therefore
                // added now, and the binding the player saved under kbmBinding_ plus the button
                // name is applied.
                RegisterButton(ZInput.instance);
                ZInput.instance.GetButtonDef(QuickStackButton).Rebind(PlatformPrefs.GetString(
                    "kbmBinding_" + QuickStackButton, string.Empty));
            }
            log.LogInfo("Quick stack is a personal control in Settings, Keyboard & Mouse, with P as the default.");
        }

        internal const string QuickStackButton = "EpicLootProgressionFix.QuickStack";

        private static FieldInfo quickStackKey;
        private static AccessTools.FieldRef<ConfigEntry<KeyboardShortcut>> ControllerKey;
        private static System.Func<KeyboardShortcut, bool> ControllerKeyDown;

        // Adds the button whenever ZInput's keyboard buttons are reset.
        private static void RegisterButton(ZInput __instance)
        {
            // The lookup keeps repeated resets from adding a second definition.
            if (__instance.GetButtonDef(QuickStackButton) == null)
            {
                NativeControlRows.AddButton.Invoke(__instance, QuickStackButton, "<Keyboard>/p", false, true, true, 0f, 0f);
            }
        }

        // Adds the row to the Keyboard & Mouse settings page before its keys are set up.
        private static void AddControl(KeyboardMouseSettings __instance)
        {
            NativeControlRows.Add(__instance, QuickStackButton, "QuickStack", "Quick stack");
        }

        // Replaces Quick Stack's single read of its keyboard shortcut and the IsKeyDown check on it
        // with QuickStackPressed.
        private static IEnumerable<CodeInstruction> UsePersonalBinding(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var reads = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(list, (instruction, index) => new { instruction, index }),
                    value => value.instruction.LoadsField(quickStackKey)));
            if (reads.Count != 1)
            {
                throw new System.InvalidOperationException("Quick Stack's keyboard shortcut read changed.");
            }

            // The expected sequence is: load the config entry, callvirt to read its shortcut, then
            // call IsKeyDown, which leaves one bool on the stack.
            int index = reads[0].index;
            if (index + 2 >= list.Count || list[index + 1].opcode != OpCodes.Callvirt
                || !(list[index + 2].operand is MethodInfo method) || method.Name != "IsKeyDown")
            {
                throw new System.InvalidOperationException("Quick Stack's keyboard shortcut check changed.");
            }

            // One call that pushes a bool stands in for all three instructions. The other two
            // become Nop instead of being removed, so any labels on them stay in place.
            list[index].opcode = OpCodes.Call;
            list[index].operand = AccessTools.Method(typeof(QuickStackKey), nameof(QuickStackPressed));
            for (int i = index + 1; i <= index + 2; i += 1)
            {
                list[i].opcode = OpCodes.Nop;
                list[i].operand = null;
            }
            return list;
        }

        private static IEnumerable<CodeInstruction> AllowQuickStackWithBuildTool(IEnumerable<CodeInstruction> instructions)
        {
            return instructions.CallInstead(
                instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.InPlaceMode))),
                AccessTools.Method(typeof(QuickStackKey), nameof(BlockBuildToolShortcut)),
                1, "Quick Stack's build tool check changed.");
        }

        private static bool BlockBuildToolShortcut(Character player)
        {
            // True blocks the shortcut. With a build tool held, a gamepad always blocks, and on
            // keyboard only a press of the native button gets through; without a build tool
            // nothing is blocked here.
            return player.InPlaceMode() && (ZInput.IsGamepadActive() || !QuickStackPressed());
        }

        private static bool QuickStackPressed()
        {
            // Nothing fires while Settings is open or a key is being rebound, so choosing P as a
            // binding does not also quick stack.
            if (Settings.instance || ZInput.s_IsRebindActive)
            {
                return false;
            }

            // Quick Stack's own shortcut is used only when the gamepad is active and its main key
            // is a joystick button; a keyboard key there falls through to the native button.
            if (ZInput.IsGamepadActive() && ControllerKey().Value.MainKey >= KeyCode.JoystickButton0)
            {
                return ControllerKeyDown(ControllerKey().Value);
            }

            if (!ZInput.GetButtonDown(QuickStackButton))
            {
                return false;
            }

            // The chest supply switch wins when it is bound to the same action.
            return !ChestSupplySwitch.HasPriority(ZInput.instance.GetButtonDef(QuickStackButton).GetActionPath(true));
        }
    }
}
