/*
 * Checks that materials reserved for an action, saved as a JSON record under one custom-data key,
 * come back at login only in the world where they were reserved. Login makes a fresh player
 * holding wood, stores the record and steps two frames for the return to run. The test then reads
 * the inventory and the record.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // Materials held aside for an action, kept in the character's data across a logout.
    public class ConfirmedMaterialsTests
    {
        /// <summary>
        /// This is the custom-data key the record lives under; the test writes to it and reads it
        /// directly.
        /// </summary>
        private const string Key = "valheim.epiclootprogressionfix.reserved-materials";

        /// <summary>
        /// The "$item_" name is what CountItems looks up, and stacks cap at 50.
        /// </summary>
        private static ItemDrop.ItemData Item(GameObject prefab, int stack) =>
            new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = prefab, m_shared = { m_name = "$item_" + prefab.name, m_maxStackSize = 50 } };

        [Fact]
        public void ReservedMaterialsComeBackAtLoginInTheirOwnWorldOnly()
        {
            _ = StartedPlugin.Plugin;
            // These singletons are replaced during the test and are all restored in finally.
            var previous = (ZNet.instance, Game.instance, Player.m_localPlayer, ObjectDB.instance);
            GameObject world = new GameObject("ReservedWorld"), prefabs = new GameObject("ReservedPrefabs"), wood = new GameObject("Wood");
            var players = new List<Player>();
            try
            {
                // Keeping the wood prefab under an inactive parent stops it from running as a live
                // object in the scene.
                prefabs.SetActive(false);
                wood.transform.SetParent(prefabs.transform);
                wood.AddComponent<ItemDrop>().m_itemData = Item(wood, 1);
                // The current world's id is 42, so a record made for world 42 matches and one made
                // for world 7 does not.
                world.AddComponent<ZNet>().m_worldUID = 42;
                world.AddComponent<Game>();
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.Add(wood);
                // Awake runs again by hand because the wood was added to m_items after
                // AddComponent had already woken the database.
                db.Awake();
                // The record is funded and holds amount wood in costs and items; awaiting marks
                // whether the action's outcome is still pending.
                string Record(long worldId, int amount, bool awaiting) => JsonConvert.SerializeObject(new ConfirmedMaterials.Saved
                {
                    Id = "r" + amount, World = worldId, Funded = true, AwaitingOutcome = awaiting,
                    Costs = { new ConfirmedMaterials.Cost { Prefab = "Wood", Amount = amount } },
                    Items = { ConfirmedMaterials.SaveItem(Item(wood, amount)) }
                });
                // With fill 0 the player has 1 wood. With fill n there is a 50-stack plus n more
                // 50-stacks, so a fill of 31 fills all 32 slots of the 8 by 4 inventory.
                Player Login(string record, int fill = 0)
                {
                    Player player = new GameObject("ReservedPlayer").AddComponent<Player>();
                    players.Add(player);
                    player.m_inventory = new Inventory("Inventory", null, 8, 4);
                    player.m_inventory.AddItem(Item(wood, fill > 0 ? 50 : 1));
                    for (int i = 0; i < fill; i++) player.m_inventory.AddItem(Item(wood, 50));
                    player.m_customData[Key] = record;
                    Player.m_localPlayer = player;
                    Frames.Step();
                    Frames.Step();
                    return player;
                }

                // Reserved wood of an action that never ran comes back and the record goes.
                foreach (int amount in new[] { 4, 30 })
                {
                    Player player = Login(Record(42, amount, false));
                    // 1 wood already held plus 4 returned gives 5; plus 30 returned gives 31.
                    Assert.Equal(1 + amount, player.m_inventory.CountItems("$item_Wood"));
                    Assert.Empty(player.m_customData);
                }

                // A record made in another world stays for that world; nothing is returned here.
                Player elsewhere = Login(Record(7, 4, false));
                // Only the one wood given at login remains.
                Assert.Equal(1, elsewhere.m_inventory.CountItems("$item_Wood"));
                Assert.True(elsewhere.m_customData.ContainsKey(Key));

                // With no room the wood waits; logging out stops the return, so the record stays for the next login.
                Player full = Login(Record(42, 4, false), 31);
                // Every slot is full, so the 4 wood cannot go in and the record is marked
                // Returning.
                Assert.True(JsonConvert.DeserializeObject<ConfirmedMaterials.Saved>(full.m_customData[Key]).Returning);
                // Shutdown stands for logging out.
                Game.instance.Shutdown();
                // Room is freed after logout, yet the next frame returns nothing and the record
                // still says Returning.
                full.m_inventory.GetAllItems().Clear();
                Frames.Step();
                Assert.Equal(0, full.m_inventory.CountItems("$item_Wood"));
                Assert.True(JsonConvert.DeserializeObject<ConfirmedMaterials.Saved>(full.m_customData[Key]).Returning);
            }
            finally
            {
                (ZNet.instance, Game.instance, Player.m_localPlayer, ObjectDB.instance) = previous;
                foreach (Player player in players) Object.Destroy(player.gameObject);
                Object.Destroy(world);
                Object.Destroy(prefabs);
            }
        }
    }
}
