/*
 * Checks that marking an effect of a magic item as etched removes that effect's index from its
 * augmented marks, clears the single augmented index when it pointed there, and leaves the other
 * marks alone.
 */
using EpicLoot;
using EpicLoot.CraftingV2;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EtchedAugmentMarkTests
    {
        [Fact]
        public void EtchedEffectIsNoLongerCountedAsAugmented()
        {
            _ = StartedPlugin.Plugin;
            MagicItem item = new MagicItem { AugmentedEffectIndex = 2, AugmentedEffectIndices = { 0, 2 } };
            EnchantingUIController.SetEtchedEffect(item, 2);
            Assert.Equal(new[] { 0 }, item.AugmentedEffectIndices);
            // The single index pointed at the etched effect, so it drops to -1, the unset value.
            Assert.Equal(-1, item.AugmentedEffectIndex);
            // Etching an effect that was never augmented keeps the other marks.
            EnchantingUIController.SetEtchedEffect(item, 1);
            Assert.Equal(new[] { 0 }, item.AugmentedEffectIndices);
        }
    }
}
