/*
 * Checks EnchantingUIController.GetPotentialItemRollsByCategory against test loot tables. It
 * should list the items that the biomes of the selected unidentified items can roll, each only
 * once. It should keep only the items the crafting history has unlocked, and report hasLoot false
 * for an unknown category. The test registers prefabs in an ObjectDB and adds gating details,
 * identify styles and loot tables keyed by style and biome. It then swaps the buyer history
 * between calls. The finally block removes every added key and restores the mode, the local
 * player, the ObjectDB and the history.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class IdentificationPreviewTests
    {
        [Fact]
        public void IdentifyPreviewListsEveryUnlockedItemTheSelectedBiomesCanRoll()
        {
            _ = StartedPlugin.Plugin;
            (Player local, ObjectDB objects, TreasureProgression.BuyerHistory history) = (Player.m_localPlayer, ObjectDB.instance, TreasureProgression.Current);
            GatedItemTypeMode mode = EpicLoot.EpicLoot.GatedItemTypeMode;
            var styles = Traverse.Create(typeof(EnchantingUIController)).Field("IdentifyStyles").GetValue<Dictionary<string, IdentifyTypeConfig>>();
            IdentifyTypeConfig style = new IdentifyTypeConfig();
            GameObject world = new GameObject("PreviewWorld"), meadows = new GameObject("Meadows_PreviewUnidentified"), forest = new GameObject("BlackForest_PreviewUnidentified");
            // Unity defers Awake on an inactive object, so the ObjectDB first wakes once both
            // prefabs are in m_items.
            world.SetActive(false);
            try
            {
                ObjectDB db = world.AddComponent<ObjectDB>();
                foreach (string name in new[] { "PreviewAxe", "PreviewBow" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(world.transform);
                    prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + name;
                    db.m_items.Add(prefab);
                    // Both items require PreviewBoss, so under crafting-history gating only the
                    // history can unlock them.
                    GatedItemTypeHelper.AllItemsWithDetails[name] = new GatedItemDetails { Type = name + "s", RequiredBosses = { "PreviewBoss" } };
                }
                world.SetActive(true);
                Player.m_localPlayer = new GameObject("PreviewPlayer").AddComponent<Player>();
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                // Styles are keyed by category name, so PreviewWeapons resolves to this style.
                styles["PreviewWeapons"] = style;
                // Meadows rolls the axe or the bow; the Black Forest only the axe.
                LootRoller.LootTables[style + "_" + Heightmap.Biome.Meadows] = new() { new LootTable { Loot = new[] { new LootDrop { Item = "PreviewAxe" }, new LootDrop { Item = "PreviewBow" } } } };
                LootRoller.LootTables[style + "_" + Heightmap.Biome.BlackForest] = new() { new LootTable { Loot = new[] { new LootDrop { Item = "PreviewAxe" } } } };
                // Two Meadows items and one Black Forest item, so the axe is reachable three times
                // and the bow twice.
                List<ItemDrop.ItemData> selected = new[] { meadows, meadows, forest }.Select(prefab => new ItemDrop.ItemData { m_dropPrefab = prefab }).ToList();
                // Each entry is mapped to its shared name for comparison.
                string[] Preview(out bool hasLoot) => EnchantingUIController.GetPotentialItemRollsByCategory("PreviewWeapons", selected, out hasLoot)
                    .Select(entry => entry.GetItem().m_shared.m_name).ToArray();
                // With only the axe crafted, the preview lists the axe once.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new[] { "PreviewAxe" });
                // The axe is listed once despite its repeats, and the bow is left out because it
                // is not in the history.
                Assert.Equal(new[] { "$PreviewAxe" }, Preview(out bool hasLoot));
                Assert.True(hasLoot);
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new[] { "PreviewAxe", "PreviewBow" });
                // With the bow crafted as well, both are listed: axe first, then bow.
                Assert.Equal(new[] { "$PreviewAxe", "$PreviewBow" }, Preview(out hasLoot));
                // An unknown category previews nothing.
                Assert.Empty(EnchantingUIController.GetPotentialItemRollsByCategory("PreviewArmor", selected, out hasLoot));
                Assert.False(hasLoot);
            }
            finally
            {
                styles.Remove("PreviewWeapons");
                LootRoller.LootTables.Remove(style + "_" + Heightmap.Biome.Meadows);
                LootRoller.LootTables.Remove(style + "_" + Heightmap.Biome.BlackForest);
                GatedItemTypeHelper.AllItemsWithDetails.Remove("PreviewAxe");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("PreviewBow");
                // The player is destroyed only if it still exists.
                if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
                foreach (GameObject gameObject in new[] { world, meadows, forest })
                    Object.Destroy(gameObject);
                EpicLoot.EpicLoot.GatedItemTypeMode = mode;
                (Player.m_localPlayer, ObjectDB.instance, TreasureProgression.Current) = (local, objects, history);
            }
        }
    }
}
