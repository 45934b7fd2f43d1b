/*
 * Checks the private static Inspiration.Grant, which adds points to a skill's accumulator. A skill
 * below its FortifySkills level learns at a doubled rate. Two skills start at level 20. Swords has
 * no fortify entry; Axes is given a fortify level of 30, and the entry is removed afterwards.
 */
using FortifySkillsReborn;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InspirationAwardsTests
    {
        [Fact]
        public void InspirationPointsFollowTheGainFactorsAndFortifiedRate()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("InspiredPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                Skills skills = body.AddComponent<Skills>();
                skills.m_player = player;
                // Both skills share an increase step of 1.
                skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords, m_increseStep = 1f });
                skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Axes, m_increseStep = 1f });
                Skills.Skill swords = skills.GetSkill(Skills.SkillType.Swords), axes = skills.GetSkill(Skills.SkillType.Axes);
                (swords.m_level, axes.m_level) = (20f, 20f);
                // Grant is private, so it is called by reflection with a null target because it is
                // static.
                System.Reflection.MethodInfo grant = AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.Inspiration), "Grant");
                // Ten points on a plain skill: no level yet.
                grant.Invoke(null, new object[] { skills, swords, 10f });
                // Ten points leave the level at 20 and all ten in the accumulator.
                Assert.Equal((20f, 10f), (swords.m_level, swords.m_accumulator));
                // Below its fortified level the skill learns at twice the rate, in the points and in the world rate: 20 points raise 80.
                FortifySkillData.s_FortifySkills[Skills.SkillType.Axes] = new FortifySkillData(axes.m_info) { FortifyLevel = 30f };
                grant.Invoke(null, new object[] { skills, axes, 20f });
                // The 80 points take axes from 20 to 23 with 14 left over.
                Assert.Equal((23f, 14f), (axes.m_level, axes.m_accumulator));
            }
            finally
            {
                FortifySkillData.s_FortifySkills.Remove(Skills.SkillType.Axes);
                FortifySkillData.s_FortifySkills.Remove(Skills.SkillType.Swords);
                Object.Destroy(body);
                // The local player is restored after the body is destroyed.
                Player.m_localPlayer = local;
            }
        }
    }
}
