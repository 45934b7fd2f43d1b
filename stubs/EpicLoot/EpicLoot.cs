// Stand-in for the EpicLoot plug-in: the plug-in class and its assets.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using global::EpicLoot.GatedItemType;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.15.6")]
    public class EpicLoot : BaseUnityPlugin
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("EpicLoot");

        public static bool HasAuga;
        public static GatedItemTypeMode GatedItemTypeMode = GatedItemTypeMode.PlayerMustHaveCraftedItem;

        public void Awake() => new Harmony("randyknapp.mods.epicloot").PatchAll(typeof(EpicLoot).Assembly);

        public static void LogWarning(string message) => Log.LogWarning(message);

        public static void LogError(string message) => Log.LogError(message);

        public static GatedItemTypeMode GetGatedItemTypeMode() => GatedItemTypeMode;

        // Equipment alone can be made magic: weapons, shields, armour, utility items, torches and tools.
        public static bool IsAllowedMagicItemType(ItemDrop.ItemData itemData) => itemData != null && itemData.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket
                or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool => true,
            _ => false
        };

        public static bool CanBeMagicItem(ItemDrop.ItemData itemData) => IsAllowedMagicItemType(itemData) && !Nonstackable(itemData);

        public static bool Nonstackable(ItemDrop.ItemData item) => false;

        public static string GetCharacterCleanName(Character character) => character.name;

        public static string GetRarityDisplayName(ItemRarity rarity) => "$mod_epicloot_" + rarity.ToString().ToLowerInvariant();

        public static string GetRarityColor(ItemRarity rarity) => rarity switch
        {
            ItemRarity.Magic => "#00abff",
            ItemRarity.Rare => "#ffff75",
            ItemRarity.Epic => "#d078ff",
            ItemRarity.Legendary => "#18e7a9",
            ItemRarity.Mythic => "#ff9e3d",
            _ => "#ff3d3d"
        };

        public static string GetSetItemColor() => "#26ffff";

        public static void SetupAndvaranaut()
        {
        }
    }

    public static class EpicAssets
    {
        public static AssetBundle AssetBundle;
    }
}
