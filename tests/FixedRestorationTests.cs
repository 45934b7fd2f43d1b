/*
 * Checks that health restored by spending eitr follows the player's regeneration. A cached
 * HealthOnEitrUse of 50 turns half the spent eitr into health, and a status effect named
 * BerserkerStatusEffect stops that return.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FixedRestorationTests
    {
        [Fact]
        public void RestorationFollowsThePlayersRegeneration()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("RestoredPlayer").AddComponent<Player>();
            try
            {
                (player.m_health, player.m_maxHealth, player.m_eitr) = (50f, 100f, 40f);
                // The value goes straight into the equipment effect cache, so no enchanted item
                // has to be equipped; 50 here reads as 50 percent, as 10 eitr giving 5 health
                // shows.
                EquipmentEffectCache.Store(player, MagicEffectType.HealthOnEitrUse, 50f);
                // Half the 10 eitr spent comes back as health.
                player.UseEitr(10f);
                Assert.Equal(55f, player.m_health);
                // Under Berserker, which stops health regeneration, nothing comes back.
                StatusEffect berserker = ScriptableObject.CreateInstance<StatusEffect>();
                // Only the name is set, so the effect is recognised by that name alone.
                berserker.name = "BerserkerStatusEffect";
                player.GetSEMan().AddStatusEffect(berserker);
                player.UseEitr(10f);
                // Health stays at the 55 from the first use, so the second 10 eitr gave nothing
                // back.
                Assert.Equal(55f, player.m_health);
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
