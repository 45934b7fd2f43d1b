/*
 * Checks three status-effect tooltips of one item. The attack tooltip gives the chance as a
 * percentage, then the coloured effect name, then the effect's own tooltip. The equip tooltip
 * reads only its effect's tooltip. With no set effect, the set tooltip is an empty string. Both
 * effects are created as ScriptableObjects and destroyed in the finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StatusEffectTooltipsTests
    {
        [Fact]
        public void StatusEffectTooltipsNameTheEffectAndItsChanceFromACopy()
        {
            _ = StartedPlugin.Plugin;
            SE_Stats poison = ScriptableObject.CreateInstance<SE_Stats>(), rested = ScriptableObject.CreateInstance<SE_Stats>();
            try
            {
                (poison.m_name, poison.m_tooltip, rested.m_name, rested.m_tooltip) = ("$se_poison", "$se_poison_tip", "$se_rested", "$se_rested_tip");
                ItemDrop.ItemData spear = new ItemDrop.ItemData();
                (spear.m_shared.m_attackStatusEffect, spear.m_shared.m_attackStatusEffectChance, spear.m_shared.m_equipStatusEffect) = (poison, 0.25f, rested);
                // A chance of 0.25 is shown as 25%, with the effect name coloured on its own line
                // above its tooltip.
                Assert.Equal("$item_chancetoapplyse <color=orange>25%</color>\n<color=orange>$se_poison</color>\n$se_poison_tip", spear.GetStatusEffectTooltip(1, 0f));
                // The equip tooltip reads its own effect, with no name line; an item with no set effect has no set tooltip.
                Assert.Equal("$se_rested_tip", spear.GetEquipStatusEffectTooltip(1, 0f));
                // The spear never gets a set effect, so an empty string is expected here.
                Assert.Equal("", spear.GetSetStatusEffectTooltip(1, 0f));
            }
            finally
            {
                Object.Destroy(poison);
                Object.Destroy(rested);
            }
        }
    }
}
