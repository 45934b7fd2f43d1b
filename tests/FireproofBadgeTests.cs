/*
 * Checks the fireproof marks in the build menu. In the Ashlands, a piece whose WearNTear is not
 * burnable gets an active FireproofBadge child on its BuildUiPieceButton and a Fireproof: line in
 * the Hud piece description. A burnable piece gets neither. After leaving the Ashlands and
 * updating the BuildUi, the badge is hidden and the line is gone. Buttons are made by hand and
 * added to the UI's private button list before Setup, so the badge code sees them as menu buttons.
 * The previous local player and Hud instance are restored afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FireproofBadgeTests
    {
        [Fact]
        public void FireproofPiecesAreMarkedInTheBuildMenuOnlyInTheAshlands()
        {
            _ = StartedPlugin.Plugin;
            (Player local, Hud hud) = (Player.m_localPlayer, Hud.instance);
            GameObject menu = new GameObject("BadgeMenu"), stone = new GameObject("stone_wall"), wood = new GameObject("wood_wall");
            Player player = new GameObject("BadgePlayer").AddComponent<Player>();
            try
            {
                (Player.m_localPlayer, player.m_currentBiome) = (player, Heightmap.Biome.AshLands);
                stone.AddComponent<WearNTear>().m_burnable = false;
                // The wood wall keeps WearNTear's default burnable flag and serves as the unmarked
                // case.
                wood.AddComponent<WearNTear>();
                Piece stonePiece = stone.AddComponent<Piece>(), woodPiece = wood.AddComponent<Piece>();
                (stonePiece.m_name, woodPiece.m_name) = ("Stone wall", "Wood wall");
                BuildUi ui = menu.AddComponent<BuildUi>();
                ui.Update();
                BuildUiPieceButton Button(Piece piece)
                {
                    BuildUiPieceButton button = new GameObject("Button").AddComponent<BuildUiPieceButton>();
                    button.transform.SetParent(menu.transform);
                    // m_pieceButtons is private, so Traverse adds the button to it.
                    Traverse.Create(ui).Field("m_pieceButtons").GetValue<List<BuildUiPieceButton>>().Add(button);
                    button.Setup(piece);
                    return button;
                }
                BuildUiPieceButton stoneButton = Button(stonePiece), woodButton = Button(woodPiece);
                Assert.True(stoneButton.transform.Find("FireproofBadge").gameObject.activeSelf);
                // The wood button never receives a badge object, so Find returns null rather than
                // an inactive child.
                Assert.Null(woodButton.transform.Find("FireproofBadge"));
                Hud shown = menu.AddComponent<Hud>();
                shown.m_pieceDescription = new GameObject("Description").AddComponent<TextMeshProUGUI>();
                shown.SetupPieceInfo(stonePiece);
                Assert.Contains("Fireproof:", shown.m_pieceDescription.text);
                shown.SetupPieceInfo(woodPiece);
                Assert.DoesNotContain("Fireproof:", shown.m_pieceDescription.text);
                // Out of the Ashlands the badge and the line go.
                player.m_currentBiome = Heightmap.Biome.Meadows;
                ui.Update();
                // The stone badge remains a child but is switched off.
                Assert.False(stoneButton.transform.Find("FireproofBadge").gameObject.activeSelf);
                shown.SetupPieceInfo(stonePiece);
                Assert.DoesNotContain("Fireproof:", shown.m_pieceDescription.text);
                // The description text is not under the menu object, so it is destroyed on its
                // own.
                Object.Destroy(shown.m_pieceDescription.gameObject);
            }
            finally
            {
                foreach (GameObject gone in new[] { menu, stone, wood, player.gameObject })
                    Object.Destroy(gone);
                (Player.m_localPlayer, Hud.instance) = (local, hud);
            }
        }
    }
}
