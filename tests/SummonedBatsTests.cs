/*
 * Checks the handling of a summoned bat. Being told to follow the player records the summoner's
 * id, the player's hits pass through the bat while a wolf's land, and the player's hit on the wolf
 * writes the wolf's ZDOID into the player's ZDO under "elpf_bat_target". The test builds a minimal
 * world with ZDOMan, ZRoutedRpc, ZNet and ZNetScene, saves those singletons and the local player
 * first, and restores them in the finally block. The Hit helper deals 10 slash and returns the
 * health the target lost.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonedBatsTests
    {
        [Fact]
        public void SummonedBatsTakeNoHitsFromPlayersAndLearnTheirSummonersTargets()
        {
            // Reading the plugin forces it to start, so its patches apply to the objects built
            // below.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("BatWorld");
            Player player = null;
            Character bat = null, wolf = null;
            try
            {
                // The new ZDOMan and ZRoutedRpc become the current instances; the finally block
                // puts the saved ones back.
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                player = Player.m_localPlayer = new GameObject("BatSummoner", typeof(ZNetView)).AddComponent<Player>();
                // Player id 11 is the value SummonerId is expected to report for the bat.
                player.m_playerID = 11L;
                GameObject batBody = new GameObject("EL_TamedBat", typeof(ZNetView));
                bat = batBody.AddComponent<Character>();
                // The MonsterAI is what receives the follow order below.
                batBody.AddComponent<MonsterAI>();
                wolf = new GameObject("BatWolf", typeof(ZNetView)).AddComponent<Character>();
                // With 100 health each, a 10 slash hit shows as a loss of exactly 10 and kills
                // neither.
                bat.m_health = wolf.m_health = 100f;
                // Being told to follow the player records its summoner.
                bat.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
                Assert.Equal(11L, SummonedBats.SummonerId(bat));
                float Hit(Character target, Character attacker)
                {
                    float before = target.m_health;
                    HitData hit = new HitData { m_damage = { m_slash = 10f } };
                    hit.SetAttacker(attacker);
                    target.Damage(hit);
                    // A return of 0 means the hit was ignored.
                    return before - target.m_health;
                }
                // The player's swing passes through the bat; a wild wolf's bite lands.
                Assert.Equal(0f, Hit(bat, player));
                Assert.Equal(10f, Hit(bat, wolf));
                // The player's hit on the wolf is the command the bats take up.
                Assert.Equal(10f, Hit(wolf, player));
                // The target is read from the player's own ZDO, looked up by the hashed key name.
                Assert.Equal(wolf.GetZDOID(), player.m_nview.GetZDO().GetZDOID(ZDO.GetHashZDOID("elpf_bat_target")));
            }
            finally
            {
                // Unity's bool test skips characters that were never created or are already
                // destroyed.
                foreach (Character character in new[] { player, bat, wolf }) if (character) Object.Destroy(character.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
            }
        }
    }
}
