using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonOwnershipTests
    {
        [Fact]
        public void SpiritSummonsShareOneLimitAndAFollowedSummonRemembersItsSummoner()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("SummonWorld"), me = new GameObject("SummonPlayer"), wolf = null, boar = null, skeleton = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player player = me.AddComponent<Player>();
                player.m_playerID = 99L;
                Tameable Summon(string prefab, string name)
                {
                    GameObject body = new GameObject(prefab, typeof(ZNetView));
                    Character character = body.AddComponent<Character>();
                    (character.m_name, character.m_tamed) = (name, true);
                    body.AddComponent<MonsterAI>();
                    return body.AddComponent<Tameable>();
                }
                Tameable first = Summon("Wolf_spiritcaller", "$enemy_wolf"), second = Summon("Boar_spiritcaller", "$enemy_boar");
                (wolf, boar) = (first.gameObject, second.gameObject);
                // A second spirit animal of another kind sends the first one away.
                second.UnsummonMaxInstances(1);
                Assert.False(wolf);
                Assert.True(boar);
                // A raised skeleton that follows the player is recorded as that player's; a spirit the player doesn't lead is nobody's.
                skeleton = Summon("Skeleton_Friendly", "$enemy_skeleton").gameObject;
                skeleton.GetComponent<MonsterAI>().SetFollowTarget(me);
                Assert.Equal(99L, SummonOwnership.SummonerId(skeleton.GetComponent<Character>()));
                Assert.Equal(0L, SummonOwnership.SummonerId(boar.GetComponent<Character>()));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, me, wolf, boar, skeleton }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
