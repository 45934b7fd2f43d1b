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

        public void Awake()
        {
            // The assets are built in code here, unlike EpicLoot, which loads its prefabs from an
            // asset bundle it ships with.
            EpicAssets.AssetBundle = EpicAssets.Build();
            new Harmony("randyknapp.mods.epicloot").PatchAll(typeof(EpicLoot).Assembly);
        }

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

        // The Andvaranaut ring carries its enchantment and its finder as its equip effect; the Wishbone becomes magic
        // from the start: its built-in enchantment, and a finder effect of the plug-in's own.
        public static void SetupAndvaranaut()
        {
            var ring = EpicAssets.AssetBundle?.LoadAsset<GameObject>("Andvaranaut")?.GetComponent<ItemDrop>()?.m_itemData;
            if (ring != null)
            {
                ring.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, TypeNameOverride = "$mod_epicloot_andvaranaut_type", Effects = { new MagicItemEffect(MagicEffectType.Andvaranaut) } });
                var ringFinder = ScriptableObject.CreateInstance<Adventure.SE_CustomFinder>();
                ringFinder.name = "Andvaranaut";
                ring.m_shared.m_equipStatusEffect = ringFinder;
            }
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

        // The world's items are set up when the object database wakes.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        public static class ObjectDB_Awake_Patch
        {
            public static void Postfix() => SetupAndvaranaut();
        }
    }

    public static class EpicAssets
    {
        public static AssetBundle AssetBundle;

        private sealed class Bundle : AssetBundle
        {
            internal void Add(Object asset) => assets[asset.name] = asset;
        }

        // The plug-in's own item prefabs, kept under an inactive root as prefabs are.
        internal static AssetBundle Build()
        {
            var root = new GameObject("EpicLootAssets");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            var ring = new GameObject("Andvaranaut");
            ring.transform.SetParent(root.transform);
            var item = ring.AddComponent<ItemDrop>();
            (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_itemType) = ("$mod_epicloot_assets_andvaranaut", ItemDrop.ItemData.ItemType.Utility);
            var bundle = new Bundle();
            bundle.Add(ring);
            Common.ItemBatchLoader.Items.Add(ring);
            return bundle;
        }
    }
}
