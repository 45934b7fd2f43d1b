/*
 * Checks the value MagicItem.GetEffectDescription puts into a description, wrapped in bold yellow
 * tags. For IncreaseMiningDrop, 2.5 shows as 2 and 3 as 3, so the fraction is cut off and not
 * rounded. An effect type without that handling shows 2.5 unchanged.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AppliedAffixDescriptionTests
    {
        [Fact]
        public void DropCountDescriptionShowsAWholeNumber()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinition Define(string type) => new MagicItemEffectDefinition { Type = type, Description = "Mining drops {0} more ore." };
            Assert.Equal("Mining drops <b><color=yellow>2</color></b> more ore.", MagicItem.GetEffectDescription(Define(MagicEffectType.IncreaseMiningDrop), 2.5f));
            Assert.Equal("Mining drops <b><color=yellow>3</color></b> more ore.", MagicItem.GetEffectDescription(Define(MagicEffectType.IncreaseMiningDrop), 3f));
            // Other effects keep their decimals.
            Assert.Equal("Mining drops <b><color=yellow>2.5</color></b> more ore.", MagicItem.GetEffectDescription(Define("AffixDescriptionTest"), 2.5f));
        }
    }
}
