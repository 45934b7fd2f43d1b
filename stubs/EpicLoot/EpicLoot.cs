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

        public static bool IsAllowedMagicItemType(ItemDrop.ItemData itemData) => itemData != null;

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

        // The Wishbone becomes magic from the start: its built-in enchantment, and a finder effect of the plug-in's own.
        public static void SetupAndvaranaut()
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Wishbone") : null;
            if (prefab == null)
            {
                return;
            }
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (!(shared.m_equipStatusEffect is global::EpicLoot.Adventure.SE_CustomFinder))
            {
                var finder = ScriptableObject.CreateInstance<global::EpicLoot.Adventure.SE_CustomFinder>();
                finder.name = "CustomWishboneFinder";
                shared.m_equipStatusEffect = finder;
            }
            MagicItemComponent.VanillaMagic[shared.m_name] = new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(MagicEffectType.Wishbone) } };
        }
    }

    public static class EpicAssets
    {
        public static AssetBundle AssetBundle;
    }
}
