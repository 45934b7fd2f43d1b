/*
 * Checks that the static tooltip builder puts a grey caption line directly above the first value
 * line. For a slashing one-handed weapon that line is slash damage, and for a shield it is block
 * armor. No local player is set up here.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TooltipValueLabelsTests
    {
        [Fact]
        public void WeaponAndShieldValuesGetACaptionAboveTheirFirstValue()
        {
            _ = StartedPlugin.Plugin;
            ItemDrop.ItemData sword = new ItemDrop.ItemData(), shield = new ItemDrop.ItemData();
            (sword.m_shared.m_name, sword.m_shared.m_itemType, sword.m_shared.m_damages.m_slash) = ("$TooltipSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 30f);
            (shield.m_shared.m_name, shield.m_shared.m_itemType, shield.m_shared.m_blockPower) = ("$TooltipShield", ItemDrop.ItemData.ItemType.Shield, 20f);
            // The caption must sit immediately before "$inventory_slash:", with a newline on each
            // side.
            Assert.Contains("\n<color=#b0b0b0>Weapon values if equipped; before attack modifiers</color>\n$inventory_slash:", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f, -1, false));
            Assert.Contains("\n<color=#b0b0b0>Defence if equipped with your current gear</color>\n$item_blockarmor:", ItemDrop.ItemData.GetTooltip(shield, 1, false, 0f, -1, false));
        }
    }
}
