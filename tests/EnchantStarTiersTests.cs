/*
 * Checks that MagicEffectRarity.GetTier gives each effect type its tier and 0 for a null
 * definition, and that Decorate returns DoubleJump's display name with "** " in front.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantStarTiersTests
    {
        [Fact]
        public void EffectsTakeTheirTierFromTheFixedTable()
        {
            _ = StartedPlugin.Plugin;
            int Tier(string type) => MagicEffectRarity.GetTier(new MagicItemEffectDefinition { Type = type });
            Assert.Equal(3, Tier("FreeBuild"));
            Assert.Equal(1, Tier("Duelist"));
            Assert.Equal(0, Tier("ModifyMovementSpeed"));
            Assert.Equal(0, MagicEffectRarity.GetTier(null));
            Assert.Equal("** Double jump", MagicEffectRarity.Decorate(new MagicItemEffectDefinition { Type = "DoubleJump" }, "Double jump", true));
        }
    }
}
