/*
 * Checks that control-clicking a build piece moves enough of its materials from a nearby chest
 * into the player's inventory for one build, while a plain click moves nothing. Material prefabs
 * sit under an inactive parent. A stone wall needs 6 wood, 4 stone and 4 more wood. The player
 * carries 3 stone, and the chest holds 20 wood and 10 stone. The menu's non-public OnSelectPiece
 * is invoked by reflection for each click.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BuildMaterialPullTests
    {
        [Fact]
        public void ControlClickingAPiecePullsOneBuildsMaterialsFromNearbyChests()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("PullWorld"), prefabs = new GameObject("PullPrefabs"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                prefabs.SetActive(false);
                ItemDrop Material(string name)
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    ItemDrop drop = prefab.AddComponent<ItemDrop>();
                    (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = ("$item_" + name.ToLower(), 50);
                    return drop;
                }
                ItemDrop.ItemData Stack(ItemDrop material, int stack)
                {
                    // Clone gives each stack its own item data, with the drop prefab set to the
                    // material's object.
                    ItemDrop.ItemData item = material.m_itemData.Clone();
                    (item.m_stack, item.m_dropPrefab) = (stack, material.gameObject);
                    return item;
                }
                ItemDrop wood = Material("Wood"), stone = Material("Stone");
                Piece piece = new GameObject("stone_wall").AddComponent<Piece>();
                piece.transform.SetParent(prefabs.transform);
                // Wood appears in two rows, so the pull must add them: 6 + 4 = 10.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 6 }, new Piece.Requirement { m_resItem = stone, m_amount = 4 }, new Piece.Requirement { m_resItem = wood, m_amount = 4 } };
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem(Stack(stone, 3));
                chestBody.AddComponent<ZNetView>();
                Inventory chest = chestBody.AddComponent<Container>().GetInventory();
                chest.AddItem(Stack(wood, 20));
                chest.AddItem(Stack(stone, 10));
                BuildUi menu = world.AddComponent<BuildUi>();
                // OnSelectPiece is not public, so it is reached through Harmony's AccessTools.
                void Click() => AccessTools.Method(typeof(BuildUi), "OnSelectPiece").Invoke(menu, new object[] { piece });
                // A plain click only selects the piece.
                Click();
                Assert.Equal((0, 3), (player.m_inventory.CountItems("$item_wood"), player.m_inventory.CountItems("$item_stone")));
                // LeftControl is held only for the second click and is released in finally, even
                // if the click throws.
                Input.Held.Add(KeyCode.LeftControl);
                try { Click(); }
                finally { Input.Held.Remove(KeyCode.LeftControl); }
                // The two wood costs add up to 10, and the 3 stone carried need only 1 more.
                Assert.Equal((10, 4), (player.m_inventory.CountItems("$item_wood"), player.m_inventory.CountItems("$item_stone")));
                // The chest loses exactly what was pulled: 20 − 10 = 10 wood and 10 − 1 = 9 stone.
                Assert.Equal((10, 9), (chest.CountItems("$item_wood"), chest.CountItems("$item_stone")));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, prefabs, chestBody })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
