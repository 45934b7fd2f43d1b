/*
 * Checks that once EpicLoot.SetupAndvaranaut runs against an ObjectDB holding a wishbone prefab,
 * the finder effect comes from WishboneEnchantment instead of the item's equip status effect. It
 * also checks that a wishbone whose magic was removed stays plain when its custom data is loaded
 * into a new item. The world is kept inactive until the prefab is registered. The finally block
 * undoes each global change: the vanilla-magic entry, the disabled feature, the Finder property
 * and ObjectDB.instance.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WishboneEnchantmentTests
    {
        [Fact]
        public void AStrippedWishboneStaysPlainWhenLoadedAgain()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, SE_CustomFinder finder) = (ObjectDB.instance, WishboneEnchantment.Finder);
            GameObject world = new GameObject("WishboneWorld"), prefab = new GameObject("Wishbone");
            // Unity does not call a component's Awake while its object is inactive, so ObjectDB
            // starts up only after its item list holds the prefab.
            world.SetActive(false);
            try
            {
                ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_wishbone";
                shared.m_equipStatusEffect = ScriptableObject.CreateInstance<SE_Finder>();
                world.AddComponent<ObjectDB>().m_items.Add(prefab);
                world.SetActive(true);

                EpicLoot.EpicLoot.SetupAndvaranaut();
                // The finder now comes from the enchantment, not from equipping the item.
                Assert.NotNull(WishboneEnchantment.Finder);
                Assert.Null(shared.m_equipStatusEffect);

                // Both items share one SharedData, so they differ only in what
                // InitializeCustomData and RemoveMagicItem leave in their custom data.
                ItemDrop.ItemData kept = new ItemDrop.ItemData { m_shared = shared }, stripped = new ItemDrop.ItemData { m_shared = shared };
                kept.InitializeCustomData();
                stripped.InitializeCustomData();
                Assert.True(kept.GetMagicItem().HasEffect(MagicEffectType.Wishbone));
                stripped.RemoveMagicItem();
                // The stripped item's custom data is copied into a new dictionary, so reloading
                // reads the saved values rather than the same object.
                ItemDrop.ItemData reloaded = new ItemDrop.ItemData { m_shared = shared, m_customData = new Dictionary<string, string>(stripped.m_customData) };
                reloaded.InitializeCustomData();
                Assert.False(reloaded.IsMagic());
            }
            finally
            {
                MagicItemComponent.VanillaMagic.Remove("$item_wishbone");
                // The stand-in world has no Andvaranaut ring, so the same setup turned that feature off.
                DisabledFeatures.Set(AndvaranautEnchantment.Feature, null);
                // Set through reflection back to the finder captured before the test.
                AccessTools.Property(typeof(WishboneEnchantment), "Finder").SetValue(null, finder);
                Object.Destroy(prefab);
                Object.Destroy(world);
                ObjectDB.instance = objects;
            }
        }
    }
}
