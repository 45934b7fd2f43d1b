/*
 * Checks that one swimming step adds a bonus from the Swim skill to a player's swim speed and
 * leaves other creatures at their base speed. Swim gives a player a Skills component at the given
 * level, sets swim speed 2 and a forward move direction, runs a 0.02 s UpdateSwimming and returns
 * the forward velocity.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SwimSpeedTests
    {
        [Fact]
        public void PlayersSwimFasterWithTheirSwimmingSkill()
        {
            // Reading the plugin forces it to start, so the swimming patch is active.
            _ = StartedPlugin.Plugin;
            GameObject player = new GameObject("SwimmingPlayer"), fish = new GameObject("SwimmingSerpent");
            try
            {
                float Swim(Character character, float level)
                {
                    if (character is Player swimmer)
                        (swimmer.m_skills = player.AddComponent<Skills>()).GetSkill(Skills.SkillType.Swim).m_level = level;
                    (character.m_swimSpeed, character.m_moveDir) = (2f, Vector3.forward);
                    character.UpdateSwimming(0.02f);
                    return character.GetVelocity().z;
                }
                // Swimming 60 gives a quarter of 0.6 more speed: 2 becomes 2.3.
                Assert.Equal(2.3f, Swim(player.AddComponent<Player>(), 60f), 4);
                // Level 100 gives a quarter of 1.0, so 2 × 1.25 = 2.5.
                Assert.Equal(2.5f, Swim(player.GetComponent<Player>(), 100f), 4);
                // Creatures keep their speed.
                Assert.Equal(2f, Swim(fish.AddComponent<Character>(), 0f), 4);
            }
            finally
            {
                Object.Destroy(player);
                Object.Destroy(fish);
            }
        }
    }
}
