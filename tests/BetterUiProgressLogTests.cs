/*
 * Checks that the patched level progress percentage is 50 for a Swords skill at level 3.5 and 25
 * at level 7.25. Console output is captured during the calls so the test can also confirm that no
 * "Level progress" line is written.
 */
using System;
using System.IO;
using BetterUI.Patches;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BetterUiProgressLogTests
    {
        [Fact]
        public void LevelProgressIsMeasuredWithoutADebugLine()
        {
            _ = StartedPlugin.Plugin;
            TextWriter console = System.Console.Out;
            StringWriter log = new StringWriter();
            try
            {
                System.Console.SetOut(log);
                Skills.Skill swords = new Skills.Skill(new Skills.SkillDef { m_skill = Skills.SkillType.Swords }) { m_level = 3.5f };
                Assert.Equal(50f, XP.UpdateLevelProgressPercentage(swords));
                swords.m_level = 7.25f;
                Assert.Equal(25f, XP.UpdateLevelProgressPercentage(swords));
                Assert.DoesNotContain("Level progress", log.ToString());
            }
            finally
            {
                // Restoring the saved writer keeps later tests writing to the real console.
                System.Console.SetOut(console);
            }
        }
    }
}
