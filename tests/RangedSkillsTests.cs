/*
 * Checks that an IncreaseRangedSkills effect of 10 stored in EquipmentEffectCache raises the skill
 * factor of Bows and Crossbows to 0.1 and leaves Swords at 0.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RangedSkillsTests
    {
        [Fact]
        public void IncreasedRangedSkillsRaiseBowsAndCrossbowsOnly()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("Archer");
            try
            {
                Player player = body.AddComponent<Player>();
                // Reuses a Skills component if the body already has one and links it to the
                // player.
                Skills skills = body.GetComponent<Skills>() ?? body.AddComponent<Skills>();
                skills.m_player = player;
                EquipmentEffectCache.Store(player, MagicEffectType.IncreaseRangedSkills, 10f);
                // A stored 10 shows up as 0.1, compared to 4 decimals.
                Assert.Equal(0.1f, skills.GetSkillFactor(Skills.SkillType.Bows), 4);
                Assert.Equal(0.1f, skills.GetSkillFactor(Skills.SkillType.Crossbows), 4);
                Assert.Equal(0f, skills.GetSkillFactor(Skills.SkillType.Swords), 4);
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
