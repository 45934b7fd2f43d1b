/*
 * Checks that a placed piece refunds what was paid when it was placed, not its current cost. A
 * wall costing 4 recoverable wood is placed from a stack of 10 through Player.UpdatePlacement with
 * Attack held. The cost is then raised to 8, and the wood dropped by DropResources is counted for
 * the placed copy and for the prefab.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ConstructionPaymentTests
    {
        [Fact]
        public void PieceRefundsWhatWasPaidForItEvenAfterItsCostChanged()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ObjectDB items, ZoneSystem zones, ZInput input, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance, ZoneSystem.instance, ZInput.instance, Player.m_localPlayer);
            // Wood and wall carry a ZNetView so that they can be spawned as networked objects.
            GameObject world = new GameObject("PaidWorld"), wood = new GameObject("Wood", typeof(ZNetView)), wall = new GameObject("PaidWall", typeof(ZNetView));
            Player player = null;
            try
            {
                // A fresh ZDOMan holds the objects this test creates; the previous instance is put
                // back in finally.
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.AddComponent<ZoneSystem>();
                ItemDrop log = wood.AddComponent<ItemDrop>();
                log.m_itemData.m_shared.m_name = "$item_wood";
                log.m_itemData.m_shared.m_maxStackSize = 50;
                GameObject registry = new GameObject("PaidItems");
                registry.transform.SetParent(world.transform);
                // The registry stays inactive while wood is added, so ObjectDB wakes with wood
                // already in m_items when it is activated.
                registry.SetActive(false);
                registry.AddComponent<ObjectDB>().m_items.Add(wood);
                registry.SetActive(true);
                Piece piece = wall.AddComponent<Piece>();
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = log, m_amount = 4, m_recover = true } };
                player = Player.m_localPlayer = new GameObject("PaidBuilder").AddComponent<Player>();
                player.m_inventory = new Inventory("Pack", null, 8, 4);
                // The clone gives the player's stack its own item data, separate from the
                // prefab's: 10 logs that drop as wood.
                ItemDrop.ItemData logs = log.m_itemData.Clone();
                (logs.m_stack, logs.m_dropPrefab) = (10, wood);
                player.m_inventory.AddItem(logs);
                player.m_placementGhost = wall;
                ZInput keys = new ZInput();
                keys.AddButton("Attack", "<Mouse>/leftButton");
                ZInput.ButtonDef attack = keys.GetButtonDef("Attack");
                // Attack is held for exactly one UpdatePlacement call, so one wall is placed.
                attack.m_pressed = true;
                player.UpdatePlacement(true, 0.02f);
                attack.m_pressed = false;
                // Single also asserts that exactly one wall was spawned.
                Piece placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single(found => found.name == "PaidWall(Clone)");
                // 10 logs minus the cost of 4 leaves 6.
                Assert.Equal(6, player.m_inventory.CountItems("$item_wood"));
                // Refund drops a piece's resources and sums the stacks of every dropped wood. It
                // destroys them immediately so the next call counts only its own drops.
                int Refund(Piece dropped)
                {
                    dropped.DropResources();
                    ItemDrop[] logs = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(found => found.name == "Wood(Clone)").ToArray();
                    int count = logs.Sum(found => found.m_itemData.m_stack);
                    foreach (ItemDrop found in logs) Object.DestroyImmediate(found.gameObject);
                    return count;
                }
                // The wall now costs 8, but the placed one gives back the 4 paid; an unrecorded one gives its cost.
                piece.m_resources[0].m_amount = 8;
                // The placed copy's own cost is raised as well, so a refund of 4 cannot come from
                // its m_resources.
                placed.m_resources[0].m_amount = 8;
                Assert.Equal(4, Refund(placed));
                // Refunding leaves the piece's listed cost at 8.
                Assert.Equal(8, placed.m_resources[0].m_amount);
                // The prefab was never placed, so it refunds its current cost of 8.
                Assert.Equal(8, Refund(piece));
                Object.Destroy(placed.gameObject);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, wood, wall }) Object.Destroy(gameObject);
                // player is still null if setup failed before the builder was made.
                if (player) Object.Destroy(player.gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance, ZoneSystem.instance, ZInput.instance, Player.m_localPlayer) =
                    (net, scene, objects, items, zones, input, local);
            }
        }
    }
}
