/*
 * Checks that a Vine added to an object named like an ash vine clone gets
 * m_maxBerriesWithinBlocker 2, while a green vine clone keeps 1.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AshvineClustersTests
    {
        [Fact]
        public void AnAshvineHoldsTwoBerriesPerClusterAndOtherVinesTheirOwn()
        {
            _ = StartedPlugin.Plugin;
            GameObject ash = new GameObject("VineAsh(Clone)"), green = new GameObject("VineGreen(Clone)");
            try
            {
                // The value is read right after AddComponent, so it must already be set when the
                // component is added.
                Assert.Equal(2, ash.AddComponent<Vine>().m_maxBerriesWithinBlocker);
                Assert.Equal(1, green.AddComponent<Vine>().m_maxBerriesWithinBlocker);
            }
            finally
            {
                Object.Destroy(ash);
                Object.Destroy(green);
            }
        }
    }
}
