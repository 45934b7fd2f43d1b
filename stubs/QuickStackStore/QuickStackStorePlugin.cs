// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): the plug-in class and its settings.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack - Store - Sort", "1.4.16")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only a handful of the plug-in's settings are bound here; the Quick Stack - Store - Sort
        /// plug-in itself also has settings for storing, taking, restocking and trash, which this
        /// stub lacks.
        /// </summary>
        private void Awake()
        {
            QSSConfig.QuickStackConfig.QuickStackKeybind = Config.Bind("Quick Stack", "QuickStackKeybind", new KeyboardShortcut(KeyCode.P), "Quick stacks the inventory into nearby chests.");
            QSSConfig.QuickStackConfig.QuickStackIncludesHotkeyBar = Config.Bind("Quick Stack", "QuickStackIncludesHotkeyBar", true, "Also quick stacks the hotkey bar.");
            QSSConfig.SortConfig.SortCriteria = Config.Bind("Sort", "SortCriteria", SortCriteriaEnum.Type, "What chests and the inventory are sorted by.");
            QSSConfig.SortConfig.SortMergesStacks = Config.Bind("Sort", "SortMergesStacks", true, "Sorting merges partial stacks.");
            QSSConfig.FavoriteConfig.BorderColorFavoritedItem = Config.Bind("Favoriting", "BorderColorFavoritedItem", new Color(1f, 0.8f, 0f), "Border of a favorited item.");
            QSSConfig.FavoriteConfig.BorderColorFavoritedSlot = Config.Bind("Favoriting", "BorderColorFavoritedSlot", new Color(0f, 0.6f, 1f), "Border of a favorited slot.");
            QSSConfig.FavoriteConfig.BorderColorTrashFlaggedItem = Config.Bind("Favoriting", "BorderColorTrashFlaggedItem", new Color(1f, 0f, 0f), "Border of a trash-flagged item.");
            QSSConfig.FavoriteConfig.ResetAllFavoritingData = Config.Bind("Favoriting", "ResetAllFavoritingData", false, "Set to clear every favorite of the character.");
            QSSConfig.FavoriteConfig.ResetAllFavoritingData.SettingChanged += QSSConfig.ResetAllFavoritingData_SettingChanged;
            new Harmony("goldenrevolver.quick_stack_store").PatchAll(typeof(QuickStackStorePlugin).Assembly);
        }
    }

    public enum SortCriteriaEnum
    {
        InternalName,
        TranslatedName,
        Weight,
        Type
    }

    public static partial class QSSConfig
    {
        public static class QuickStackConfig
        {
            public static ConfigEntry<KeyboardShortcut> QuickStackKeybind;
            public static ConfigEntry<bool> QuickStackIncludesHotkeyBar;
        }

        public static class SortConfig
        {
            public static ConfigEntry<SortCriteriaEnum> SortCriteria;
            public static ConfigEntry<bool> SortMergesStacks;
        }
    }
}
