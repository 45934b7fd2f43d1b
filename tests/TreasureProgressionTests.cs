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
        [Fact]
        public void APurchasedTreasureChestCarriesWhatItsBuyerHadCraftedAndNoneIsSoldBeforeThatIsKnown()
        {
            _ = StartedPlugin.Plugin;
            (Game, ObjectDB, ZNetScene, ZDOMan, Player) previous = (Game.instance, ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GatedItemTypeMode mode = EpicLoot.EpicLoot.GatedItemTypeMode;
            GameObject world = new GameObject("TreasureBuyWorld"), body = new GameObject("TreasureBuyer");
            const string historyKey = "valheim.epiclootprogressionfix.treasure-history";
            try
            {
                new ZDOMan(64);
                world.SetActive(false);
                ObjectDB objects = world.AddComponent<ObjectDB>();
                foreach ((string prefab, string name) in new[] { ("TreasureSword", "$item_treasuresword"), ("TreasureAxe", "$item_treasureaxe") })
                {
                    GameObject item = new GameObject(prefab);
                    item.transform.SetParent(world.transform);
                    (item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType) = (name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    objects.m_items.Add(item);
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    (recipe.m_item, recipe.m_amount) = (item.GetComponent<ItemDrop>(), 1);
                    objects.m_recipes.Add(recipe);
                    GatedItemTypeHelper.AllItemsWithDetails[prefab] = new GatedItemDetails();
                }
                Game game = world.AddComponent<Game>();
                game.m_playerProfile = new PlayerProfile("buyer") { m_playerID = 42, m_playerData = new byte[] { 1 } };
                world.AddComponent<ZNetScene>();
                world.SetActive(true);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_playerID = 42;
                player.m_knownMaterial.Add("$item_treasuresword");
                player.GetAdventureSaveData().TreasureMaps.Clear();
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                TreasureMapsAdventureFeature feature = new TreasureMapsAdventureFeature();
                string[] Bought(Vector3 spot)
                {
                    Assert.True(feature.CreateTreasureSpawner(Heightmap.Biome.Meadows, spot, player.GetAdventureSaveData()));
                    Frames.Step();
                    TreasureMapChest chest = Object.FindObjectsByType<TreasureMapChest>(FindObjectsSortMode.None).Single(found => found.transform.position == spot);
                    byte[] history = chest.GetComponent<ZNetView>().GetZDO().GetByteArray(historyKey);
                    return TreasureProgression.BuyerHistory.Decode(history, 42).Unlocked.OrderBy(item => item).ToArray();
                }

                // Before the buyer's crafting history has loaded, the purchase is refused.
                Assert.False(feature.CreateTreasureSpawner(Heightmap.Biome.Meadows, Vector3.zero, player.GetAdventureSaveData()));
                Assert.Empty(player.GetAdventureSaveData().TreasureMaps);
                Assert.Empty(Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None));

                game.SpawnPlayer(Vector3.zero);
                Assert.Equal(new[] { "TreasureSword" }, Bought(new Vector3(10f, 0f, 0f)));
                game.m_playerProfile.m_playerStats[0].m_itemCraftStats["$item_treasureaxe"] = 1f;
                Assert.Equal(new[] { "TreasureAxe", "TreasureSword" }, Bought(new Vector3(20f, 0f, 0f)));
                Assert.Empty(Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None));
            }
            finally
            {
                EpicLoot.EpicLoot.GatedItemTypeMode = mode;
                GatedItemTypeHelper.AllItemsWithDetails.Remove("TreasureSword");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("TreasureAxe");
                Player.m_localPlayer?.GetAdventureSaveData().TreasureMaps.Clear();
                foreach (AdventureSpawnController spawner in Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None)) Object.Destroy(spawner.gameObject);
                foreach (TreasureMapChest chest in Object.FindObjectsByType<TreasureMapChest>(FindObjectsSortMode.None)) Object.Destroy(chest.gameObject);
                (Game.instance, ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
            }
        }
    }
}
