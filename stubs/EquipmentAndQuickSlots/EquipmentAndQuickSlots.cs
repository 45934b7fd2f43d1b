// Stand-in for the EquipmentAndQuickSlots plug-in (randyknapp.mods.equipmentandquickslots): the plug-in class and its hotkey settings.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "3.2.1")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
        public static readonly ConfigEntry<KeyboardShortcut>[] HotkeyBindings = new ConfigEntry<KeyboardShortcut>[Slots.QuickSlotCount];
        private static readonly KeyCode[] DefaultKeys = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N };

        private void Awake()
        {
            for (int index = 0; index < HotkeyBindings.Length; index++)
                HotkeyBindings[index] = Config.Bind("Hotkeys", $"Quick slot hotkey {index + 1}", new KeyboardShortcut(DefaultKeys[index]), "Uses the item in this quick slot.");
            new Harmony("randyknapp.mods.equipmentandquickslots").PatchAll(typeof(EquipmentAndQuickSlots).Assembly);
        }
    }
}
