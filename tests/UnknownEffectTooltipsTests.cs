/*
 * Checks MagicItem.GetEffectText and GetEffectDetailBlock. An effect whose type has no definition
 * reads as "Unknown effect" with its type and value, and has an empty detail block. A registered
 * definition formats its DisplayText. The shared definitions table and the ShowEffectDetails
 * switch are restored afterwards.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class UnknownEffectTooltipsTests
    {
        [Fact]
        public void EffectsWithoutADefinitionReadAsUnknownInsteadOfFailing()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["KnownTooltipTest"] = new MagicItemEffectDefinition { Type = "KnownTooltipTest", DisplayText = "+{0} Armor" };
            bool details = MagicItem.ShowEffectDetails;
            try
            {
                MagicItem.ShowEffectDetails = true;
                // DisplayText "+{0} Armor" with the value 4 gives "+4 Armor".
                Assert.Equal("+4 Armor", MagicItem.GetEffectText(new MagicItemEffect("KnownTooltipTest", 4), ItemRarity.Rare));
                Assert.Equal("Unknown effect RemovedTooltipTest (2.5)", MagicItem.GetEffectText(new MagicItemEffect("RemovedTooltipTest", 2.5f), ItemRarity.Rare));
                Assert.Equal("", MagicItem.GetEffectDetailBlock(new MagicItemEffect("RemovedTooltipTest", 2.5f), ItemRarity.Rare, null, null, ""));
            }
            finally
            {
                MagicItem.ShowEffectDetails = details;
                MagicItemEffectDefinitions.AllDefinitions.Remove("KnownTooltipTest");
            }
        }
    }
}
