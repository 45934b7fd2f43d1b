using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WaterExitsTests
    {
        // Swims in place for the given seconds, a motion update each quarter second.
        private static void Swim(Character creature, float seconds)
        {
            for (float spent = 0f; spent < seconds; spent += 0.3f)
            {
                Frames.Step(0.3f);
                creature.UpdateMotion();
            }
        }

        [Fact]
        public void CreatureStuckUnderAShorelineClimbsOntoItAfterItsPatience()
        {
            _ = StartedPlugin.Plugin;
            GameObject shore = new GameObject("WaterExitShore"), wolf = new GameObject("WaterExitWolf"), serpent = new GameObject("WaterExitSerpent");
            try
            {
                shore.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 6f);
                shore.transform.position = new Vector3(0f, 0.7f, 0f);
                Character Swimmer(GameObject body, bool avoidsLand)
                {
                    body.AddComponent<Rigidbody>();
                    body.AddComponent<MonsterAI>().m_avoidLand = avoidsLand;
                    Character creature = body.AddComponent<Character>();
                    creature.m_liquidLevel = 1f;
                    return creature;
                }
                Character swimmer = Swimmer(wolf, false), monster = Swimmer(serpent, true);
                // Within its patience the wolf stays in the water; after it, it stands on the shore's top.
                Swim(swimmer, 1f);
                Assert.Equal(0f, wolf.transform.position.y);
                Swim(swimmer, 2.5f);
                Assert.Equal(1.25f, wolf.transform.position.y, 3);
                // A sea monster that avoids land is left in the water.
                Swim(monster, 3.5f);
                Assert.Equal(0f, serpent.transform.position.y);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { shore, wolf, serpent }) Object.Destroy(gameObject);
            }
        }
    }
}
