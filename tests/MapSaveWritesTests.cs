/*
 * Checks the layout that Minimap.GetMapData writes: a leading int of 256, then one bool per
 * explored flag for the player, then one per flag for others, then a trailing int of 0. A few
 * flags are set through the private bit arrays, and the package is read back in that order.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MapSaveWritesTests
    {
        [Fact]
        public void MapDataKeepsOneByteForEachExploredFlag()
        {
            _ = StartedPlugin.Plugin;
            GameObject world = new GameObject("MapWorld");
            try
            {
                Minimap map = world.AddComponent<Minimap>();
                BitArray explored = Traverse.Create(map).Field<BitArray>("m_explored").Value;
                BitArray others = Traverse.Create(map).Field<BitArray>("m_exploredOthers").Value;
                (explored[10], explored[8193], others[3]) = (true, true, true);
                ZPackage data = new ZPackage(map.GetMapData());
                Assert.Equal(256, data.ReadInt());
                // Both read arrays use the player's array length, so the others' flags are
                // expected to be just as many.
                bool[] mine = new bool[explored.Length], theirs = new bool[explored.Length];
                for (int i = 0; i < mine.Length; i++) mine[i] = data.ReadBool();
                for (int i = 0; i < theirs.Length; i++) theirs[i] = data.ReadBool();
                Assert.Equal(new[] { 10, 8193 }, Enumerable.Range(0, mine.Length).Where(i => mine[i]));
                Assert.Equal(new[] { 3 }, Enumerable.Range(0, theirs.Length).Where(i => theirs[i]));
                // A zero must follow the last flag directly, so any extra bytes written between
                // would fail here.
                Assert.Equal(0, data.ReadInt());
            }
            finally
            {
                Object.Destroy(world);
            }
        }
    }
}
