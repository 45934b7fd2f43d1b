/*
 * Checks that a hit dealt by a tamed creature carrying a summoner id in its ZDO heals the local
 * player with that id by the lifesteal share cached for the player, and that a zero id heals
 * nobody. The test builds a throwaway ZNet, ZNetScene and ZDOMan world and a player wielding a
 * BloodMagic weapon. The local Hit helper strikes a high-health target and returns the player's
 * health gain. The global singletons are saved first and restored in the finally block.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonLifestealTests
    {
        [Fact]
        public void SummonsHitsHealTheirSummonerByTheBloodMagicLifesteal()
        {
            // Reading the plugin forces it to start, so its patches are in place before any game
            // object is built.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("LifestealWorld"), body = new GameObject("LifestealPlayer");
            GameObject skeleton = null, boar = null;
            try
            {
                // The constructed ZDOMan becomes the current instance; the finally block puts the
                // saved one back.
                new ZDOMan(64);
                (skeleton, boar) = (new GameObject("Skeleton_Friendly", typeof(ZNetView)), new GameObject("Boar", typeof(ZNetView)));
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_playerID, player.m_maxHealth, player.m_health) = (42L, 100f, 10f);
                player.m_rightItem = new ItemDrop.ItemData();
                player.m_rightItem.m_shared.m_skillType = Skills.SkillType.BloodMagic;
                // A lifesteal value of 10 works as ten percent: the 50 blunt hit below gives back
                // 5 health.
                EquipmentEffectCache.Store(player, MagicEffectType.LifeSteal, 10f);
                Character summon = skeleton.AddComponent<Character>();
                summon.m_tamed = true;
                // This key holds the summoner's player id, so the summon's hits are credited to
                // player 42.
                summon.m_nview.GetZDO().Set("el-sumby", 42L);
                Character target = boar.AddComponent<Character>();
                (target.m_maxHealth, target.m_health) = (1000f, 1000f);
                float Hit(Character attacker, float blunt, float chop)
                {
                    HitData hit = new HitData();
                    (hit.m_damage.m_blunt, hit.m_damage.m_chop) = (blunt, chop);
                    hit.SetAttacker(attacker);
                    float before = player.GetHealth();
                    target.Damage(hit);
                    // The return is the player's health after the hit minus before, so 0 means no
                    // heal.
                    return player.GetHealth() - before;
                }
                // 50 blunt and 10 chop heal a tenth of the 50.
                Assert.Equal(5f, Hit(summon, 50f, 10f), 3);
                // 20 blunt with no chop gives a tenth of 20, which is 2.
                Assert.Equal(2f, Hit(summon, 20f, 0f), 3);
                // A creature nobody summoned heals no one.
                summon.m_nview.GetZDO().Set("el-sumby", 0L);
                // With the id reset to 0 the same 50 blunt hit restores nothing.
                Assert.Equal(0f, Hit(summon, 50f, 0f));
            }
            finally
            {
                // Unity's bool test skips objects that were never created or are already
                // destroyed.
                foreach (GameObject gameObject in new[] { world, body, skeleton, boar }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (net, scene, objects, local);
            }
        }
    }
}
