/*
 * Checks the health and carry weight a player ends up with after enchantments and skills. Flat
 * health is added to the food total before the percent bonus multiplies it. The run skill adds
 * carry weight, and the world's carry weight rate multiplies the result last. The cached equipment
 * effects are reset, and the local player and Game.m_carryWeightRate are restored afterward.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ResourcePoolsTests
    {
        [Fact]
        public void EnchantmentsAndSkillsRaiseThePoolsOnceAndTheWorldRateScalesCarryWeightLast()
        {
            _ = StartedPlugin.Plugin;
            (Player local, float rate) = (Player.m_localPlayer, Game.m_carryWeightRate);
            Player player = new GameObject("PoolPlayer").AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                Skills skills = player.m_skills = player.gameObject.AddComponent<Skills>();
                skills.m_player = player;
                // SkilledCarryWeight's run bonus: 0.25 a level.
                skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Run });
                skills.GetSkill(Skills.SkillType.Run).m_level = 20f;
                EquipmentEffectCache.Store(player, MagicEffectType.IncreaseHealth, 20f);
                player.GetTotalFoodValue(out float hp, out _, out _);
                // 25 plus the stored IncreaseHealth of 20.
                Assert.Equal(25f + 20f, hp, 3);
                // Run level 20 at 0.25 a level adds 5 to 300.
                Assert.Equal(300f + 5f, player.GetMaxCarryWeight(), 3);

                EquipmentEffectCache.Store(player, MagicEffectType.PercentHealth, 10f);
                Game.m_carryWeightRate = 1.5f;
                player.GetTotalFoodValue(out hp, out _, out _);
                // PercentHealth 10 scales the flat total: 45 × 1.1 = 49.5, so the flat bonus comes
                // first.
                Assert.Equal(45f * 1.1f, hp, 3);
                // The 1.5 rate multiplies all of 305, skill bonus included: 457.5.
                Assert.Equal(305f * 1.5f, player.GetMaxCarryWeight(), 3);
            }
            finally
            {
                EquipmentEffectCache.Reset(player);
                (Player.m_localPlayer, Game.m_carryWeightRate) = (local, rate);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
