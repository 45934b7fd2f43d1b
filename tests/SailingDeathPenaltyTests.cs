/*
 * Checks that a death lowers the Sailing skill by the same share as a built-in skill: from 40 to
 * 38 and from 20 to 19, five percent in each case.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SailingDeathPenaltyTests
    {
        [Fact]
        public void SailingLosesLevelsOnDeathLikeEverySkill()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("DrownedSailor");
            try
            {
                Skills skills = body.AddComponent<Skills>();
                // The Sailing skill type is the absolute value of its name's stable hash, not a
                // named enum member.
                Skills.SkillType sailing = (Skills.SkillType)System.Math.Abs("Sailing".GetStableHashCode());
                skills.GetSkill(sailing).m_level = 40f;
                skills.GetSkill(Skills.SkillType.Swords).m_level = 20f;
                skills.OnDeath();
                Assert.Equal(38f, skills.GetSkill(sailing).m_level);
                Assert.Equal(19f, skills.GetSkill(Skills.SkillType.Swords).m_level);
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
