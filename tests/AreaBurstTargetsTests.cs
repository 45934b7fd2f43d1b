/*
 * Checks that DamageEnemiesInRadius keeps hitting after a target dies. Two creatures with 10
 * health at the origin take 15 fire inside a 5 m radius and die. A third, 50 m away, keeps its 10
 * health. Creature destroys its own object on death, so targets vanish while the burst is under
 * way.
 */
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AreaBurstTargetsTests
    {
        // A creature that leaves the world when it dies, as the game removes a dead creature.
        private sealed class Creature : Character
        {
            public override void OnDeath() => Object.Destroy(gameObject);
        }

        [Fact]
        public void BurstThatKillsATargetStillReachesTheRest()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("BurstPlayer");
            GameObject[] creatures = { new GameObject("BurstBoar"), new GameObject("BurstNeck"), new GameObject("BurstFar") };
            try
            {
                Player player = body.AddComponent<Player>();
                foreach (GameObject creature in creatures) creature.AddComponent<Creature>().SetHealth(10f);
                creatures[2].transform.position = new Vector3(50f, 0f, 0f);
                DamageInRadius.DamageEnemiesInRadius(player, Vector3.zero, 5f, new HitData.DamageTypes { m_fire = 15f });
                // Object.Destroy takes effect at the end of a frame, so one frame is stepped
                // before the dead creatures compare equal to null.
                Frames.Step();
                Assert.True(creatures[0] == null && creatures[1] == null);
                Assert.Equal(10f, creatures[2].GetComponent<Character>().GetHealth());
            }
            finally
            {
                foreach (GameObject gameObject in creatures) Object.Destroy(gameObject);
                Object.Destroy(body);
            }
        }
    }
}
