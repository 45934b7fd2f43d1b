/*
 * Checks how HandOverride.Active changes what the player appears to hold. With WornOnly set, equip
 * checks, the current blocker and the ignore-weapon lookup answer for the chosen right and left
 * items instead of the real axe. Without it, the chosen items' magic effects join the live total
 * while the blocker stays the real one. Setting Active back to null returns every answer to the
 * real equipment.
 */
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HandOverrideTests
    {
        /// <summary>
        /// Builds a bare item where only the shared item type is set.
        /// </summary>
        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type) => new ItemDrop.ItemData { m_shared = { m_itemType = type } };

        [Fact]
        public void EquipmentQuestionsAnswerForTheChosenHands()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("HandPlayer").AddComponent<Player>();
            HandOverride.Hands previous = HandOverride.Active;
            ItemDrop.ItemData axe = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon), sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData knife = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon), shield = Item(ItemDrop.ItemData.ItemType.Shield);
            // Only the sword carries an effect, so any nonzero HandSwapPower total must come from
            // the chosen hands.
            sword.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect("HandSwapPower", 5) } });
            player.m_rightItem = axe;
            try
            {
                HandOverride.Active = new HandOverride.Hands { Player = player, Right = sword, Left = knife, WornOnly = true };
                Assert.Equal((true, false), (player.IsItemEquiped(sword), player.IsItemEquiped(axe)));
                Assert.Same(knife, player.GetCurrentBlocker());
                Assert.Same(knife, MagicEffectsHelper.GetIgnoreWeapon(player, sword));
                // Outside a preview the chosen hands' effects are added to the live total.
                HandOverride.Active = new HandOverride.Hands { Player = player, Right = sword, Left = shield };
                Assert.Equal(5f, player.GetTotalActiveMagicEffectValue("HandSwapPower"));
                Assert.Null(MagicEffectsHelper.GetIgnoreWeapon(player, sword));
                Assert.Same(axe, player.GetCurrentBlocker());
                HandOverride.Active = null;
                Assert.Equal(0f, player.GetTotalActiveMagicEffectValue("HandSwapPower"));
                Assert.Equal((false, true), (player.IsItemEquiped(sword), player.IsItemEquiped(axe)));
            }
            finally
            {
                // The previous override is put back so the shared static doesn't carry into other
                // tests.
                HandOverride.Active = previous;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
