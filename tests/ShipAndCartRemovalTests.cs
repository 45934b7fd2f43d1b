/*
 * Checks Player.RemovePiece on pieces marked as not removable. A ship, or a cart with a container,
 * is removed only while Left Control is held, and a cart without storage is refused either way.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShipAndCartRemovalTests
    {
        [Fact]
        public void ShipsAndCartsWithStorageAreDismantledOnlyWithControlHeld()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("RemovingPlayer");
            try
            {
                Player player = body.AddComponent<Player>();
                // Marks the target unremovable, hovers it, optionally holds Left Control and
                // returns RemovePiece's result. The key is released and the target destroyed on
                // every path.
                bool Remove(GameObject target, bool control)
                {
                    target.GetComponent<Piece>().m_canBeRemoved = false;
                    player.m_hovering = target;
                    if (control) Input.Held.Add(KeyCode.LeftControl);
                    try { return player.RemovePiece(); }
                    finally { Input.Held.Remove(KeyCode.LeftControl); Object.Destroy(target); }
                }
                GameObject Cart(bool storage)
                {
                    GameObject cart = new GameObject("Cart", typeof(Piece));
                    // A storage cart is a Vagon whose container sits on the same object.
                    if (storage) cart.AddComponent<Vagon>().m_container = cart.AddComponent<Container>();
                    return cart;
                }
                Assert.False(Remove(new GameObject("Karve", typeof(Piece), typeof(Ship)), false));
                Assert.True(Remove(new GameObject("Karve", typeof(Piece), typeof(Ship)), true));
                Assert.True(Remove(Cart(true), true));
                // Other pieces that can't be removed stay, Control or not.
                Assert.False(Remove(Cart(false), true));
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
