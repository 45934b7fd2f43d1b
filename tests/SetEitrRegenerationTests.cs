/*
 * Checks that two eitr effects leave the player's eitr regeneration timer at zero. The first is a
 * Frostwalker tick while the player stands in liquid. The second is an EitrBarrier absorb that
 * pays for a blunt hit out of eitr.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.Magic.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SetEitrRegenerationTests
    {
        [Fact]
        public void WadingAndTheEitrBarrierLeaveEitrRegenerating()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("Mage");
            try
            {
                Player player = body.AddComponent<Player>();
                player.m_liquidLevel = 1f;
                Frostwalker.Tick(player);
                Assert.Equal(0f, player.m_eitrRegenTimer);
                EquipmentEffectCache.Store(player, "EitrBarrier", 1f);
                player.m_eitr = 30f;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                // The 10 blunt damage is paid from eitr, so 30 drops to 20, and the regeneration
                // timer still reads zero.
                Assert.True(EitrBarrier.Absorb(player, hit));
                Assert.Equal((20f, 0f), (player.m_eitr, player.m_eitrRegenTimer));
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
