/*
 * Checks two private operations of EnchantingUIController, called by reflection. One builds a rune
 * from an item's enchantment at a given extraction power. The other reduces an item after an
 * extraction. A stronger power raises the rune's value, and a set piece that loses its last
 * enchantment keeps its set one rarity lower, while a plain piece stops being magic.
 */
using EpicLoot;
using EpicLoot.CraftingV2;
using HarmonyLib;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneOperationsTests
    {
        /// <summary>
        /// Wraps the given magic item onto a new ItemData through SaveMagicItem.
        /// </summary>
        private static ItemDrop.ItemData Magic(MagicItem magic)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.SaveMagicItem(magic);
            return item;
        }

        /// <summary>
        /// Calls the private static ReduceItemAfterRuneExtract with a null target on effect index
        /// 0, passing true for its flag.
        /// </summary>
        private static void Reduce(ItemDrop.ItemData item) =>
            AccessTools.Method(typeof(EnchantingUIController), "ReduceItemAfterRuneExtract").Invoke(null, new object[] { item, 0, true });

        [Fact]
        public void ExtractedRunesTakeTheExtractionPowerAndSetItemsKeepTheirSet()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["ExtractTest"] = new MagicItemEffectDefinition
            {
                Type = "ExtractTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Epic = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 12, Increment = 1 } }
            };
            try
            {
                ItemDrop.ItemData source = Magic(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect("ExtractTest", 10) } });
                // Builds a rune from effect index 0 at power 1.5; the next line does the same at
                // 0.5.
                ItemDrop.ItemData strong = (ItemDrop.ItemData)AccessTools.Method(typeof(EnchantingUIController), "BuildEnchantedRune").Invoke(null, new object[] { source, 0, 1.5f });
                ItemDrop.ItemData weak = (ItemDrop.ItemData)AccessTools.Method(typeof(EnchantingUIController), "BuildEnchantedRune").Invoke(null, new object[] { source, 0, 0.5f });
                // 10 at power 1.5 becomes 15.
                Assert.Equal(15f, strong.GetMagicItem().Effects[0].EffectValue);
                // At 0.5 the rune keeps 10, not 5.
                Assert.Equal(10f, weak.GetMagicItem().Effects[0].EffectValue);

                // A set piece losing its only enchantment stays a set piece one rarity lower.
                ItemDrop.ItemData set = Magic(new MagicItem { Rarity = ItemRarity.Legendary, SetID = "Sif", Effects = { new MagicItemEffect("ExtractTest", 10) } });
                ItemDrop.ItemData plain = Magic(new MagicItem { Rarity = ItemRarity.Legendary, Effects = { new MagicItemEffect("ExtractTest", 10) } });
                Reduce(set);
                Reduce(plain);
                // Legendary drops to Epic with the set kept and no effects left.
                Assert.Equal(("Sif", ItemRarity.Epic, 0), (set.GetMagicItem().SetID, set.GetMagicItem().Rarity, set.GetMagicItem().Effects.Count));
                // Without a set, losing the only enchantment leaves the item non-magic.
                Assert.False(plain.IsMagic());
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("ExtractTest");
            }
        }
    }
}
