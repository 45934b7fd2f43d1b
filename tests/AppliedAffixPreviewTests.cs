using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AppliedAffixPreviewTests
    {
        [Fact]
        public void RangeTokenShowsEachNumberAsTheEffectDisplaysIt()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinition mining = new MagicItemEffectDefinition { Type = MagicEffectType.IncreaseMiningDrop, DisplayText = "+{0} ore" };
            Assert.Equal("+1-3 ore", MagicItem.GetEffectTextGeneric(mining, "1.5-3.2"));
            MagicItemEffectDefinition damage = new MagicItemEffectDefinition { Type = "AffixPreviewTest", DisplayText = "+{0}% damage" };
            Assert.Equal("+1.25-2.5% damage", MagicItem.GetEffectTextGeneric(damage, "1.250-2.500"));
            // A token with no number is shown as written.
            Assert.Equal("+?% damage", MagicItem.GetEffectTextGeneric(damage, "?"));
        }
    }
}
