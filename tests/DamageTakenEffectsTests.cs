/*
 * Checks the EitrBarrier effect on a player with 100 health and 30 eitr: a 20-slash enemy hit
 * takes 20 eitr and no health, while a 20-slash fall goes straight to health and leaves eitr at
 * 10.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DamageTakenEffectsTests
    {
        [Fact]
        public void EitrBarrierAbsorbsBlowsButNotFalls()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("BarrierPlayer");
            try
            {
                Player player = body.AddComponent<Player>();
                player.SetHealth(100f);
                player.m_eitr = 30f;
                EquipmentEffectCache.Store(player, "EitrBarrier", 1f);
                // Both hits carry the same 20 slash, so only the hit type decides whether the
                // barrier applies.
                HitData Hit(HitData.HitType type) => new HitData { m_hitType = type, m_damage = { m_slash = 20f } };
                player.Damage(Hit(HitData.HitType.EnemyHit));
                Assert.Equal((100f, 10f), (player.GetHealth(), player.m_eitr));
                player.Damage(Hit(HitData.HitType.Fall));
                Assert.Equal((80f, 10f), (player.GetHealth(), player.m_eitr));
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
