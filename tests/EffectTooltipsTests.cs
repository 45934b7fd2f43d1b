/*
 * Checks two tooltip additions. A consumable mead whose status effect heals nothing over time ends
 * with a hint about drinking again in the last 10%, and a healing one does not. The detail block
 * of a registered low-health effect ends with a health-critical line. The test adds an effect
 * definition, clears the local player and turns ShowEffectDetails on. It puts back all three in
 * the finally block.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EffectTooltipsTests
    {
        [Fact]
        public void TooltipsGainTheRefreshHintAndTheSharedRuleLines()
        {
            _ = StartedPlugin.Plugin;
            (Player local, bool details) = (Player.m_localPlayer, MagicItem.ShowEffectDetails);
            MagicItemEffectDefinitions.AllDefinitions["TooltipLowHealth"] = new MagicItemEffectDefinition { Type = "TooltipLowHealth", Description = "Deals {0} more." };
            try
            {
                // With no local player set, the tooltip is built without reading any player's
                // state.
                Player.m_localPlayer = null;
                ItemDrop.ItemData Mead(float healthOverTime)
                {
                    SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                    (effect.m_ttl, effect.m_healthOverTime) = (600f, healthOverTime);
                    ItemDrop.ItemData mead = new ItemDrop.ItemData();
                    (mead.m_shared.m_itemType, mead.m_shared.m_consumeStatusEffect) = (ItemDrop.ItemData.ItemType.Consumable, effect);
                    return mead;
                }
                // A 600-second effect with zero health over time gets the refresh hint as its last
                // paragraph.
                Assert.EndsWith("\n\nDrink again in its last 10% to add its full duration to the time left.", Mead(0f).GetTooltip());
                Assert.DoesNotContain("Drink again", Mead(5f).GetTooltip());
                // A low-health effect's details end with the health-critical rule.
                MagicItem.ShowEffectDetails = true;
                // The value 3 fills the {0} in the description in bold yellow, and the two-space
                // prefix indents every line of the block.
                string block = MagicItem.GetEffectDetailBlock(new MagicItemEffect("TooltipLowHealth", 3), ItemRarity.Magic, null, null, "  ");
                Assert.StartsWith("  Deals <b><color=yellow>3</color></b> more.\n", block);
                // The pattern accepts any whole percentage, so only the line's wording and its
                // place at the end are fixed.
                Assert.Matches(@"\n  Health Critical: at or below \d+% health\.\n$", block);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("TooltipLowHealth");
                (Player.m_localPlayer, MagicItem.ShowEffectDetails) = (local, details);
            }
        }
    }
}
