/*
 * Checks that TripleBowShot triples the projectiles of a projectile attack only for the local
 * player; the same effect on another player leaves a single projectile.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MultiShotAttackStateTests
    {
        [Fact]
        public void OnlyTheLocalPlayersShotsAreMultiplied()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject self = new GameObject("LocalArcher"), peer = new GameObject("OtherArcher");
            try
            {
                Player archer = self.AddComponent<Player>(), other = peer.AddComponent<Player>();
                Player.m_localPlayer = archer;
                // Stores the effect on the shooter, triggers a bare projectile attack for it and
                // returns the attack's projectile count.
                int Shoot(Player shooter)
                {
                    EquipmentEffectCache.Store(shooter, MagicEffectType.TripleBowShot, 1f);
                    Attack attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_character = shooter };
                    attack.OnAttackTrigger();
                    return attack.m_projectiles;
                }
                Assert.Equal(3, Shoot(archer));
                Assert.Equal(1, Shoot(other));
            }
            finally
            {
                // Clears the static triple-shot flag so it can't leak into later attacks.
                EpicLoot.MagicItemEffects.MultiShot.IsTripleShotActive = false;
                Player.m_localPlayer = local;
                Object.Destroy(self);
                Object.Destroy(peer);
            }
        }
    }
}
