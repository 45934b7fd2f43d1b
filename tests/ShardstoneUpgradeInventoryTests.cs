/*
 * Checks that InventoryManagement counts and removes shardstones only from the player's own
 * inventory while the conversion panel is in shardstone upgrade mode. Other materials are still
 * counted from a nearby chest. The test assembles a network scene and an item database with one
 * shard prefab mapped to a fire damage effect. The player carries 2 fire shards, and a chest three
 * units away holds 5 more plus 4 dust. Deactivating the conversion screen lets the chest's shards
 * count again.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShardstoneUpgradeInventoryTests
    {
        /// <summary>
        /// Builds a plain item with room for up to 50 in one stack.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, int stack) =>
            new ItemDrop.ItemData { m_stack = stack, m_shared = { m_name = name, m_maxStackSize = 50 } };

        [Fact]
        public void ShardstoneUpgradesCountAndSpendOnlyCarriedShardstones()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, Player local, EnchantingTableUI tableUi, ZNet net, ZNetScene scene, ZDOMan objects) = (ObjectDB.instance, Player.m_localPlayer, EnchantingTableUI.instance, ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("ShardUpgradeWorld"), prefabs = new GameObject("ShardUpgradePrefabs"), me = new GameObject("ShardUpgradePlayer");
            GameObject chest = null, screen = new GameObject("ShardUpgradeConvert");
            var effects = Traverse.Create(typeof(Shards)).Field("ShardEffects").GetValue<Dictionary<string, MagicItemEffect>>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                chest = new GameObject("ShardUpgradeChest", typeof(ZNetView));
                prefabs.SetActive(false);
                GameObject shard = new GameObject("ShardUpgradeFire");
                shard.transform.SetParent(prefabs.transform);
                ItemDrop drop = shard.AddComponent<ItemDrop>();
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_dropPrefab) = ("$item_shardfire", shard);
                // Maps the prefab name to a fire damage effect of 5 in the private shard table,
                // and the entry is removed in finally.
                effects["ShardUpgradeFire"] = new MagicItemEffect(MagicEffectType.AddFireDamage, 5f);
                world.AddComponent<ObjectDB>().m_items.Add(shard);
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem(Item("$item_shardfire", 2));
                chest.transform.position = new Vector3(3f, 0f, 0f);
                Inventory stored = chest.AddComponent<Container>().GetInventory();
                stored.AddItem(Item("$item_shardfire", 5));
                stored.AddItem(Item("$item_dust", 4));
                ConvertUI convert = screen.AddComponent<ConvertUI>();
                // GameFields.ConversionMode is assigned through, setting the panel's mode to the
                // shardstone upgrade whose restriction is under test.
                GameFields.ConversionMode(convert) = EpicLoot.CraftingV2.MaterialConversionType.ShardstoneUpgrade;
                world.AddComponent<EnchantingTableUI>().Panels = new EnchantingTableUIPanelBase[] { convert };
                InventoryManagement items = InventoryManagement.Instance;
                // During a shardstone upgrade only the carried two count and can be spent; other materials still come from the chest.
                Assert.Equal((2, 4), (items.CountItem("$item_shardfire"), items.CountItem("$item_dust")));
                // Asking for 3 removes only the 2 carried shards and returns 2, and the chest
                // keeps its 5.
                Assert.Equal(2, items.RemoveItem("$item_shardfire", 3));
                Assert.Equal((0, 5), (player.m_inventory.CountItems("$item_shardfire"), stored.CountItems("$item_shardfire")));
                // With the conversion closed the chest's shardstones count again.
                screen.SetActive(false);
                // With the screen inactive, the chest's 5 count, while the player's 2 are already
                // spent.
                Assert.Equal(5, items.CountItem("$item_shardfire"));
            }
            finally
            {
                effects.Remove("ShardUpgradeFire");
                foreach (GameObject gameObject in new[] { world, prefabs, me, chest, screen }) if (gameObject) Object.Destroy(gameObject);
                (ObjectDB.instance, Player.m_localPlayer, EnchantingTableUI.instance, ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (db, local, tableUi, net, scene, objects);
            }
        }
    }
}
