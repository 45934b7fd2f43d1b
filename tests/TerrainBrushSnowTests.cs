/*
 * Checks that a terrain brush enlarged beyond its normal size is refused over deep snow. A hoe's
 * piece table holds a raise brush whose TerrainOp paints a radius of 3. That brush is bound on
 * RoadFeatureModule.Active with a value of 2. The player is in the DeepNorth biome, holding a
 * ghost not allowed in deep snow, over a DeepNorth heightmap with a cultivation mask of 2. At
 * normal size placement is Valid. Selected at radius 4, the status becomes 13. With the mask
 * lowered to 0.5, the enlarged brush is Valid again.
 */
using Treadwell;
using Treadwell.Core;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TerrainBrushSnowTests
    {
        [Fact]
        public void EnlargedBrushOverDeepSnowIsRefused()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            RoadFeatureModule module = RoadFeatureModule.Active;
            GameObject body = new GameObject("Builder");
            GameObject hoe = new GameObject("Hoe");
            GameObject brush = new GameObject("raise");
            GameObject ghost = new GameObject("raise ghost");
            GameObject ground = new GameObject("Deep North tile");
            try
            {
                Piece selected = brush.AddComponent<Piece>();
                TerrainOp op = brush.AddComponent<TerrainOp>();
                op.m_settings.m_paintRadius = 3f;
                PieceTable table = hoe.AddComponent<PieceTable>();
                table.m_pieces.Add(brush);
                Piece placed = ghost.AddComponent<Piece>();
                placed.m_allowedInDeepSnow = false;
                Heightmap map = ground.AddComponent<Heightmap>();
                map.m_biome = Heightmap.Biome.DeepNorth;
                map.m_cultivationMask = 2f;
                Player player = body.AddComponent<Player>();
                Player.m_localPlayer = player;
                player.m_currentBiome = Heightmap.Biome.DeepNorth;
                player.m_placementGhost = ghost;
                player.m_rightItem = new ItemDrop.ItemData();
                // The held item's build pieces are the hoe's table, which is where the selected
                // brush is found.
                player.m_rightItem.m_shared.m_buildPieces = table;
                module.BindBrush(selected, TerrainBrushKind.Raise, op, 2f);

                // The brush at its normal size is left to the game.
                player.UpdatePlacementGhost(false);
                Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);

                // Enlarged to 4: the widened paint footprint reaches deep snow.
                module.SelectRadius(TerrainBrushKind.Raise, 4f);
                player.UpdatePlacementGhost(false);
                Assert.Equal((Player.PlacementStatus)13, player.m_placementStatus);

                // Snow under the player's limit lets the same brush through.
                player.m_placementStatus = Player.PlacementStatus.Valid;
                // The status was set back to Valid just before, so the Valid read below means this
                // update did not refuse again.
                map.m_cultivationMask = 0.5f;
                player.UpdatePlacementGhost(true);
                Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
            }
            finally
            {
                // Clear undoes the brush binding on the shared active module so it does not carry
                // into other tests.
                module.Clear();
                Player.m_localPlayer = local;
                Object.Destroy(body);
                Object.Destroy(hoe);
                Object.Destroy(brush);
                Object.Destroy(ghost);
                Object.Destroy(ground);
            }
        }
    }
}
