/*
 * Checks that the rudder panel held in HudAwakePatch.Go stays shown while the local player steers
 * the ship, even after the player's collider leaves the ship's trigger. It also checks that the
 * panel hides once the player leaves without steering. Both OnTriggerExit and UpdateShipHud are
 * exercised, since either one can change the panel. Hud.instance, Player.m_localPlayer and the
 * panel reference are static, so all three are saved first and restored in the finally block.
 */
using ShipStats;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShipStatsHelmTests
    {
        [Fact]
        public void RudderPanelStaysShownWhileSteering()
        {
            _ = StartedPlugin.Plugin;
            (Hud previous, Player local, GameObject panel) = (Hud.instance, Player.m_localPlayer, HudAwakePatch.Go);
            GameObject world = new GameObject("HelmWorld"), boat = new GameObject("HelmShip");
            try
            {
                Hud hud = world.AddComponent<Hud>();
                hud.m_rootObject = new GameObject("HudRoot");
                hud.m_rootObject.transform.SetParent(world.transform);
                Player player = Player.m_localPlayer = Ui.Child<Player>(world, "Helmsman");
                Collider body = player.gameObject.AddComponent<CapsuleCollider>();
                Ship ship = boat.AddComponent<Ship>();
                // The collider is attached to the local player, so entering the trigger counts as
                // that player boarding.
                ship.OnTriggerEnter(body);
                Assert.True(HudAwakePatch.Go.activeSelf);
                // Swaying out of the ship's trigger while at the helm keeps the panel.
                player.m_controlledShip = ship;
                ship.OnTriggerExit(body);
                Assert.True(HudAwakePatch.Go.activeSelf);
                // The panel is hidden by hand so the next assertion shows that UpdateShipHud turns
                // it back on while the player steers.
                HudAwakePatch.Go.SetActive(false);
                hud.UpdateShipHud(player, 0.1f);
                Assert.True(HudAwakePatch.Go.activeSelf);
                // Off the helm, leaving the ship hides it.
                player.m_controlledShip = null;
                // The player re-enters first so the following exit is a fresh leave, this time
                // with no ship under control.
                ship.OnTriggerEnter(body);
                ship.OnTriggerExit(body);
                Assert.False(HudAwakePatch.Go.activeSelf);
                hud.UpdateShipHud(player, 0.1f);
                // With no controlled ship, the HUD update must not bring the hidden panel back.
                Assert.False(HudAwakePatch.Go.activeSelf);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(boat);
                (Hud.instance, Player.m_localPlayer, HudAwakePatch.Go) = (previous, local, panel);
            }
        }
    }
}
