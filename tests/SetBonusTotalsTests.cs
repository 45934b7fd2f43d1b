/*
 * Checks that set bonuses of one effect type are shown as running totals. The six-piece armor
 * bonus reads as its own 3 plus the 5 from two pieces. The set lists its bonuses as six, two,
 * four, and a legendary piece of that set is expected to show the rows +3, +8 and +1% in that
 * order. The test definitions and the set go into shared dictionaries and are removed in finally.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.LegendarySystem;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SetBonusTotalsTests
    {
        /// <summary>
        /// Minimum and maximum are equal, so each bonus has one fixed value for the text to show.
        /// </summary>
        private static SetBonusInfo Bonus(int count, string type, float value) =>
            new SetBonusInfo { Count = count, Effect = new GuaranteedMagicEffect { Type = type, Values = new MagicItemEffectDefinition.ValueDef { MinValue = value, MaxValue = value, Increment = 1 } } };

        [Fact]
        public void SetBonusesOfOneKindShowTheirRunningTotal()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["SetArmorTest"] = new MagicItemEffectDefinition { Type = "SetArmorTest", DisplayText = "+{0} Armor" };
            MagicItemEffectDefinitions.AllDefinitions["SetSpeedTest"] = new MagicItemEffectDefinition { Type = "SetSpeedTest", DisplayText = "+{0}% Speed" };
            SetBonusInfo two = Bonus(2, "SetArmorTest", 5), four = Bonus(4, "SetSpeedTest", 1), six = Bonus(6, "SetArmorTest", 3);
            UniqueLegendaryHelper.AllSets["TotalsSet"] = new LegendarySetInfo { ID = "TotalsSet", SetBonuses = { six, two, four } };
            try
            {
                MagicItemEffectDefinition armor = MagicItemEffectDefinitions.AllDefinitions["SetArmorTest"];
                // With two pieces only the 5 applies; with six pieces both armor bonuses add up, 5
                // + 3 = 8.
                Assert.Equal("+5 Armor", SetDescriptions.DescribeSetBonus(armor, two, new List<ItemRarity>()));
                Assert.Equal("+8 Armor", SetDescriptions.DescribeSetBonus(armor, six, new List<ItemRarity>()));

                ItemDrop.ItemData piece = new ItemDrop.ItemData();
                piece.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, SetID = "TotalsSet" });
                // Reads the text of each bonus row in the last set section of the gathered
                // tooltip.
                IEnumerable<string> rows = new TooltipGatherer(piece).Gather().Sets.Last().Bonuses.Select(row => row.Text);
                Assert.Equal(new[] { "+3 Armor", "+8 Armor", "+1% Speed" }, rows);
            }
            finally
            {
                UniqueLegendaryHelper.AllSets.Remove("TotalsSet");
                MagicItemEffectDefinitions.AllDefinitions.Remove("SetArmorTest");
                MagicItemEffectDefinitions.AllDefinitions.Remove("SetSpeedTest");
            }
        }
    }
}
