/*
 * Checks that waking up grants the Rested status effect only when the player slept in bed. A
 * status effect named "Rested" is registered in the ObjectDB's list so it can be found. Each check
 * sleeps and then wakes the same player.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SleepRestedTests
    {
        [Fact]
        public void WakingGrantsRestedOnlyInBed()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("RestedWorld"), body = new GameObject("RestedPlayer");
            try
            {
                StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
                rested.name = "Rested";
                // Registered by name so the player's SEMan can find it under
                // SEMan.s_statusEffectRested.
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(rested);
                Player player = body.AddComponent<Player>();
                // Sets the bed flag, sleeps, wakes, then reports whether Rested is now active.
                bool Wake(bool inBed)
                {
                    player.m_inBed = inBed;
                    player.SetSleeping(true);
                    player.SetSleeping(false);
                    return player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested);
                }
                // The out-of-bed case runs first, so a Rested from the in-bed wake can't make this
                // check pass.
                Assert.False(Wake(false));
                Assert.True(Wake(true));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(world);
                ObjectDB.instance = objects;
            }
        }
    }
}
