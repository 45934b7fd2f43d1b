/*
 * Checks that QuickDraw, stored at 50 for the local player in the equipment effect cache, halves
 * loading time only for weapons whose primary or secondary attack requires a reload. The test
 * makes a fresh player local and restores the previous one at the end.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CrossbowReloadTests
    {
        /// <summary>
        /// Reload time is set to 2 seconds even when the attack does not reload, so an unchanged 2
        /// shows the effect was skipped rather than the time being zero.
        /// </summary>
        private static ItemDrop.ItemData Weapon(bool reloads)
        {
            ItemDrop.ItemData weapon = new ItemDrop.ItemData();
            (weapon.m_shared.m_attack.m_requiresReload, weapon.m_shared.m_attack.m_reloadTime) = (reloads, 2f);
            return weapon;
        }

        [Fact]
        public void QuickdrawShortensOnlyTheLoadingOfWeaponsThatReload()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("QuickdrawPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.QuickDraw, 50f);
                // With QuickDraw at 50, the 2-second load becomes 1.
                Assert.Equal(1f, Weapon(true).GetWeaponLoadingTime());
                Assert.Equal(2f, Weapon(false).GetWeaponLoadingTime());
                // A secondary attack that reloads counts too.
                ItemDrop.ItemData secondary = Weapon(false);
                secondary.m_shared.m_secondaryAttack.m_requiresReload = true;
                Assert.Equal(1f, secondary.GetWeaponLoadingTime());
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
