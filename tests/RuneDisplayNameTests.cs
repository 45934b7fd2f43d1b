/*
 * Checks that an etched rune is named after its enchantment's display text, with the markup
 * stripped, and that its tooltip has no material rarity line. A runestone material of the same
 * Epic rarity keeps its own name and its material rarity.
 */
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneDisplayNameTests
    {
        [Fact]
        public void RunesAreNamedAfterTheirEnchantmentAndLoseTheMaterialLine()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["RuneNameTest"] = new MagicItemEffectDefinition { Type = "RuneNameTest", DisplayText = "<b>+{0}%</b> Fire Damage" };
            try
            {
                ItemDrop.ItemData rune = RuneIcons.Rune("RuneNameTest", 1), stone = new ItemDrop.ItemData();
                (stone.m_shared.m_name, stone.m_shared.m_ammoType) = ("$item_runestone", "Epic|Runestone");
                stone.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic });
                // The rune's value 10 fills {0}, and the <b> tags do not appear in the name.
                Assert.Equal("Rune: +10% Fire Damage", rune.GetDisplayName());
                Assert.Equal("$item_runestone", stone.GetDisplayName());
                // -1 means the rune's tooltip gets no material rarity line, while the stone
                // reports Epic.
                Assert.Equal(-1, new TooltipGatherer(rune).Gather().MaterialRarity);
                Assert.Equal((int)ItemRarity.Epic, new TooltipGatherer(stone).Gather().MaterialRarity);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("RuneNameTest");
            }
        }
    }
}
