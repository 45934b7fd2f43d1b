/*
 * Checks that the skill factor is the level divided by 100 without a cap at 1, so 125 gives 1.25,
 * and that a negative level gives 0. Each case sets the Swords level on one Skills component and
 * reads the factor back.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SkillFactorTests
    {
        [Fact]
        public void SkillFactorKeepsLevelsAboveOneHundredAndFloorsNegatives()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("SkilledPlayer");
            try
            {
                Skills skills = body.AddComponent<Skills>();
                float Factor(float level)
                {
                    skills.GetSkill(Skills.SkillType.Swords).m_level = level;
                    return skills.GetSkillFactor(Skills.SkillType.Swords);
                }
                // Compared to four decimal places, since the factor is a computed float.
                Assert.Equal(0.5f, Factor(50f), 4);
                Assert.Equal(1.25f, Factor(125f), 4);
                // Level -10 would give -0.1 by division; the expected 0 shows it is floored, and
                // it is compared exactly.
                Assert.Equal(0f, Factor(-10f));
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
