/*
 * Checks that an enemy bar stays shown for a monster hunting the local player but not for an idle
 * alerted one. The test builds a world with ZDOMan, ZRoutedRpc, ZNet, ZNetScene, ZoneSystem and an
 * EnemyHud, plus a camera, a local player at the origin and two Dverger monsters 5 and 6 units
 * away. Both monsters are alerted, but only the first targets the player. After two hud updates it
 * reads each character's hover timer out of the hud's private m_huds dictionary by reflection, and
 * restores every saved singleton at the end.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CombatHealthBarsTests
    {
        [Fact]
        public void AMonsterHuntingTheLocalPlayerInSightKeepsItsBarAndAnIdleOneDoesNot()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ZoneSystem zones, EnemyHud bars, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance, EnemyHud.instance, Player.m_localPlayer);
            // The three bodies start as null so cleanup can skip any that were never created.
            GameObject world = new GameObject("CombatBarsWorld"), eye = new GameObject("CombatBarsCamera", typeof(Camera)), me = null, greyling = null, neck = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.AddComponent<ZoneSystem>();
                EnemyHud hud = world.AddComponent<EnemyHud>();
                (hud.m_baseHud, hud.m_hudRoot) = (new GameObject("CombatBarsBase"), new GameObject("CombatBarsRoot"));
                hud.m_baseHud.transform.SetParent(world.transform, false);
                hud.m_hudRoot.transform.SetParent(world.transform, false);
                (me, greyling, neck) = (new GameObject("CombatBarsPlayer", typeof(ZNetView)), new GameObject("Greyling", typeof(ZNetView)), new GameObject("Neck", typeof(ZNetView)));
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                // Places the body on the z axis, makes it a Dverger Character and gives it an
                // alerted MonsterAI, so the two monsters differ only in distance and target.
                MonsterAI Monster(GameObject body, float z)
                {
                    body.transform.position = new Vector3(0f, 0f, z);
                    body.AddComponent<Character>().m_faction = Character.Faction.Dverger;
                    MonsterAI ai = body.AddComponent<MonsterAI>();
                    ai.SetAlerted(true);
                    return ai;
                }
                MonsterAI hunter = Monster(greyling, 5f), idle = Monster(neck, 6f);
                // Only the hunter gets the player's ZDOID as target; the idle monster is alerted
                // but has no target.
                hunter.SetTargetInfo(player.GetZDOID());
                // Both calls pass zero delta time, so any timer change comes from the update
                // logic, not from elapsed time.
                hud.UpdateHuds(player, null, 0f);
                hud.UpdateHuds(player, null, 0f);
                var huds = (System.Collections.IDictionary)Traverse.Create(hud).Field("m_huds").GetValue();
                float Timer(MonsterAI ai) => Traverse.Create(huds[ai.GetComponent<Character>()]).Field("m_hoverTimer").GetValue<float>();
                // The game shows a bar while its hover timer is below the show duration.
                Assert.Equal(0f, Timer(hunter));
                // The idle monster's timer sits at the show duration, where the bar stops being
                // shown.
                Assert.Equal(hud.m_hoverShowDuration, Timer(idle));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, eye, me, greyling, neck }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance, EnemyHud.instance, Player.m_localPlayer) = (net, scene, objects, routes, zones, bars, local);
            }
        }
    }
}
