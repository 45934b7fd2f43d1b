/*
 * Builds an EnemyHud whose base HUD template has a Name text and fast and slow health bars, then
 * places a boss bounty target named The Elder at 250 of 1000 health in front of a camera at the
 * origin. One UpdateHuds call must show a "Boss overhead health" copy under the HUD root with the
 * boss's name and a fast bar filled to 25. Moving the boss behind the camera and updating again
 * must hide that bar. Cleanup destroys the boss, runs one more update so the HUD can drop the bar,
 * then restores the global HUD and local player.
 */
using EpicLoot.Adventure;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BossOverheadHealthBarsTests
    {
        /// <summary>
        /// Makes a GuiBar on a new child of health whose fill is a RectTransform child named bar;
        /// the test reads the fill from that bar's sizeDelta.
        /// </summary>
        private static GuiBar Bar(string name, Transform health)
        {
            GameObject body = new GameObject(name);
            body.transform.SetParent(health, false);
            GameObject fill = new GameObject("bar");
            fill.transform.SetParent(body.transform, false);
            GuiBar bar = body.AddComponent<GuiBar>();
            bar.m_bar = fill.AddComponent<RectTransform>();
            return bar;
        }

        [Fact]
        public void ABossBountyTargetInViewGetsAnOverheadBarWithItsNameAndHealth()
        {
            _ = StartedPlugin.Plugin;
            (EnemyHud bars, Player local) = (EnemyHud.instance, Player.m_localPlayer);
            GameObject world = new GameObject("BossBarWorld"), me = new GameObject("BossBarPlayer"), boss = new GameObject("BossBarBoss");
            // A default camera at the origin looks along +z, so z = 30 is in view and z = -30 is
            // behind it.
            GameObject baseHud = new GameObject("BaseHud"), eye = new GameObject("BossBarCamera", typeof(Camera));
            try
            {
                new GameObject("Name", typeof(TextMeshProUGUI)).transform.SetParent(baseHud.transform, false);
                Transform health = new GameObject("Health").transform;
                health.SetParent(baseHud.transform, false);
                Bar("health_fast", health);
                Bar("health_slow", health);
                EnemyHud hud = world.AddComponent<EnemyHud>();
                (hud.m_baseHud, hud.m_hudRoot) = (baseHud, new GameObject("HudRoot"));
                hud.m_hudRoot.transform.SetParent(world.transform, false);
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                Character target = boss.AddComponent<Character>();
                (target.m_name, target.m_boss, target.m_health, target.m_maxHealth) = ("The Elder", true, 250f, 1000f);
                boss.AddComponent<BountyTarget>().Reinitialize();
                boss.transform.position = new Vector3(0f, 0f, 30f);
                hud.UpdateHuds(player, null, 0.1f);
                Transform shown = hud.m_hudRoot.transform.Find("Boss overhead health");
                Assert.True(shown.gameObject.activeSelf);
                Assert.Equal("The Elder", shown.Find("Name").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(25f, shown.Find("Health/health_fast").GetComponent<GuiBar>().m_bar.sizeDelta.x, 3);
                // Behind the camera, the bar hides.
                boss.transform.position = new Vector3(0f, 0f, -30f);
                hud.UpdateHuds(player, null, 0.1f);
                Assert.False(shown.gameObject.activeSelf);
            }
            finally
            {
                Object.Destroy(boss);
                // Forget runs before Player.m_localPlayer is restored, so its update still uses
                // this test's player.
                Forget(world);
                foreach (GameObject gameObject in new[] { world, me, baseHud, eye }) Object.Destroy(gameObject);
                (EnemyHud.instance, Player.m_localPlayer) = (bars, local);
            }

            // A frame with the boss gone forgets its bar.
            static void Forget(GameObject world)
            {
                EnemyHud hud = world.GetComponent<EnemyHud>();
                if (hud && Player.m_localPlayer) hud.UpdateHuds(Player.m_localPlayer, null, 0.1f);
            }
        }
    }
}
