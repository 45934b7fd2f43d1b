/*
 * A postfix on the spirit key's usability check finds the riding mod by its plugin id and reads
 * that mod's Sit settings. When its sit shortcut is enabled and fully held, the spirit key is
 * reported unusable.
 */
using System.Linq;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Leaves the spirit key alone while the riding mod's sit shortcut is held.
[HarmonyPatch(typeof(SpiritAnimal), "CanUseBindKey")]
internal static class SpiritAnimalControls
{
    // The riding mod's own sit settings decide whether its shortcut is live.
    private static void Postfix(ref bool __result)
    {
        // Nothing changes when the key was already unusable or the riding mod isn't loaded.
        if (!__result || !PluginIds.TryGet(PluginIds.TameRiding, out BepInEx.PluginInfo plugin)) return;
        // The entries are looked up by section and key and cast directly, so they must exist with
        // bool and shortcut types.
        ConfigEntry<bool> enabled = (ConfigEntry<bool>)plugin.Instance.Config[new("Sit", "Enabled")];
        BepInEx.Configuration.KeyboardShortcut bound = ((ConfigEntry<BepInEx.Configuration.KeyboardShortcut>)plugin.Instance.Config[new("Sit", "Keybind")]).Value;
        // A shortcut with no main key never blocks, and its main key must be down right now.
        if (!enabled.Value || bound.MainKey == KeyCode.None || !ZInput.GetKey(bound.MainKey)) return;
        // All returns true for an empty modifier list, so a bare main key is enough.
        if (bound.Modifiers.All(Held)) __result = false;
    }

    // Either side of a modifier counts.
    private static bool Held(KeyCode key)
    {
        // A binding of LeftShift is satisfied by either shift key, for example; non-modifier keys
        // must match exactly.
        return key switch
        {
            KeyCode.LeftShift or KeyCode.RightShift => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift),
            KeyCode.LeftControl or KeyCode.RightControl => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl),
            KeyCode.LeftAlt or KeyCode.RightAlt => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt),
            _ => ZInput.GetKey(key)
        };
    }
}
