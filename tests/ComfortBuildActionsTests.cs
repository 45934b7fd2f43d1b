/*
 * Checks how ComfortUsageTag.Fill builds the comfort category of a piece table. The Piece helper
 * makes a child GameObject whose Piece has a given name and comfort and, optionally, the repair or
 * remove flag. The table offers a bed with comfort, a wall without, and the repair and remove
 * tools. Fill is then run into an empty list and into a list that already holds the repair tool.
 */
using System.Collections.Generic;
using ComfortMe;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortBuildActionsTests
    {
        private static Piece Piece(GameObject world, string name, int comfort, bool repair = false, bool remove = false)
        {
            GameObject prefab = new GameObject(name);
            // Parented to the world so that destroying the world in cleanup removes each piece
            // too.
            prefab.transform.SetParent(world.transform);
            Piece piece = prefab.AddComponent<Piece>();
            (piece.m_name, piece.m_comfort, piece.m_repairPiece, piece.m_removePiece) = (name, comfort, repair, remove);
            return piece;
        }

        [Fact]
        public void ComfortCategoryKeepsRepairAndRemoveOnce()
        {
            _ = StartedPlugin.Plugin;
            GameObject world = new GameObject("ComfortActionsWorld");
            try
            {
                PieceTable table = world.AddComponent<PieceTable>();
                Piece bed = Piece(world, "bed", 1), wall = Piece(world, "wall", 0);
                Piece repair = Piece(world, "repair", 0, repair: true), remove = Piece(world, "remove", 0, remove: true);
                table.m_availablePieces.UnionWith(new[] { bed, wall, repair, remove });
                List<Piece> category = new List<Piece>();
                ComfortUsageTag.Fill(table, category);
                // Three entries: the bed for its comfort and both tools, while the zero-comfort
                // wall is left out.
                Assert.Equal(3, category.Count);
                Assert.Contains(bed, category);
                Assert.Contains(repair, category);
                Assert.Contains(remove, category);
                // A tool already listed is not added twice.
                List<Piece> withRepair = new List<Piece> { repair };
                ComfortUsageTag.Fill(table, withRepair);
                // Single shows repair appears exactly once, and the count of 3 shows bed and
                // remove were still added.
                Assert.Single(withRepair, repair);
                Assert.Equal(3, withRepair.Count);
            }
            finally
            {
                Object.Destroy(world);
            }
        }
    }
}
