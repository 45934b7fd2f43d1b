/*
 * Sets up a carrot sapling piece that costs one seed, a player holding a cultivator and a ghost
 * grid. The grid judges each extra ghost affordable on its own, so three extra ghosts are valid
 * every time. The piece is then placed with a chosen seed count and the resulting plants are
 * counted. With 2 seeds the player's plant and one ghost are expected, with 4 seeds the player's
 * plant and three ghosts. Static placement state and ghost lists are cleared and the local player
 * and ZoneSystem restored afterwards.
 */
using System.Linq;
using Advize_PlantEasily;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlantingGridSafetyTests
    {
        [Fact]
        public void GridPlantsOnlyTheGhostsTheSeedsStillCover()
        {
            _ = StartedPlugin.Plugin;
            (Player local, ZoneSystem zones) = (Player.m_localPlayer, ZoneSystem.instance);
            GameObject prefabs = new GameObject("GridPrefabs"), body = new GameObject("GridPlanter");
            // Deactivating the root keeps the seed and sapling templates under it inactive.
            prefabs.SetActive(false);
            try
            {
                ZoneSystem.instance = prefabs.AddComponent<ZoneSystem>();
                GameObject seedPrefab = new GameObject("CarrotSeeds");
                seedPrefab.transform.SetParent(prefabs.transform);
                ItemDrop seeds = seedPrefab.AddComponent<ItemDrop>();
                seeds.m_itemData.m_shared.m_name = "$item_carrotseeds";
                seeds.m_itemData.m_shared.m_maxStackSize = 100;
                GameObject sapling = new GameObject("GridCarrot");
                sapling.transform.SetParent(prefabs.transform);
                Piece piece = sapling.AddComponent<Piece>();
                sapling.AddComponent<Plant>();
                // Each sapling costs exactly one seed, so the seed count equals the number of
                // plants the inventory can pay for.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds, m_amount = 1 } };
                Player player = body.AddComponent<Player>();
                Player.m_localPlayer = player;
                player.m_rightItem = new ItemDrop.ItemData();
                player.m_rightItem.m_shared.m_name = "$item_cultivator";
                (PlacementState.Piece, PlacementState.PlacementGhost) = (piece, new GameObject("GridGhost"));
                int Planted(int seedCount)
                {
                    // Each call starts from a new 8 by 4 inventory, so seeds left from the first
                    // run don't carry into the second.
                    player.m_inventory = new Inventory("Inventory", null, 8, 4);
                    // The stack is a clone, so setting its count leaves the template item's data
                    // untouched.
                    ItemDrop.ItemData stack = seeds.m_itemData.Clone();
                    stack.m_stack = seedCount;
                    player.m_inventory.AddItem(stack);
                    // The grid as the add-on last drew it: every extra ghost counted as affordable on its own.
                    GhostGrid.InitializeGhosts();
                    for (int index = 1; index <= GhostGrid.MaxActiveGhosts; index++)
                    {
                        GhostGrid.ExtraGhosts[index - 1].transform.position = new Vector3(index, 0f, 0f);
                        // Each ghost gets its own x position and grid cell index/2, index%2; for
                        // indices 1 to 3 these are (0,1), (1,0) and (1,1).
                        GhostGrid.UpdateGhost(player, piece, index / 2, index % 2, index);
                    }
                    Assert.Equal(3, GhostGrid.ValidExtraGhosts.Count);
                    // TryPlacePiece is the step expected to plant only as many ghosts as the
                    // remaining seeds cover.
                    player.TryPlacePiece(piece);
                    GameObject[] plants = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Select(plant => plant.gameObject).Where(plant => plant.name == "GridCarrot(Clone)").ToArray();
                    foreach (GameObject plant in plants) Object.Destroy(plant);
                    foreach (GameObject ghost in GhostGrid.ExtraGhosts) Object.Destroy(ghost);
                    return plants.Length;
                }
                // The player's own plant plus one ghost per seed beyond it.
                Assert.Equal(2, Planted(2));
                Assert.Equal(4, Planted(4));
            }
            finally
            {
                // The ghost lists and placement state are static, so they are emptied for later
                // tests.
                GhostGrid.ValidExtraGhosts.Clear();
                GhostGrid.ExtraGhosts.Clear();
                GhostGrid.GhostPlacementStatus.Clear();
                Object.Destroy(PlacementState.PlacementGhost);
                (PlacementState.Piece, PlacementState.PlacementGhost) = (null, null);
                (Player.m_localPlayer, ZoneSystem.instance) = (local, zones);
                Object.Destroy(prefabs);
                Object.Destroy(body);
            }
        }
    }
}
