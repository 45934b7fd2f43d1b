/*
 * Checks that float arguments in effect text show at most two decimals with trailing zeros
 * dropped, whatever format the template asks for, while other argument types keep the template's
 * format.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AffixTextFormattingTests
    {
        [Fact]
        public void FloatArgumentsShowAtMostTwoDecimalsWithTrailingZerosDropped()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinition damage = new MagicItemEffectDefinition { Type = "AffixFormatTest", DisplayText = "+{0:0.0}% damage" };
            Assert.Equal("+2% damage", MagicItem.GetEffectText(damage, 2f));
            // 1.234 becomes 1.23 although the template asks for 0.0.
            Assert.Equal("+1.23% damage", MagicItem.GetEffectText(damage, 1.234f));
            // Arguments that are not floats keep the template's format.
            Assert.Equal("3.0 of 4", MagicItem.FormatDisplayText("{0:0.0} of {1}", new object[] { 3.0, 4f }));
        }
    }
}
