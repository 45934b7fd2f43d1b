/*
 * Checks that Pickable.GetHoverText returns an empty string for a vine whose Vine allows zero
 * berries, while a vine allowing two shows the berry object's name.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BerrylessVineHoverTests
    {
        [Fact]
        public void AVineThatCanHoldNoBerriesOffersNoPick()
        {
            _ = StartedPlugin.Plugin;
            GameObject berry = new GameObject("Ashberry"), bare = new GameObject("VineBare"), bearing = new GameObject("VineAsh");
            try
            {
                // Each vine gets its own Pickable, which points at the shared berry object, and a
                // Vine with the given berry count.
                string Hover(GameObject vine, int berries)
                {
                    Pickable pickable = vine.AddComponent<Pickable>();
                    pickable.m_itemPrefab = berry;
                    vine.AddComponent<Vine>().m_maxBerriesWithinBlocker = berries;
                    return pickable.GetHoverText();
                }
                Assert.Equal("", Hover(bare, 0));
                Assert.Equal("Ashberry", Hover(bearing, 2));
            }
            finally
            {
                foreach (GameObject gone in new[] { berry, bare, bearing })
                    Object.Destroy(gone);
            }
        }
    }
}
