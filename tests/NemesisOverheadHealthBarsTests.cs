/*
 * Checks that a boss flagged as a Nemesis miniboss in its ZDO gets an extra overhead health bar
 * from the enemy HUD, while a plain boss gets only its native one. The test puts in its own
 * ZDOMan, HUD, camera and local player, builds a bare HUD template, runs two HUD updates and
 * counts the children under the HUD root. Each global it replaces is saved first and put back in
 * the finally block.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NemesisOverheadHealthBarsTests
    {
        [Fact]
        public void NemesisMinibossBossesGetAnOverheadBar()
        {
            // Read only for its side effect of getting the shared started plugin ready; the value
            // is discarded.
            _ = StartedPlugin.Plugin;
            (EnemyHud hudInstance, Player local, ZDOMan objects) = (EnemyHud.instance, Player.m_localPlayer, ZDOMan.instance);
            // Constructing a ZDOMan makes it the global instance, which is why the saved one is
            // put back at the end; the ZNetViews made below get their ZDOs from it.
            new ZDOMan(64);
            GameObject hudObject = new GameObject("NemesisHud"), root = new GameObject("NemesisHudRoot"), template = new GameObject("NemesisBaseHud");
            GameObject eye = new GameObject("NemesisCamera"), hero = new GameObject("NemesisHero");
            GameObject miniboss = new GameObject("NemesisMiniboss", typeof(ZNetView)), boss = new GameObject("PlainBoss", typeof(ZNetView));
            try
            {
                GameObject Part(string name, GameObject parent)
                {
                    GameObject part = new GameObject(name);
                    part.transform.SetParent(parent.transform);
                    return part;
                }
                // The template gets a Health child holding fast and slow bars and a Name text, the
                // parts each cloned base HUD carries.
                GameObject health = Part("Health", template);
                Part("health_fast", health).AddComponent<GuiBar>();
                Part("health_slow", health).AddComponent<GuiBar>();
                Part("Name", template).AddComponent<TextMeshProUGUI>();
                EnemyHud hud = hudObject.AddComponent<EnemyHud>();
                (hud.m_hudRoot, hud.m_baseHud) = (root, template);
                // The camera sits 10 m behind and 1 m above the origin, where both bosses stand at
                // their default positions, so they are in front of it.
                eye.transform.position = new Vector3(0f, 1f, -10f);
                eye.AddComponent<Camera>();
                Player player = hero.AddComponent<Player>();
                Player.m_localPlayer = player;
                // Both bodies are bosses whose HUD is not hidden, so the ZDO flag set next is
                // their only difference.
                foreach (GameObject body in new[] { miniboss, boss })
                {
                    Character character = body.AddComponent<Character>();
                    (character.m_boss, character.m_dontHideBossHud) = (true, true);
                }
                miniboss.GetComponent<ZNetView>().GetZDO().Set("SLS_NEMESIS_BOSS", true);

                // Runs twice with a 0.1 s step and no extra target; the assertions read the HUD
                // root only after the second pass.
                hud.UpdateHuds(player, null, 0.1f);
                hud.UpdateHuds(player, null, 0.1f);
                // Both bosses show their native bar; only the Nemesis miniboss gets one overhead too.
                Assert.Equal(2, root.transform.Cast<Transform>().Count(child => child.name == "NemesisBaseHud(Clone)"));
                // Assert.Single fails on zero or on two overhead bars, so the plain boss must not
                // get one.
                Transform overhead = Assert.Single(root.transform.Cast<Transform>(), child => child.name == "Boss overhead health");
                Assert.True(overhead.gameObject.activeSelf);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hudObject, root, template, eye, hero, miniboss, boss })
                {
                    // Only the two bodies carry a ZNetView; their ZDO extra data is released by
                    // uid before the objects are destroyed.
                    if (gameObject.GetComponent<ZNetView>() is { } view) ZDOExtraData.Release(view.GetZDO().m_uid);
                    Object.Destroy(gameObject);
                }
                (EnemyHud.instance, Player.m_localPlayer, ZDOMan.instance) = (hudInstance, local, objects);
            }
        }
    }
}
