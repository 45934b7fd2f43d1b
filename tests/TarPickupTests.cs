/*
 * Checks ItemDrop.InTar against a tar pit built from a LiquidVolume 4 wide. The pit has a child
 * trigger BoxCollider on the WaterVolume layer that carries a LiquidSurface. Three dropped items
 * are placed: one inside the box, one far off and lower, and one above it. Only the one inside
 * counts as in tar.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TarPickupTests
    {
        /// <summary>
        /// Each drop gets its own GameObject with a Rigidbody added before the ItemDrop; the
        /// finally block destroys them.
        /// </summary>
        private static ItemDrop Drop(Vector3 position)
        {
            GameObject item = new GameObject("TarItem");
            item.transform.position = position;
            item.AddComponent<Rigidbody>();
            return item.AddComponent<ItemDrop>();
        }

        [Fact]
        public void OnlyItemsInsideTheTarCountAsStuckInIt()
        {
            _ = StartedPlugin.Plugin;
            // A tar pit 4 m across, its surface 1 m above its floor at height 0.
            GameObject pit = new GameObject("TarPit");
            ItemDrop sunk = null, below = null, above = null;
            try
            {
                pit.AddComponent<LiquidVolume>().m_width = 4;
                GameObject surface = new GameObject("TarSurface");
                surface.transform.SetParent(pit.transform);
                surface.layer = LayerMask.NameToLayer("WaterVolume");
                // The surface object sits at the pit's origin, so this 2 m tall box spans heights
                // -1 to 1: y 0.5 is inside and y 2 is above.
                surface.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
                surface.GetComponent<BoxCollider>().isTrigger = true;
                surface.AddComponent<LiquidSurface>();
                (sunk, below, above) = (Drop(new Vector3(0f, 0.5f, 0f)), Drop(new Vector3(20f, -5f, 0f)), Drop(new Vector3(0f, 2f, 0f)));
                Assert.True(sunk.InTar());
                // Lower than the pit's surface but far from it: not in tar.
                Assert.False(below.InTar());
                Assert.False(above.InTar());
            }
            finally
            {
                foreach (ItemDrop item in new[] { sunk, below, above })
                    if (item) Object.Destroy(item.gameObject);
                Object.Destroy(pit);
            }
        }
    }
}
