/*
 * Checks that taking all from the player's grave puts each item back in the grid cell it was saved
 * at, and moves whatever the player picked up there since to other free cells. The grave and
 * player come from GraveCarryWeightTests.Grave. Items are placed by writing m_gridPos and
 * appending straight to the inventories' lists. InventoryGui's private OnTakeAll is then invoked
 * with the grave's Container set as the open container.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GraveSlotRecoveryTests
    {
        [Fact]
        public void TakingAllPutsGraveItemsBackInTheirCells()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, long session, Game previousGame, Player local) = (ZDOMan.instance, ZDOMan.GetSessionID(), Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("GraveSlotWorld");
            try
            {
                (Player player, TombStone grave) = GraveCarryWeightTests.Grave(world);
                // The player's ID is set to the game profile's ID before anything is taken.
                Traverse.Create(player).Field("m_playerID").SetValue(Game.instance.GetPlayerProfile().GetPlayerID());
                Inventory carried = player.GetInventory(), kept = grave.GetComponent<Container>().GetInventory();
                // Saved puts an item into the grave at cell (x, y) by appending to the item list,
                // bypassing the inventory's own placement.
                ItemDrop.ItemData Saved(ItemDrop.ItemData item, int x, int y)
                {
                    item.m_gridPos = new Vector2i(x, y);
                    kept.GetAllItems().Add(item);
                    return item;
                }
                ItemDrop.ItemData axe = GraveCarryWeightTests.Item("$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f),
                    wood = GraveCarryWeightTests.Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 1f);
                (axe.m_gridPos, wood.m_gridPos) = (new Vector2i(0, 0), new Vector2i(1, 4));
                carried.GetAllItems().AddRange(new[] { axe, wood });
                // The sword died in the first hotbar cell and the helmet in its equipment slot; what was picked up there since moves aside.
                Saved(GraveCarryWeightTests.Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f), 0, 0);
                Saved(GraveCarryWeightTests.Item("$item_chest", ItemDrop.ItemData.ItemType.Chest, 2f), 1, 4);
                InventoryGui gui = world.AddComponent<InventoryGui>();
                Traverse.Create(gui).Field("m_currentContainer").SetValue(grave.GetComponent<Container>());
                AccessTools.Method(typeof(InventoryGui), "OnTakeAll").Invoke(gui, null);
                Assert.Equal("$item_sword", carried.GetItemAt(0, 0)?.m_shared.m_name);
                Assert.Equal("$item_chest", carried.GetItemAt(1, 4)?.m_shared.m_name);
                // The axe held (0,0), which the sword takes back, so it must now sit in another
                // cell in rows 0 to 3; the wood likewise gives up (1,4) to the chest.
                Assert.True(axe.m_gridPos.y < 4 && axe.m_gridPos != new Vector2i(0, 0));
                Assert.True(wood.m_gridPos.y < 4);
                Assert.Empty(kept.GetAllItems());
            }
            finally
            {
                Object.Destroy(world);
                // The session ID and globals are restored so later tests start from the state
                // before this one.
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZDOMan.instance, Game.instance, Player.m_localPlayer) = (objects, previousGame, local);
            }
        }
    }
}
