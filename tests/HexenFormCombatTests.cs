/*
 * Checks that HexenForm's blast item, read from its private _blast field, follows the staff in the
 * right hand once the form is on. It also checks that the current blocker switches from the blast
 * in the left hand to the staff. The Hexen effect is stored, the key is pressed through
 * HexenFormToggleTests.Press, and the blast's fire damage is read before and after a change of the
 * staff's quality.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.Transformation;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HexenFormCombatTests
    {
        [Fact]
        public void TheFormsBlastGrowsWithTheStaffAndTheStaffBlocksForIt()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("HexenCombatPlayer").AddComponent<Player>();
            player.m_animator = player.gameObject.AddComponent<Animator>();
            HexenForm form = player.gameObject.AddComponent<HexenForm>();
            // The blast is reached by reflection because the field is private.
            ItemDrop.ItemData blast = Traverse.Create(form).Field<ItemDrop.ItemData>("_blast").Value;
            blast.m_shared.m_damages.m_fire = 10f;
            // A staff of 60 base fire at quality 2 deals 90: it has grown 1.5 times.
            ItemDrop.ItemData staff = new ItemDrop.ItemData { m_quality = 2, m_shared = { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon, m_skillType = Skills.SkillType.ElementalMagic, m_damages = { m_fire = 60f }, m_damagesPerLevel = { m_fire = 30f } } };
            (player.m_rightItem, player.m_leftItem) = (staff, blast);
            try
            {
                // Without a stored Hexen effect the key press does nothing.
                EquipmentEffectCache.Store(player, MagicEffectType.Hexen, 1f);
                // Before the form is on, the blast keeps its own 10 fire and blocks from the left
                // hand.
                Assert.Equal((10f, blast), (blast.GetDamage().m_fire, player.GetCurrentBlocker()));
                HexenFormToggleTests.Press(player);
                // The asserted 45, and the 30 below, are half of the staff's 90 and 60.
                Assert.Equal((45f, staff), (blast.GetDamage().m_fire, player.GetCurrentBlocker()));
                // Lowering the quality after the toggle changes the next GetDamage, so the blast's
                // damage is worked out on each read rather than fixed when the form starts.
                staff.m_quality = 1;
                Assert.Equal(30f, blast.GetDamage().m_fire);
            }
            finally
            {
                // Restored before the player object is destroyed.
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
