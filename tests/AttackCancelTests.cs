/*
 * Checks that pressing block during a one-handed sword attack clears the player's current attack
 * and refuses a new one until AttackCancel.AttackAllowedAt is cleared. An ElementalMagic attack
 * keeps going when block is pressed. The networking singletons, the local player and ZDOMan's
 * session id are replaced for the test and restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AttackCancelTests
    {
        /// <summary>
        /// Block feeds one frame of controls with no movement and with only the two block flags set
        /// to the given value.
        /// </summary>
        private static void Block(Player player, bool block) =>
            player.SetControls(Vector3.zero, false, false, false, false, block, block, false, false, false, false);

        [Fact]
        public void PressingBlockCancelsAWeaponAttackButNotASpell()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZRoutedRpc routes, Player local) = (ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            // The static session id is saved so finally can write it back into the private
            // s_sessionID field by reflection.
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            new ZRoutedRpc(false);
            Player player = Player.m_localPlayer = new GameObject("CancelPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                // Stamina is raised to 1000, so a lack of stamina cannot be why StartAttack fails.
                player.m_stamina = player.m_maxStamina = 1000f;
                player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = Skills.SkillType.Swords } };
                Assert.True(player.StartAttack(null, false));
                Block(player, true);
                Assert.Null(player.m_currentAttack);
                // The next attack waits out the wind-up.
                Assert.False(player.StartAttack(null, false));
                // Clearing AttackAllowedAt lifts the wait, so the spell attack below can start at
                // once.
                AttackCancel.AttackAllowedAt = 0f;
                Block(player, false);
                player.m_rightItem.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
                Assert.True(player.StartAttack(null, false));
                Block(player, true);
                Assert.True(player.InAttack());
            }
            finally
            {
                // AttackAllowedAt is static and would otherwise carry over into other tests.
                AttackCancel.AttackAllowedAt = 0f;
                (ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
