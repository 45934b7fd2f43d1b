/*
 * Checks HudUi.HoldingPlaceTool against the piece table the local player builds from. The hammer's
 * table returns true, and the cultivator's table or no table returns false.
 */
using ComfortMe;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortRoomPanelTests
    {
        [Fact]
        public void RoomPanelShowsOnlyWithTheHammer()
        {
            _ = StartedPlugin.Plugin;
            // The real local player is kept so that the finally block can restore it.
            Player local = Player.m_localPlayer;
            GameObject world = new GameObject("ComfortRoomWorld");
            try
            {
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                // Apart from their object names the two tables are built alike.
                PieceTable hammer = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
                PieceTable cultivator = new GameObject("_CultivatorPieceTable").AddComponent<PieceTable>();
                // Parenting both tables to world lets the single Destroy in finally remove them
                // too.
                hammer.transform.SetParent(world.transform);
                cultivator.transform.SetParent(world.transform);
                player.m_buildPieces = hammer;
                Assert.True(HudUi.HoldingPlaceTool());
                player.m_buildPieces = cultivator;
                Assert.False(HudUi.HoldingPlaceTool());
                // Holding no tool stays hidden.
                player.m_buildPieces = null;
                Assert.False(HudUi.HoldingPlaceTool());
            }
            finally
            {
                Object.Destroy(world);
                Player.m_localPlayer = local;
            }
        }
    }
}
