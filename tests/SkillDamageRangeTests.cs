/*
 * Checks that the random damage range from a skill keeps levels above 100. At level 50 the range
 * is 0.475 to 0.775, and at 130 it is 1.075 to 1, with the top held at 1. A comparer with a 1e-4
 * tolerance compares the pairs, since the values are computed floats.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SkillDamageRangeTests
    {
        [Fact]
        public void DamageRangeKeepsSkillLevelsAboveOneHundred()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("RangePlayer");
            try
            {
                Skills skills = body.AddComponent<Skills>();
                (float, float) Range(float level)
                {
                    skills.GetSkill(Skills.SkillType.Swords).m_level = level;
                    skills.GetRandomSkillRange(out float min, out float max, Skills.SkillType.Swords);
                    return (min, max);
                }
                // Level 50 centres the roll at 0.625; level 130 centres it past the top, at 1.225, capped at 1.
                (float min, float max) = Range(50f);
                // A spread of 0.15 either side of 0.625 gives 0.475 and 0.775; the two centres fit
                // 0.25 plus 0.0075 per level.
                Assert.Equal((0.475f, 0.775f), (min, max), new Tolerance());
                (min, max) = Range(130f);
                // 1.225 less 0.15 gives the minimum of 1.075, which now lies above the capped
                // maximum of 1.
                Assert.Equal((1.075f, 1f), (min, max), new Tolerance());
            }
            finally
            {
                Object.Destroy(body);
            }
        }

        /// <summary>
        /// Only used by Assert.Equal, which calls Equals; the constant hash puts every pair in one
        /// bucket.
        /// </summary>
        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<(float, float)>
        {
            public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-4f && Mathf.Abs(a.Item2 - b.Item2) < 1e-4f;
            public int GetHashCode((float, float) value) => 0;
        }
    }
}
