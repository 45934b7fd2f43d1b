/*
 * Checks that MagicTooltip.AddStackSizeAndWeight weighs the stack actually held and shows the
 * stack line only for stackable items; the private _text buffer is read through Traverse.
 */
using EpicLoot;
using HarmonyLib;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MagicItemStackWeightTests
    {
        private static string Tooltip(int stack, int maxStack)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_weight, item.m_shared.m_maxStackSize) = (0.5f, maxStack);
            MagicTooltip tooltip = new MagicTooltip();
            tooltip.AddStackSizeAndWeight(item);
            return Traverse.Create(tooltip).Field("_text").GetValue().ToString();
        }

        [Fact]
        public void MagicTooltipsWeighTheStackHeldNotAFullOne()
        {
            _ = StartedPlugin.Plugin;
            // 5 items of 0.5 weigh 2.5, where a full stack of 50 would weigh 25.
            Assert.Equal("\n$item_stacksize: 5/50\n$item_weight: 2.5", Tooltip(5, 50));
            // A max stack of 1 leaves out the stack-size line.
            Assert.Equal("\n$item_weight: 0.5", Tooltip(1, 1));
        }
    }
}
