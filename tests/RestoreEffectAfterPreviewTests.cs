/*
 * Checks which effects GetAvailableEffects offers while one slot of an item is being replaced. The
 * effect in that slot and an effect exclusive with it are both offered. With no slot set aside
 * (-1), only the unrelated effect is offered. Four test definitions go into the shared definition
 * table and are removed afterward.
 */
using System.Linq;
using EpicLoot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RestoreEffectAfterPreviewTests
    {
        [Fact]
        public void ReplacementsForASlotAreJudgedWithoutThatSlotsEffect()
        {
            _ = StartedPlugin.Plugin;
            foreach (string type in new[] { "PreviewHeld", "PreviewRival", "PreviewFree", "PreviewFixed" })
                MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type, DisplayText = type };
            // PreviewRival excludes PreviewHeld, so it is offered only when PreviewHeld's slot is
            // the one set aside.
            MagicItemEffectDefinitions.AllDefinitions["PreviewRival"].Requirements.ExclusiveEffectTypes.Add("PreviewHeld");
            // PreviewFixed cannot be runified and is absent from both offered lists.
            MagicItemEffectDefinitions.AllDefinitions["PreviewFixed"].CanBeRunified = false;
            try
            {
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("PreviewHeld", 1) } });
                MagicItem magic = item.GetMagicItem();
                // The results are filtered to this test's definitions and sorted, so the
                // comparison doesn't depend on the table's order.
                string[] Offered(int slot) => MagicItemEffectDefinitions.GetAvailableEffects(item, magic, slot, false, false, true)
                    .Select(definition => definition.Type).Where(type => type.StartsWith("Preview")).OrderBy(type => type).ToArray();

                Assert.Equal(new[] { "PreviewFree", "PreviewHeld", "PreviewRival" }, Offered(0));
                // With no slot set aside, the effect already on the item is not offered again.
                Assert.Equal(new[] { "PreviewFree" }, Offered(-1));
                // Asking for replacements leaves the item's own effect list unchanged.
                Assert.Equal(new[] { "PreviewHeld" }, magic.Effects.Select(effect => effect.EffectType));
            }
            finally
            {
                foreach (string type in new[] { "PreviewHeld", "PreviewRival", "PreviewFree", "PreviewFixed" })
                    MagicItemEffectDefinitions.AllDefinitions.Remove(type);
            }
        }
    }
}
