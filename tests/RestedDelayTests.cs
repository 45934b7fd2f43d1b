/*
 * Checks that Plugin.RestedDelayMultiplier shortens the wait of a cozy status effect only when the
 * effect it grants is Rested. With a 10-second delay and a multiplier of 0.5, Rested is granted
 * within 7 seconds and Sheltered is not. An ObjectDB holding both target effects is built for the
 * test. The multiplier and ObjectDB.instance are restored afterward.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RestedDelayTests
    {
        private static SE_Stats Effect(string name)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = name;
            return effect;
        }

        [Fact]
        public void OnlyRestedWaitsForTheConfiguredShareOfTheDelay()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, float multiplier) = (ObjectDB.instance, Plugin.RestedDelayMultiplier.Value);
            GameObject world = new GameObject("CozyWorld");
            try
            {
                world.AddComponent<ObjectDB>().m_StatusEffects.AddRange(new StatusEffect[] { Effect("Rested"), Effect("Sheltered") });
                Plugin.RestedDelayMultiplier.Value = 0.5f;
                // Gives a new player a cozy effect with a 10-second delay that grants result,
                // advances it once by 7 seconds, and reports whether result was granted.
                bool Reached(string result)
                {
                    GameObject body = new GameObject("Sitter");
                    // Parented under world, so destroying world also removes every sitter.
                    body.transform.SetParent(world.transform);
                    Player player = body.AddComponent<Player>();
                    SE_Cozy cozy = ScriptableObject.CreateInstance<SE_Cozy>();
                    (cozy.name, cozy.m_delay, cozy.m_statusEffect) = ("Cozy" + result, 10f, result);
                    player.GetSEMan().AddStatusEffect(cozy);
                    // 7 seconds lies between the shortened wait of 10 × 0.5 = 5 and the full 10,
                    // so only a shortened delay reaches the target.
                    player.GetSEMan().GetStatusEffect(cozy.NameHash()).UpdateStatusEffect(7f);
                    return player.GetSEMan().HaveStatusEffect(result.GetStableHashCode());
                }
                Assert.True(Reached("Rested"));
                Assert.False(Reached("Sheltered"));
            }
            finally
            {
                Plugin.RestedDelayMultiplier.Value = multiplier;
                ObjectDB.instance = objects;
                Object.Destroy(world);
            }
        }
    }
}
