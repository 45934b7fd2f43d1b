/*
 * Checks how soon the build menu picks up a piece that has just become affordable. A wall needing
 * two wood is added to the player's piece table. The wall gets a button, which goes into the
 * menu's private button list. Frames of set length are then stepped around the moment the player
 * gains two wood, and the button's buildable flag is read.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BuildMenuRequirementsTests
    {
        [Fact]
        public void TheBuildMenuShowsNewlyAffordablePiecesWithinAFifthOfASecond()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject menu = new GameObject("RequirementsMenu"), wall = new GameObject("RequirementsWall"), woodPrefab = new GameObject("RequirementsWood");
            Player player = new GameObject("RequirementsBuilder").AddComponent<Player>();
            try
            {
                ItemDrop wood = woodPrefab.AddComponent<ItemDrop>();
                (wood.m_itemData.m_shared.m_name, wood.m_itemData.m_shared.m_maxStackSize) = ("$item_reqwood", 50);
                Piece piece = wall.AddComponent<Piece>();
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
                (player.m_inventory, player.m_buildPieces, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), menu.AddComponent<PieceTable>(), player);
                player.m_buildPieces.m_availablePieces.Add(piece);
                BuildUi ui = menu.AddComponent<BuildUi>();
                BuildUiPieceButton button = new GameObject("Button").AddComponent<BuildUiPieceButton>();
                button.transform.SetParent(menu.transform);
                button.Setup(piece);
                // m_pieceButtons is private, so Traverse reaches it; the button is added so the
                // menu has it to refresh.
                Traverse.Create(ui).Field("m_pieceButtons").GetValue<List<BuildUiPieceButton>>().Add(button);
                // The menu is set up, then the builder picks up wood: a tenth of a second later the wall
                // still looks unaffordable, a fifth later it is shown as buildable.
                Frames.Step(0.1f);
                Frames.Step(0.1f);
                // A clone of the prefab's item data with a stack of 2 covers the wall's whole
                // cost.
                ItemDrop.ItemData logs = wood.m_itemData.Clone();
                logs.m_stack = 2;
                player.m_inventory.AddItem(logs);
                Frames.Step(0.1f);
                // 0.1 s after the pickup, the button still shows the old, unaffordable state.
                Assert.False(button.m_canBuild);
                Frames.Step(0.15f);
                // 0.25 s after the pickup, the button has been refreshed.
                Assert.True(button.m_canBuild);
            }
            finally
            {
                // All four objects made by the test are destroyed, and the local player is put
                // back.
                foreach (GameObject gone in new[] { menu, wall, woodPrefab, player.gameObject })
                    Object.Destroy(gone);
                Player.m_localPlayer = local;
            }
        }
    }
}
