/*
 * Checks that a shard item whose shared data has a single variant resets its variant to 0 when
 * cloned or loaded from a saved package. Items that aren't shards, and shards with several
 * variants, keep variant 2. An item counts as a shard here when its drop prefab's name is in the
 * private ShardEffects table.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShardstoneVariantsTests
    {
        [Fact]
        public void ShardWithOneIconShowsItWhenCopiedOrLoaded()
        {
            _ = StartedPlugin.Plugin;
            var effects = Traverse.Create(typeof(Shards)).Field("ShardEffects").GetValue<Dictionary<string, MagicItemEffect>>();
            GameObject prefab = new GameObject("VariantShard"), ore = new GameObject("VariantOre");
            effects[prefab.name] = new MagicItemEffect("VariantShardEffect", 5);
            try
            {
                // Every item starts on variant 2, with one icon slot per variant.
                ItemDrop.ItemData Item(GameObject drop, int variants)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = drop, m_variant = 2 };
                    (item.m_shared.m_variants, item.m_shared.m_icons) = (variants, new Sprite[variants]);
                    return item;
                }
                Assert.Equal(0, Item(prefab, 1).Clone().m_variant);
                // Not a shard, or a shard with several looks: the variant stays.
                Assert.Equal(2, Item(ore, 1).Clone().m_variant);
                Assert.Equal(2, Item(prefab, 3).Clone().m_variant);

                ZPackage package = new ZPackage();
                Item(prefab, 1).Save(package);
                package.SetPos(0);
                ItemDrop.ItemData loaded = Item(prefab, 1);
                // The target already holds variant 2, as does the saved data, so a 0 afterwards
                // can only come from the load itself.
                ItemDrop.ItemData.Load(package, loaded, Version.Item.Current);
                Assert.Equal(0, loaded.m_variant);
            }
            finally
            {
                effects.Remove(prefab.name);
                Object.Destroy(prefab);
                Object.Destroy(ore);
            }
        }
    }
}
