/*
 * Checks that a ship's sail opens by the step passed to UpdateSailSize whether or not a local
 * player exists, and records who sailed only when one does. One ship is reused for both calls, so
 * the second update starts from the size the first one left. Player.m_localPlayer is static and
 * shared with other tests, so the finally block puts the saved value back.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShipSailTransitionTests
    {
        [Fact]
        public void SailChangesWithOrWithoutALocalPlayer()
        {
            // The value is discarded: the getter is run for what it does, and it comes before any
            // component below is made.
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject boat = new GameObject("Karve", typeof(Rigidbody), typeof(ZNetView)), body = new GameObject("SailingPlayer");
            try
            {
                Ship ship = boat.AddComponent<Ship>();
                // Gives direct read access to the private m_sailPlayer field; 0L there means no
                // sailor was recorded.
                AccessTools.FieldRef<Ship, long> sailor = AccessTools.FieldRefAccess<Ship, long>("m_sailPlayer");
                // Three Forward calls come before any sail update, so the ship is under way when
                // the sail is updated.
                ship.Forward();
                ship.Forward();
                ship.Forward();
                // With nobody at the helm (a dedicated server) the sail still unfurls.
                Player.m_localPlayer = null;
                ship.UpdateSailSize(0.25f);
                Assert.Equal((0.25f, 0L), (ship.m_sailSize, sailor(ship)));
                // The local player is credited when there is one.
                Player.m_localPlayer = body.AddComponent<Player>();
                Player.m_localPlayer.m_playerID = 7L;
                ship.UpdateSailSize(0.25f);
                // The second update grows the sail from 0.25 by another 0.25 to 0.5, and now
                // stores the local player's id, 7.
                Assert.Equal((0.5f, 7L), (ship.m_sailSize, sailor(ship)));
            }
            finally
            {
                Object.Destroy(boat);
                Object.Destroy(body);
                // Done after destroying the objects so the static points back at whatever it held
                // before the test, even null.
                Player.m_localPlayer = local;
            }
        }
    }
}
