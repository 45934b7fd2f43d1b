/*
 * Checks that destroying an attached cart removes its pull mass from the player: a cart with 300
 * pull mass raises m_extraMass to 300 and destroying it drops that to 0, while a sled adding no
 * pull mass leaves the player's own 50 in place.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HarnessReleaseTests
    {
        [Fact]
        public void ADestroyedCartNoLongerWeighsOnThePlayerPullingIt()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("CartPuller"), cart = new GameObject("Cart"), sled = new GameObject("Sled");
            try
            {
                Player player = body.AddComponent<Player>();
                Vagon vagon = cart.AddComponent<Vagon>();
                vagon.m_playerExtraPullMass = 300f;
                vagon.AttachTo(body);
                Assert.Equal(300f, player.m_extraMass);
                Object.Destroy(cart);
                Assert.Equal(0f, player.m_extraMass);
                // A cart that adds no pull mass leaves the mass the player has.
                player.SetExtraMass(50f);
                sled.AddComponent<Vagon>().AttachTo(body);
                // The 50 is set again after attaching so the final check depends only on what
                // destroying the sled does.
                player.SetExtraMass(50f);
                Object.Destroy(sled);
                Assert.Equal(50f, player.m_extraMass);
            }
            finally
            {
                foreach (GameObject gone in new[] { body, cart, sled })
                    Object.Destroy(gone);
            }
        }
    }
}
