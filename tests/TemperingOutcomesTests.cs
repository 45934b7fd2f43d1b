/*
 * Checks TemperData.Roll on a Rare item with one effect at 3, whose defined range is 2 to 8. A
 * probability of 0 leaves the value at 3, and a probability of 10 sets it to the top value, 8.
 * With selectedValues cleared, the same roll at 10 leaves the value at 3. Temper builds a new item
 * on each call and returns the effect value of the updated magic item.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TemperingOutcomesTests
    {
        [Fact]
        public void TemperingSucceedsByItsChanceAndACriticalSetsTheTopValue()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["TemperTest"] = new MagicItemEffectDefinition
            {
                Type = "TemperTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Rare = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            try
            {
                float Temper(float probability, bool known = true)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("TemperTest", 3) } });
                    TemperData data = new TemperData(item, "TemperTest") { probability = probability };
                    // Nulling selectedValues takes away the range the roll would pick from.
                    if (!known) data.selectedValues = null;
                    data.Roll();
                    return data.GetUpdatedMagicItem().Effects[0].EffectValue;
                }
                // With a probability of 0 the roll never succeeds, so the value stays at 3.
                Assert.Equal(3f, Temper(0f));
                // A critical chance of one (a tenth of the probability) always takes the range's top.
                Assert.Equal(8f, Temper(10f));
                // With no range to temper within, the attempt fails instead of raising the value.
                Assert.Equal(3f, Temper(10f, known: false));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("TemperTest");
            }
        }
    }
}
