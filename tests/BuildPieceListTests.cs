/*
 * Checks that updating a piece table's available list leaves it untouched when the known pieces
 * haven't changed and rebuilds it when a piece is learned. The list's private _version field,
 * which List<T> bumps on each change, serves as the rebuild count.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BuildPieceListTests
    {
        [Fact]
        public void AnUnchangedPieceListIsNotRebuilt()
        {
            _ = StartedPlugin.Plugin;
            GameObject tool = new GameObject("Hammer");
            Player player = tool.AddComponent<Player>();
            try
            {
                PieceTable table = tool.AddComponent<PieceTable>();
                foreach (string name in new[] { "$piece_workbench", "$piece_woodwall" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(tool.transform);
                    prefab.AddComponent<Piece>().m_name = name;
                    table.m_pieces.Add(prefab);
                }
                HashSet<string> known = new HashSet<string> { "$piece_workbench" };
                // List<T>._version goes up on every change to the list, so an equal value means
                // nothing was added, removed or cleared.
                int Rebuilds() => Traverse.Create(table.m_availablePieces).Field("_version").GetValue<int>();
                // Only the workbench is known, so one of the two pieces is available.
                table.UpdateAvailable(known, player, false, false);
                Assert.Single(table.m_availablePieces);
                int built = Rebuilds();
                // Nothing changed: the list is left as it is.
                table.UpdateAvailable(known, player, false, false);
                Assert.Equal(built, Rebuilds());
                // A newly learned piece rebuilds it.
                known.Add("$piece_woodwall");
                table.UpdateAvailable(known, player, false, false);
                // The learned wall joins the workbench, so two pieces are available and the
                // version has moved.
                Assert.Equal(2, table.m_availablePieces.Count);
                Assert.NotEqual(built, Rebuilds());
            }
            finally
            {
                Object.Destroy(tool);
            }
        }
    }
}
