/*
 * Checks that a Fire component's damage skips tamed characters. The same 20-fire-damage source
 * hits a tamed and a wild character that both start at 100 health, and only the wild one drops, to
 * 80.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedCinderFireTests
    {
        [Fact]
        public void FireSparesTamedCreaturesButBurnsWildOnes()
        {
            _ = StartedPlugin.Plugin;
            GameObject flames = new GameObject("Cinder"), tame = new GameObject("TameWolf"), wild = new GameObject("Wolf");
            try
            {
                Fire fire = flames.AddComponent<Fire>();
                fire.m_damage.m_fire = 20f;
                // Each call adds a new Character on its own GameObject, so the tame and wild cases
                // never share health or tamed state.
                float Burn(GameObject body, bool tamed)
                {
                    Character creature = body.AddComponent<Character>();
                    creature.m_tamed = tamed;
                    creature.SetHealth(100f);
                    fire.DoDamage(creature);
                    return creature.GetHealth();
                }
                Assert.Equal(100f, Burn(tame, true));
                Assert.Equal(80f, Burn(wild, false));
            }
            finally
            {
                foreach (GameObject each in new[] { flames, tame, wild }) Object.Destroy(each);
            }
        }
    }
}
