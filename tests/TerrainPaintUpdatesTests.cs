/*
 * Checks which Heightmap counters TerrainModifier.PokeHeightmaps raises. Levelling or smoothing
 * raises m_pokes once and leaves m_paintPokes at 0. Clearing paint alone raises m_paintPokes once,
 * and with none of the three set, neither counter moves. Both private fields are reached through
 * Harmony's Traverse and reset to zero before each poke.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TerrainPaintUpdatesTests
    {
        [Fact]
        public void OnlyLevellingOrSmoothingRebuildsTheTerrainAndPaintAloneRepaints()
        {
            _ = StartedPlugin.Plugin;
            GameObject ground = new GameObject("Terrain"), tools = new GameObject("Modifiers");
            // The holder is inactive, so the modifiers added to it get no Awake call, and only the
            // explicit PokeHeightmaps call moves the counters.
            tools.SetActive(false);
            try
            {
                Heightmap heightmap = ground.AddComponent<Heightmap>();
                Traverse pokes = Traverse.Create(heightmap).Field("m_pokes"), paints = Traverse.Create(heightmap).Field("m_paintPokes");
                (int, int) Poke(bool level, bool smooth, bool paint)
                {
                    TerrainModifier modifier = tools.AddComponent<TerrainModifier>();
                    (modifier.m_level, modifier.m_smooth, modifier.m_paintCleared) = (level, smooth, paint);
                    pokes.SetValue(0);
                    paints.SetValue(0);
                    modifier.PokeHeightmaps(true);
                    return (pokes.GetValue<int>(), paints.GetValue<int>());
                }
                // Levelling with paint also set counts only as a rebuild: (1, 0), not a repaint as
                // well.
                Assert.Equal((1, 0), Poke(true, false, true));
                Assert.Equal((1, 0), Poke(false, true, false));
                Assert.Equal((0, 1), Poke(false, false, true));
                Assert.Equal((0, 0), Poke(false, false, false));
            }
            finally
            {
                Object.Destroy(ground);
                Object.Destroy(tools);
            }
        }
    }
}
