/*
 * Checks two staff reload changes using two weapons that both need a 3 second reload and differ
 * only in skill. With the magic fire rate effect stored for the local player, the elemental magic
 * staff loads in less time while the crossbow keeps its 3 seconds. Redraw stows a loaded weapon
 * and draws it again, and only the staff is expected to come back loaded.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaffReloadTests
    {
        [Fact]
        public void ReloadingStaffLoadsFasterAndStaysLoadedWhenStowed()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("DundrPlayer");
            try
            {
                // The chained assignment makes the new player both the local player and the one
                // the test drives.
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                ItemDrop.ItemData Weapon(Skills.SkillType skill)
                {
                    ItemDrop.ItemData weapon = new ItemDrop.ItemData();
                    weapon.m_shared.m_skillType = skill;
                    (weapon.m_shared.m_attack.m_requiresReload, weapon.m_shared.m_attack.m_reloadTime) = (true, 3f);
                    return weapon;
                }
                // Both weapons share every value but the skill, so only the skill type decides the
                // outcome.
                ItemDrop.ItemData staff = Weapon(Skills.SkillType.ElementalMagic), crossbow = Weapon(Skills.SkillType.Crossbows);
                // A magic fire rate of 50% loads the staff in two seconds instead of three; a crossbow keeps its time.
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyMagicFireRate, 50f);
                // 3 seconds at 50% fire rate becomes 2.
                Assert.Equal(2f, staff.GetWeaponLoadingTime(), 3);
                Assert.Equal(3f, crossbow.GetWeaponLoadingTime(), 3);
                // The loaded staff put away is loaded again when drawn; the crossbow must reload.
                ItemDrop.ItemData Redraw(ItemDrop.ItemData weapon)
                {
                    player.EquipItem(weapon);
                    player.SetWeaponLoaded(weapon);
                    player.UnequipItem(weapon);
                    player.SetWeaponLoaded(null);
                    player.EquipItem(weapon);
                    player.UpdateWeaponLoading(weapon, 0.02f);
                    return player.m_weaponLoaded;
                }
                // The very same item must come back loaded, not merely some loaded weapon.
                Assert.Same(staff, Redraw(staff));
                Assert.Null(Redraw(crossbow));
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
