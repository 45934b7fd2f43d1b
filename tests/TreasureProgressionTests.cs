/*
 * Checks that treasure maps follow EpicLoot's crafting-history gating for their buyer. A bought
 * chest stores the buyer's unlocked items in its ZDO under HistoryKey and withholds loot the buyer
 * has not crafted. An older unopened chest swaps uncrafted gear for a crafted item of the same
 * gated type. InBuyersWorld builds a world with three items, their recipes, gating data and a
 * Meadows loot table, runs one test in it, and then undoes every static change. Frames.Step
 * advances a frame so spawners can place their chests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.GatedItemType;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class TreasureProgressionTests
    {
        /// <summary>
        /// ZDO key of the buyer-history bytes that TreasureProgression.BuyerHistory.Decode reads
        /// back.
        /// </summary>
        private const string HistoryKey = "valheim.epiclootprogressionfix.treasure-history";

        // A world whose buyer, 42, has crafted the sword and not the axes; EpicLoot gates by crafting history.
        private static void InBuyersWorld(Action<Game, Player> test)
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Game, ObjectDB, ZNetScene, ZDOMan, ZRoutedRpc, Player) previous = (ZNet.instance, Game.instance, ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            // Saved so the finally block can restore EpicLoot's gating mode.
            GatedItemTypeMode mode = EpicLoot.EpicLoot.GatedItemTypeMode;
            GameObject world = new GameObject("TreasureBuyWorld"), body = new GameObject("TreasureBuyer");
            string[] names = { "TreasureSword", "TreasureAxe", "TreasureBattleaxe" };
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                // The world stays inactive while ObjectDB is added and filled, so its Awake runs
                // on activation with the items and recipes already in place.
                world.SetActive(false);
                ObjectDB objects = world.AddComponent<ObjectDB>();
                foreach (string name in names)
                {
                    GameObject item = new GameObject(name);
                    item.transform.SetParent(world.transform);
                    ItemDrop drop = item.AddComponent<ItemDrop>();
                    (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_itemType) = ("$item_" + name.ToLower(), ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    objects.m_items.Add(item);
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    (recipe.m_item, recipe.m_amount) = (drop, 1);
                    objects.m_recipes.Add(recipe);
                    // The sword is gated as TreasureSwords and both axes as TreasureAxes, all
                    // behind TreasureBoss.
                    GatedItemTypeHelper.AllItemsWithDetails[name] = new GatedItemDetails { Type = "Treasure" + (name == "TreasureSword" ? "Swords" : "Axes"), RequiredBosses = { "TreasureBoss" } };
                }
                // Both axes are listed under TreasureAxes for TreasureBoss; this is the pool from
                // which a crafted replacement for the axe can come.
                GatedItemTypeHelper.ItemsByTypeAndBoss["TreasureAxes"] = new Dictionary<string, List<string>> { ["TreasureBoss"] = new() { "TreasureAxe", "TreasureBattleaxe" } };
                // Meadows treasure drops an axe, gated as above.
                LootRoller.LootTables["TreasureMapChest_Meadows"] = new() { LootTable.Simple("TreasureMapChest_Meadows", new[] { new[] { 1f, 100f } }, new[] { new LootDrop { Item = "TreasureAxe" } }) };
                Game game = world.AddComponent<Game>();
                game.m_playerProfile = new PlayerProfile("buyer") { m_playerID = 42, m_playerData = new byte[] { 1 } };
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                // Activating the world runs Awake for ObjectDB, Game, ZNet and ZNetScene together.
                world.SetActive(true);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_playerID = 42;
                // Knowing the sword's material is what puts TreasureSword in the history that the
                // chests record, while neither axe is known.
                player.m_knownMaterial.Add("$item_treasuresword");
                player.GetAdventureSaveData().TreasureMaps.Clear();
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                test(game, player);
            }
            finally
            {
                // The finally block removes every gating entry, the loot table, map entries,
                // left-over spawners and chests, and then restores the singletons.
                EpicLoot.EpicLoot.GatedItemTypeMode = mode;
                foreach (string name in names) GatedItemTypeHelper.AllItemsWithDetails.Remove(name);
                GatedItemTypeHelper.ItemsByTypeAndBoss.Remove("TreasureAxes");
                LootRoller.LootTables.Remove("TreasureMapChest_Meadows");
                Player.m_localPlayer?.GetAdventureSaveData().TreasureMaps.Clear();
                foreach (AdventureSpawnController spawner in Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None)) Object.Destroy(spawner.gameObject);
                foreach (TreasureMapChest chest in Object.FindObjectsByType<TreasureMapChest>(FindObjectsSortMode.None)) Object.Destroy(chest.gameObject);
                (ZNet.instance, Game.instance, ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
            }
        }

        [Fact]
        public void APurchasedTreasureChestCarriesWhatItsBuyerHadCraftedAndNoneIsSoldBeforeThatIsKnown()
        {
            InBuyersWorld((game, player) =>
            {
                TreasureMapsAdventureFeature feature = new TreasureMapsAdventureFeature();
                // The chest at a spot: its buyer's history and the loot rolled into it.
                string Chest(Vector3 spot)
                {
                    // Finds the chest placed exactly at the spot; null while its spawner has not
                    // placed one.
                    TreasureMapChest chest = Object.FindObjectsByType<TreasureMapChest>(FindObjectsSortMode.None).SingleOrDefault(found => found.transform.position == spot);
                    if (chest == null) return null;
                    byte[] history = chest.GetComponent<ZNetView>().GetZDO().GetByteArray(HistoryKey);
                    IEnumerable<string> loot = chest.GetComponent<Container>().GetInventory().GetAllItems().Select(item => item.m_shared.m_name);
                    // Gives the decoded unlocked names, sorted, then " / ", then the loot names.
                    // For example, "TreasureSword / " means only the sword is unlocked and the
                    // chest is empty.
                    return string.Join(",", TreasureProgression.BuyerHistory.Decode(history, 42).Unlocked.OrderBy(item => item)) + " / " + string.Join(",", loot);
                }
                string Bought(Vector3 spot)
                {
                    // Buys a Meadows map at the spot, steps one frame, and reads the chest placed
                    // there.
                    Assert.True(feature.CreateTreasureSpawner(Heightmap.Biome.Meadows, spot, player.GetAdventureSaveData()));
                    Frames.Step();
                    return Chest(spot);
                }

                // Before the buyer's crafting history has loaded, the purchase is refused.
                Assert.False(feature.CreateTreasureSpawner(Heightmap.Biome.Meadows, Vector3.zero, player.GetAdventureSaveData()));
                Assert.Empty(player.GetAdventureSaveData().TreasureMaps);
                Assert.Empty(Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None));
                // A map bought before crafting history gated the loot waits for that history, read from its spawner's data.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.PlayerMustHaveCraftedItem;
                Assert.True(feature.CreateTreasureSpawner(Heightmap.Biome.Meadows, new Vector3(30f, 0f, 0f), player.GetAdventureSaveData()));
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                Frames.Step();
                Assert.Null(Chest(new Vector3(30f, 0f, 0f)));

                // Once the player is spawned, purchases are accepted and the waiting spawner can
                // place its chest.
                game.SpawnPlayer(Vector3.zero);
                // The axe its buyer has not crafted is withheld; once the battleaxe is crafted, that drops instead.
                Assert.Equal("TreasureSword / ", Bought(new Vector3(10f, 0f, 0f)));
                // The earlier waiting chest has now been placed with the same history and no loot.
                Assert.Equal("TreasureSword / ", Chest(new Vector3(30f, 0f, 0f)));
                // Recording one craft of the battleaxe adds it to the buyer's history.
                game.m_playerProfile.m_playerStats[0].m_itemCraftStats["$item_treasurebattleaxe"] = 1f;
                // The battleaxe shares the axe's type and boss, so it drops in the axe's place and
                // appears in the history.
                Assert.Equal("TreasureBattleaxe,TreasureSword / $item_treasurebattleaxe", Bought(new Vector3(20f, 0f, 0f)));
                // No spawner remains once every bought chest has been placed.
                Assert.Empty(Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None));
            });
        }

        [Fact]
        public void AnOldUnopenedTreasureSwapsEquipmentItsBuyerHasNotCraftedWhenOpened()
        {
            InBuyersWorld((game, player) =>
            {
                game.SpawnPlayer(Vector3.zero);
                game.m_playerProfile.m_playerStats[0].m_itemCraftStats["$item_treasurebattleaxe"] = 1f;
                // Builds a Meadows treasure chest whose ZDO holds the given creator. It holds the
                // sword and the axe, and the function opens the chest as the local player and
                // returns the sorted item names.
                string[] Opened(long buyer)
                {
                    GameObject chestObject = new GameObject("TreasureMapChest_Meadows");
                    chestObject.AddComponent<ZNetView>().GetZDO().Set("TreasureMapChest.Biome", "Meadows");
                    chestObject.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, buyer);
                    Container chest = chestObject.AddComponent<Container>();
                    chestObject.AddComponent<TreasureMapChest>();
                    foreach (string name in new[] { "TreasureSword", "TreasureAxe" })
                        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone());
                    chest.Interact(player, false, false);
                    return chest.GetInventory().GetAllItems().Select(item => item.m_shared.m_name).OrderBy(name => name).ToArray();
                }

                // The buyer's own chest swaps the uncrafted axe for the crafted battleaxe of its type.
                Assert.Equal(new[] { "$item_treasurebattleaxe", "$item_treasuresword" }, Opened(42));
                // Another character's chest waits for its buyer and keeps what it holds.
                Assert.Equal(new[] { "$item_treasureaxe", "$item_treasuresword" }, Opened(99));
            });
        }
    }
}
