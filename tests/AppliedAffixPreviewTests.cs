/*
 * Checks how MagicItem.GetEffectTextGeneric fills a display template from a range token such as
 * "1.5-3.2". Each end is shown the way its effect shows values, and a token with no number is
 * inserted as written. The second test gives a local player Skills with two skills at level 30. It
 * then checks that the block-as-skills effect puts a converted level range into the template's
 * second placeholder.
 */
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
            // 1.5 and 3.2 become 1 and 3: the mining drop effect cuts off the fraction, as in its
            // single-value description.
            Assert.Equal("+1-3 ore", MagicItem.GetEffectTextGeneric(mining, "1.5-3.2"));
            MagicItemEffectDefinition damage = new MagicItemEffectDefinition { Type = "AffixPreviewTest", DisplayText = "+{0}% damage" };
            // For an ordinary effect, 1.250 and 2.500 only lose their trailing zeros.
            Assert.Equal("+1.25-2.5% damage", MagicItem.GetEffectTextGeneric(damage, "1.250-2.500"));
            // A token with no number is shown as written.
            Assert.Equal("+?% damage", MagicItem.GetEffectTextGeneric(damage, "?"));
        }

        [Fact]
        public void ASkillConversionThatTruncatesOneAndTwoToZeroStillShowsTheRange()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            UnityEngine.GameObject body = new UnityEngine.GameObject("PreviewPlayer");
            try
            {
                body.AddComponent<Skills>();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.GetSkills().GetSkill(Skills.SkillType.WoodCutting).m_level = 30f;
                player.GetSkills().GetSkill(Skills.SkillType.Pickaxes).m_level = 30f;
                MagicItemEffectDefinition block = new MagicItemEffectDefinition { Type = MagicEffectType.BlockAsWoodCuttingAndPickaxes, DisplayText = "{0}% block as {1} levels" };
                // With WoodCutting and Pickaxes both at level 30, the range 15-20 fills {0}
                // unchanged and {1} becomes 8-12 levels.
                Assert.Equal("15-20% block as 8-12 levels", MagicItem.GetEffectTextGeneric(block, "15-20"));
            }
            finally
            {
                UnityEngine.Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
