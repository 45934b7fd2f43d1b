using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedDetectionRangesTests
    {
        [Fact]
        public void ATamedAnimalSensesFarTargetsWhileAWildOneKeepsItsOwnSight()
        {
            _ = StartedPlugin.Plugin;
            GameObject wolf = new GameObject("DetectionWolf"), deer = new GameObject("DetectionDeer");
            try
            {
                Character animal = wolf.AddComponent<Character>();
                wolf.AddComponent<Tameable>();
                MonsterAI ai = wolf.AddComponent<MonsterAI>();
                ai.m_viewRange = 10f;
                Character target = deer.AddComponent<Character>();
                deer.transform.position = new Vector3(0f, 0f, 40f);
                Assert.False(ai.CanSenseTarget(target, false));
                animal.m_tamed = true;
                Assert.True(ai.CanSenseTarget(target, false));
                // Past its fixed 50 m a tamed animal senses nothing either.
                deer.transform.position = new Vector3(0f, 0f, 60f);
                Assert.False(ai.CanSenseTarget(target, false));
            }
            finally
            {
                Object.Destroy(wolf);
                Object.Destroy(deer);
            }
        }
    }
}
