/*
 * Checks that quick stacking into chests owned by another session follows the player's pull mode.
 * Both chests start with one wood and are owned by this session's ID + 1. One lists this player's
 * ID as its creator and the other lists ID + 7. Stacked adds 5 wood, quick stacks, returns how
 * many left the inventory, and clears the rest so every round starts from exactly 5. Mode 0 moves
 * nothing. Mode 2 and then mode 1 each move 5.
 */
using AzuCraftyBoxes.Util;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackPullingModeTests
    {
        [Fact]
        public void QuickStackUsesAnotherGamesChestOnlyAsTheSavedPullingModeAllows()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("PullingPlayer"), mine = new GameObject("piece_chest_wood"), theirs = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4]));
                ItemDrop.ItemData Wood(int stack)
                {
                    ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = stack };
                    (wood.m_shared.m_name, wood.m_shared.m_maxStackSize) = ("$item_wood", 50);
                    return wood;
                }
                Inventory Chest(GameObject chestBody, long creator)
                {
                    ZNetView view = chestBody.AddComponent<ZNetView>();
                    Inventory chest = chestBody.AddComponent<Container>().GetInventory();
                    // Another game simulates this chest; the creator is who built it.
                    view.GetZDO().SetOwnerInternal(ZDOMan.GetSessionID() + 1);
                    view.GetZDO().Set(ZDOVars.s_creator, creator);
                    chest.AddItem(Wood(1));
                    return chest;
                }
                Inventory built = Chest(mine, player.GetPlayerID()), other = Chest(theirs, player.GetPlayerID() + 7);
                int Stacked()
                {
                    player.m_inventory.AddItem(Wood(5));
                    QuickStackModule.DoQuickStack(player);
                    // moved = 5 minus what is still carried. For example, 0 left gives 5 and 5
                    // left gives 0.
                    int moved = 5 - player.m_inventory.CountItems("$item_wood");
                    // Removes leftover wood so the next call starts with exactly 5 carried.
                    player.m_inventory.RemoveItem("$item_wood", player.m_inventory.CountItems("$item_wood"));
                    return moved;
                }
                // Off: no chest of another game; only mine: the one this player built; all: any.
                player.SetPullMode(0);
                Assert.Equal(0, Stacked());
                player.SetPullMode(2);
                Assert.Equal(5, Stacked());
                // In mode 2 all 5 went to the player's own chest (1 + 5 = 6), and the other chest
                // stays at 1.
                Assert.Equal((6, 1), (built.CountItems("$item_wood"), other.CountItems("$item_wood")));
                player.SetPullMode(1);
                Assert.Equal(5, Stacked());
                // 1 + 1 + 5 + 5 = 12. Only the sum is checked, not which chest took the second 5.
                Assert.Equal(12, built.CountItems("$item_wood") + other.CountItems("$item_wood"));
            }
            finally
            {
                foreach (GameObject gone in new[] { body, mine, theirs })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
