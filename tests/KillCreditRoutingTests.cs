/*
 * Checks which kills credit the host character's enemy stats on a Character's death. The world
 * holds a ZNet, a Game whose profile is named Hostess and a ZNetScene, and ZNet's private player
 * list gets a Hostess entry by reflection. Kill sets the server flag, makes a boar, optionally
 * marks a named attacker in its ZDO, and returns how much the boar's kill count changed across
 * OnDeath. A server credits Hostess only when she is the attacker; a client credits nothing
 * itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class KillCreditRoutingTests
    {
        [Fact]
        public void TheServerCreditsItsHostOnlyForAnAttackAndAClientLeavesCreditToTheServer()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, Game game, ZNetScene scene) = (ZNet.instance, ZDOMan.instance, Game.instance, ZNetScene.instance);
            GameObject world = new GameObject("CreditWorld");
            List<GameObject> boars = new();
            try
            {
                new ZDOMan(64);
                ZNet network = world.AddComponent<ZNet>();
                Game host = world.AddComponent<Game>();
                world.AddComponent<ZNetScene>();
                host.m_playerProfile.m_playerName = "Hostess";
                Dictionary<string, float> kills = host.m_playerProfile.m_playerStats[0].m_enemyStats[0];
                // The list of players holds this character, as the game lists it.
                List<ZNet.PlayerInfo> players = Traverse.Create(network).Field<List<ZNet.PlayerInfo>>("m_players").Value;
                players.Add(new ZNet.PlayerInfo { m_name = "Hostess", m_characterID = new ZDOID(ZNet.GetUID(), 1u) });
                float Kill(bool server, string attacker)
                {
                    network.m_isServer = server;
                    GameObject body = new GameObject("CreditBoar", typeof(ZNetView));
                    boars.Add(body);
                    Character boar = body.AddComponent<Character>();
                    boar.m_name = "$enemy_creditboar";
                    if (attacker != null)
                        body.GetComponent<ZNetView>().GetZDO().Set((ZDOVars.s_attackers.ToString() + attacker).GetStableHashCode(), 1);
                    // A missing entry reads as 0, so the first kill of this name still yields a
                    // difference.
                    kills.TryGetValue(boar.m_name, out float before);
                    boar.OnDeath();
                    kills.TryGetValue(boar.m_name, out float after);
                    return after - before;
                }
                Assert.Equal(1f, Kill(true, "Hostess"));
                Assert.Equal(0f, Kill(true, "Stranger"));
                // A client with no server connection credits nobody by itself.
                Assert.Equal(0f, Kill(false, "Hostess"));
            }
            finally
            {
                foreach (GameObject gone in boars) Object.Destroy(gone);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, Game.instance, ZNetScene.instance) = (net, objects, game, scene);
            }
        }
    }
}
