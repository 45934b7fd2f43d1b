/*
 * Checks that a consumable's tooltip gets an " s" after its duration when the duration line holds
 * an orange-coloured number. An uncoloured value is left as it is. Tooltip puts the given text on
 * the effect, makes it the consume effect of a new consumable item, and returns the item's whole
 * tooltip. Only the tooltip's end is compared.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StatusEffectDurationUnitsTests
    {
        [Fact]
        public void TooltipDurationsGetASecondsSuffix()
        {
            _ = StartedPlugin.Plugin;
            SE_Stats mead = ScriptableObject.CreateInstance<SE_Stats>(), plain = ScriptableObject.CreateInstance<SE_Stats>();
            try
            {
                string Tooltip(StatusEffect effect, string text)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    item.m_shared.m_consumeStatusEffect = effect;
                    effect.m_tooltip = text;
                    return item.GetTooltip();
                }
                // "120" inside the colour tags becomes "120 s", while the health line after it
                // keeps its plain "5".
                Assert.EndsWith("$se_ttl: <color=orange>120 s</color>\n$se_health: <color=orange>5</color>", Tooltip(mead, "$se_ttl: <color=orange>120</color>\n$se_health: <color=orange>5</color>"));
                // A duration without a coloured number is left alone.
                Assert.EndsWith("$se_ttl: 120", Tooltip(plain, "$se_ttl: 120"));
            }
            finally
            {
                // Both effects are ScriptableObject instances, so they are destroyed by hand in
                // the finally.
                Object.Destroy(mead);
                Object.Destroy(plain);
            }
        }
    }
}
