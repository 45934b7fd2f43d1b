/*
 * Checks that a Tameable's hover text and the crosshair hover name show taming progress once
 * taming has begun. The test creates a temporary EnemyHud with a 30 m show distance, a TextViewer,
 * and a Hud with a TextMeshPro hover label. The player hovers a boar 20 m away. Before feeding,
 * GetHoverText shows an empty bracket and the crosshair label stays empty. After s_tameTimeLeft is
 * set to one second under the full taming time, both show 0% tameness and in progress. At 40 m the
 * crosshair label is empty again. All replaced singletons are restored.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamingHoverTextTests
    {
        [Fact]
        public void AnimalBeingTamedShowsItsProgressUpCloseAndFromAfar()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, EnemyHud enemyHud, TextViewer viewer, Hud previous) = (ZDOMan.instance, EnemyHud.instance, TextViewer.instance, Hud.instance);
            GameObject hud = new GameObject("TamingHud"), body = new GameObject("TamingPlayer"), boar = null, label = new GameObject("HoverName");
            try
            {
                new ZDOMan(64);
                // 30 m lies between the boar's 20 m and 40 m positions, which is what separates
                // the two crosshair results.
                hud.AddComponent<EnemyHud>().m_maxShowDistance = 30f;
                hud.AddComponent<TextViewer>();
                Hud crosshair = hud.AddComponent<Hud>();
                crosshair.m_hoverName = label.AddComponent<TMPro.TextMeshProUGUI>();
                boar = new GameObject("Boar", typeof(ZNetView));
                Character character = boar.AddComponent<Character>();
                character.m_name = "$enemy_boar";
                Tameable animal = boar.AddComponent<Tameable>();
                boar.transform.position = new Vector3(20f, 0f, 0f);
                Player player = body.AddComponent<Player>();
                player.m_hoveringCreature = character;
                // Before taming starts, the hover text and crosshair stay the game's.
                Assert.Equal("$enemy_boar (  )", animal.GetHoverText());
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("", crosshair.m_hoverName.text);
                // Once fed, the progress shows even at zero tameness, up close and 20 m away.
                animal.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, animal.m_tamingTime - 1f);
                Assert.Equal("$enemy_boar ( $hud_tameness 0%, $hud_tameinprogress )", animal.GetHoverText());
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("$enemy_boar ( $hud_tameness 0%, $hud_tameinprogress )", crosshair.m_hoverName.text);
                // Beyond the enemy hud's show distance it doesn't.
                boar.transform.position = new Vector3(40f, 0f, 0f);
                // The player is never moved, so only the boar's distance changed between these two
                // calls.
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("", crosshair.m_hoverName.text);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hud, body, boar, label }) if (gameObject) Object.Destroy(gameObject);
                (ZDOMan.instance, EnemyHud.instance, TextViewer.instance, Hud.instance) = (objects, enemyHud, viewer, previous);
            }
        }
    }
}
