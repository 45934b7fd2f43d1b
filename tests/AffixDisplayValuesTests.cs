/*
 * Checks effect text with no local player: a mining drop count is cut to a whole number and raised
 * to zero when negative, and the block-as-tool effect shows its level argument as 0.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AffixDisplayValuesTests
    {
        [Fact]
        public void DropCountsShowAsWholeNonNegativeNumbersAndConversionsAsZeroWithoutAPlayer()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            try
            {
                Player.m_localPlayer = null;
                MagicItemEffectDefinition mining = new MagicItemEffectDefinition { Type = MagicEffectType.IncreaseMiningDrop, DisplayText = "+{0} ore" };
                // 2.7 is truncated, not rounded, giving 2.
                Assert.Equal("+2 ore", MagicItem.GetEffectText(mining, 2.7f));
                Assert.Equal("+0 ore", MagicItem.GetEffectText(mining, -1f));
                MagicItemEffectDefinition block = new MagicItemEffectDefinition { Type = MagicEffectType.BlockAsWoodCuttingAndPickaxes, DisplayText = "{0}% block as {1} levels" };
                Assert.Equal("15% block as 0 levels", MagicItem.GetEffectText(block, 15f));
            }
            finally
            {
                Player.m_localPlayer = local;
            }
        }
    }
}
