/*
 * Checks that while HexenForm is active, HideHandItems refuses to hide and the staff stays in the
 * right hand. It also checks that turning the form off clears a running action animation and its
 * animator bool, after which hiding works as usual. The key is pressed twice through
 * HexenFormToggleTests.Press, with a cast emote set up in between.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.Transformation;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HexenFormControlsTests
    {
        [Fact]
        public void TheFormKeepsItsStaffInHandAndClearsItsActionOnceOff()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("HexenHandsPlayer").AddComponent<Player>();
            player.m_animator = player.gameObject.AddComponent<Animator>();
            player.m_zanim = player.gameObject.AddComponent<ZSyncAnimation>();
            HexenForm form = player.gameObject.AddComponent<HexenForm>();
            ItemDrop.ItemData staff = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon } };
            try
            {
                // The Hexen effect must be stored before the first press can turn the form on.
                EquipmentEffectCache.Store(player, MagicEffectType.Hexen, 1f);
                HexenFormToggleTests.Press(player);
                player.m_rightItem = staff;
                // Returns false and keeps the item while the form is active.
                Assert.False(player.HideHandItems(true));
                Assert.Same(staff, player.m_rightItem);
                // Simulates a cast emote that is still playing when the form ends.
                player.m_actionAnimation = "emote_cast";
                player.m_animator.SetBool("emote_cast", true);
                HexenFormToggleTests.Press(player);
                // The second press turns the form off, and both the action name and the animator
                // flag are cleared.
                Assert.Equal((false, null, false), (form.Active, player.m_actionAnimation, player.m_animator.GetBool("emote_cast")));
                // Out of the form, hands hide as usual.
                Assert.True(player.HideHandItems(true));
                // Hiding now removes the staff from the right hand.
                Assert.Null(player.m_rightItem);
            }
            finally
            {
                // The local player is put back even if an assertion failed.
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
