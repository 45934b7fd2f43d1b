using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureSpawnPlacementTests
    {
        [Fact]
        public void ASpawnedCreatureIsHeldUnhurtUntilPlacedOnClearGround()
        {
            _ = StartedPlugin.Plugin;
            GameObject rock = new GameObject("PlacedRock");
            using SpawnScene scene = new SpawnScene();
            try
            {
                // A low boulder fills one spawner's spot.
                BoxCollider boulder = rock.AddComponent<BoxCollider>();
                (boulder.size, boulder.center) = (new Vector3(1, 0.4f, 1), new Vector3(-10, 0.2f, 10));
                Character clear = scene.Spawn(new Vector3(10, 0, 10)), blocked = scene.Spawn(new Vector3(-10, 0, 10));
                // Until placed, the player's blow does the new creature no harm.
                HitData hit = new HitData();
                hit.m_damage.m_slash = 10f;
                hit.SetAttacker(Player.m_localPlayer);
                float health = clear.GetHealth();
                clear.Damage(hit);
                Assert.Equal(health, clear.GetHealth());
                Frames.Step();
                // Then it stands where it was spawned, or on the low boulder that filled its spot, not inside it.
                Assert.True(Vector3.Distance(clear.transform.position, new Vector3(10, 0, 10)) < 0.1f, clear.transform.position.ToString());
                Assert.True(blocked.transform.position.y >= 0.39f, blocked.transform.position.ToString());
                clear.Damage(hit);
                Assert.True(clear.GetHealth() < health);
            }
            finally
            {
                Object.Destroy(rock);
            }
        }
    }
}
