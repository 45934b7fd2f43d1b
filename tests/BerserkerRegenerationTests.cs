/*
 * Checks that SEMan.ModifyHealthRegen leaves the rate untouched when no status effects are active
 * but sets it to 0 once an effect named BerserkerStatusEffect is added. That effect is a plain
 * StatusEffect, so its name alone triggers this.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BerserkerRegenerationTests
    {
        [Fact]
        public void BerserkerStopsHealthRegeneration()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("BerserkerPlayer").AddComponent<Player>();
            try
            {
                float regen = 1.5f;
                player.GetSEMan().ModifyHealthRegen(ref regen);
                Assert.Equal(1.5f, regen);
                StatusEffect berserker = ScriptableObject.CreateInstance<StatusEffect>();
                berserker.name = "BerserkerStatusEffect";
                player.GetSEMan().AddStatusEffect(berserker);
                // A new start value of 2 shows the rate is set to zero rather than just left at
                // the earlier 1.5.
                regen = 2f;
                player.GetSEMan().ModifyHealthRegen(ref regen);
                Assert.Equal(0f, regen);
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
