/*
 * Checks the crosshair's hover label for a creature. It shows tameness and taming in progress only
 * when the animal is untamed, its taming has begun and no object is hovered. The HUD is built from
 * EnemyHud, TextViewer and Hud on one object, and the wolf from Character and Tameable. The
 * player's hovered creature is set directly, and UpdateCrosshair is called after each change of
 * state.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantTamingHoverTests
    {
        [Fact]
        public void CrosshairShowsTamingProgressOnlyForAnUntamedAnimalWithNothingElseHovered()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, EnemyHud enemyHud, TextViewer viewer, Hud previous) = (ZDOMan.instance, EnemyHud.instance, TextViewer.instance, Hud.instance);
            GameObject hud = new GameObject("DistantHud"), body = new GameObject("DistantPlayer"), boar = null, label = new GameObject("DistantName");
            GameObject chest = new GameObject("DistantChest");
            try
            {
                // A new ZDOMan gives the wolf's ZNetView a ZDO to store its taming time in.
                new ZDOMan(64);
                hud.AddComponent<EnemyHud>().m_maxShowDistance = 30f;
                hud.AddComponent<TextViewer>();
                Hud crosshair = hud.AddComponent<Hud>();
                crosshair.m_hoverName = label.AddComponent<TMPro.TextMeshProUGUI>();
                boar = new GameObject("Wolf", typeof(ZNetView));
                Character character = boar.AddComponent<Character>();
                character.m_name = "$enemy_wolf";
                Tameable animal = boar.AddComponent<Tameable>();
                // One second less than the full taming time marks taming as begun, and the
                // expected label shows that as 0%.
                animal.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, animal.m_tamingTime - 1f);
                // The wolf stands 10 units from the player at the origin, inside the 30-unit show
                // distance set above.
                boar.transform.position = new Vector3(10f, 0f, 0f);
                Player player = body.AddComponent<Player>();
                // The hovered creature is set directly, so no hover check has to find it.
                player.m_hoveringCreature = character;
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("$enemy_wolf ( $hud_tameness 0%, $hud_tameinprogress )", crosshair.m_hoverName.text);
                // A wild one, whose taming never began, shows none.
                animal.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, animal.m_tamingTime);
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("", crosshair.m_hoverName.text);
                // A hovered object keeps its own name.
                player.m_hovering = chest;
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("DistantChest", crosshair.m_hoverName.text);
                // A tamed animal shows no progress.
                (player.m_hovering, character.m_tamed) = (null, true);
                crosshair.UpdateCrosshair(player, 0f);
                Assert.Equal("", crosshair.m_hoverName.text);
            }
            finally
            {
                // boar starts as null, so each object is checked before it is destroyed.
                foreach (GameObject gameObject in new[] { hud, body, boar, label, chest }) if (gameObject) Object.Destroy(gameObject);
                (ZDOMan.instance, EnemyHud.instance, TextViewer.instance, Hud.instance) = (objects, enemyHud, viewer, previous);
            }
        }
    }
}
