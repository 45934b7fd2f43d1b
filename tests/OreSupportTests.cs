/*
 * Checks MineRock5.UpdateSupport. It builds a rock with five box-collider hit areas stacked one
 * metre apart, runs the support pass, and asserts which parts count as supported before and after
 * one part's health drops to zero.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class OreSupportTests
    {
        [Fact]
        public void SupportSpreadsAlongALongChainOfRockPartsUntilItSettles()
        {
            _ = StartedPlugin.Plugin;
            GameObject rock = new GameObject("OreRock");
            try
            {
                MineRock5 mine = rock.AddComponent<MineRock5>();
                // Five parts climbing away from the ground, listed from the top down.
                foreach (int step in Enumerable.Range(0, 5).Reverse())
                {
                    GameObject part = new GameObject("OrePart" + step);
                    part.transform.SetParent(rock.transform);
                    part.transform.position = new Vector3(0f, step, 0f);
                    mine.m_hitAreas.Add(new MineRock5.HitArea { m_collider = part.AddComponent<BoxCollider>() });
                }
                // Index 0 is the top part (y = 4) and index 4 the bottom one (y = 0), so support
                // reaching the top has to pass back through the list against its stored order.
                mine.UpdateSupport();
                Assert.All(mine.m_hitAreas, area => Assert.True(area.m_supported));
                // Breaking the second part cuts off everything above it.
                mine.m_hitAreas[3].m_health = 0f;
                mine.UpdateSupport();
                // Index 3 sits at y = 1. With its health at zero, indices 0 to 3 come out
                // unsupported and only index 4, the bottom part, keeps support.
                Assert.Equal(new[] { false, false, false, false, true }, mine.m_hitAreas.Select(area => area.m_supported));
            }
            finally
            {
                Object.Destroy(rock);
            }
        }
    }
}
