/*
 * Checks how far damage numbers are shown. With the general distance at 30 m and the own-hit
 * distance at 50 m, the local player's hits show out to 50 m and another player's out to 30 m.
 * Hitter makes networked players tagged with a player ID. Strike places a 100-health victim at a
 * given distance, clears the shown list, lands one 10-slash hit and counts the entries. Every
 * object made goes into a list that is destroyed at the end, and the network singletons, settings
 * and local player are restored.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DamageTextRangeTests
    {
        [Fact]
        public void OwnHitsShowFartherThanOthersAndTheRelayReachesBoth()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc rpc, DamageText texts, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, DamageText.instance, Player.m_localPlayer);
            (float near, float own) = (Plugin.DamageTextDistance.Value, Plugin.OwnDamageTextDistance.Value);
            GameObject world = new GameObject("DamageTextWorld"), eye = new GameObject("DamageTextEye", typeof(Camera));
            List<GameObject> made = new List<GameObject> { world, eye };
            try
            {
                (Plugin.DamageTextDistance.Value, Plugin.OwnDamageTextDistance.Value) = (30f, 50f);
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                DamageText text = world.AddComponent<DamageText>();
                // The DamageText added here takes the general 30 m setting as its maximum text
                // distance as soon as it is created.
                Assert.Equal(30f, text.m_maxTextDistance);
                // The shown list is read by reflection so the texts from each single hit can be
                // counted.
                List<string> shown = Traverse.Create(text).Field("m_shown").GetValue<List<string>>();
                Player Hitter(long id)
                {
                    GameObject body = new GameObject("Hitter", typeof(ZNetView));
                    made.Add(body);
                    Player player = body.AddComponent<Player>();
                    player.m_playerID = id;
                    body.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, id);
                    return player;
                }
                // Player 42 is made the local player, so its hits count as own hits; player 77
                // stands for anyone else.
                Player me = Player.m_localPlayer = Hitter(42L), other = Hitter(77L);
                int Strike(Player attacker, float distance)
                {
                    GameObject victim = new GameObject("Victim");
                    made.Add(victim);
                    victim.transform.position = new Vector3(distance, 0f, 0f);
                    Character target = victim.AddComponent<Character>();
                    target.m_health = target.m_maxHealth = 100f;
                    HitData hit = new HitData { m_damage = { m_slash = 10f }, m_point = victim.transform.position };
                    hit.SetAttacker(attacker);
                    shown.Clear();
                    target.Damage(hit);
                    return shown.Count;
                }
                // 45 m is past the add-on's own 40 m relay, but the relay is widened to 70 m.
                Assert.Equal(1, Strike(me, 45f));
                // Another player's hit at 45 m is past the 30 m general distance and shows
                // nothing; at 25 m it shows.
                Assert.Equal(0, Strike(other, 45f));
                Assert.Equal(1, Strike(other, 25f));
                // Past the own-hit distance even one's own hits are not shown.
                Assert.Equal(0, Strike(me, 55f));
            }
            finally
            {
                (Plugin.DamageTextDistance.Value, Plugin.OwnDamageTextDistance.Value) = (near, own);
                foreach (GameObject gone in made)
                    Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, DamageText.instance, Player.m_localPlayer) = (net, objects, rpc, texts, local);
            }
        }
    }
}
