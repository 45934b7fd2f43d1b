/*
 * Checks TemperPanel.CanTemper for an effect that can be tempered and for one with no definition.
 * Offered builds a Rare magic item with a single effect valued 3. It makes that item the selected
 * row, with a matching selected enchantment, and returns CanTemper. The registered
 * TemperButtonTest effect has a Rare range of 2 to 8 in steps of 1 and is offered.
 * UnrangedTemperEffect is never registered and is not offered. The test definition, the Rare costs
 * and the local player are restored at the end.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TemperingChanceButtonTests
    {
        [Fact]
        public void TheTemperButtonIsOffForAnEffectWithNoChance()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject screen = new GameObject("TemperButtonPanel"), me = new GameObject("TemperButtonPlayer");
            MagicItemEffectDefinitions.AllDefinitions["TemperButtonTest"] = new MagicItemEffectDefinition
            {
                Type = "TemperButtonTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Rare = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            TemperMan.costMap.TryGetValue(ItemRarity.Rare, out var costs);
            // Rare costs are replaced for the test with an empty list; the saved value goes back
            // in finally, or the key is removed if there was none.
            TemperMan.costMap[ItemRarity.Rare] = new();
            try
            {
                Player.m_localPlayer = me.AddComponent<Player>();
                TemperPanel panel = screen.AddComponent<TemperPanel>();
                bool Offered(string effect)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(effect, 3) } });
                    // A new enchantment element per call keeps the previous effect from carrying
                    // into the next check.
                    panel.selectedEnchantmentElement = new GameObject("TemperButtonEffect").AddComponent<EnchantmentElement>();
                    panel.selectedEnchantmentElement._effect = new MagicItemEffect(effect, 3);
                    panel.selectedEnchantmentElement.transform.SetParent(screen.transform);
                    ItemElement row = new GameObject("TemperButtonRow").AddComponent<ItemElement>();
                    row.transform.SetParent(screen.transform);
                    row._item = item;
                    panel.SetSelectedItem(row);
                    // CanTemper is read right after SetSelectedItem, with no temper started.
                    return panel.CanTemper();
                }
                // A value of 3 lies inside the 2 to 8 range with room to rise, so this effect can
                // be tempered.
                Assert.True(Offered("TemperButtonTest"));
                // An effect with no tempering range has no chance, so the button is off.
                Assert.False(Offered("UnrangedTemperEffect"));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("TemperButtonTest");
                if (costs == null) TemperMan.costMap.Remove(ItemRarity.Rare);
                else TemperMan.costMap[ItemRarity.Rare] = costs;
                Object.Destroy(screen);
                Object.Destroy(me);
                Player.m_localPlayer = previous;
            }
        }
    }
}
