/*
 * Checks that a bag caps the stack size of runes as they enter it, using the plugin's rune-stack
 * setting as it stands at each add or check. Items without the rune ammo type keep their own stack
 * size. The setting is put back in the finally block, so later tests see its starting value.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneStacksTests
    {
        /// <summary>
        /// Builds a rune-like item: a tool with the runestone ammo type and a saved rare magic item
        /// carrying one test effect. maxStack defaults to one, so any change made by the cap is
        /// visible.
        /// </summary>
        private static ItemDrop.ItemData Rune(string name, int maxStack = 1)
        {
            ItemDrop.ItemData rune = new ItemDrop.ItemData();
            (rune.m_shared.m_name, rune.m_shared.m_itemType, rune.m_shared.m_ammoType, rune.m_shared.m_maxStackSize) = (name, ItemDrop.ItemData.ItemType.Tool, "Epic|Runestone", maxStack);
            rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("RuneStackTestEffect", 5f) } });
            return rune;
        }

        [Fact]
        public void RunesAddedToABagStackUpToTheSetting()
        {
            _ = StartedPlugin.Plugin;
            int size = Plugin.RuneStackSize.Value;
            try
            {
                Inventory bag = new Inventory("Inventory", null, 4, 1);
                // A carved rune that held one a cell is capped at the setting when it comes in.
                ItemDrop.ItemData rune = Rune("$mod_epicloot_etched_rune RuneStackTestEffect");
                Assert.True(bag.AddItem(rune));
                Assert.Equal(size, rune.m_shared.m_maxStackSize);
                // Changing the setting between calls shows that the cap is read again on
                // CanAddItem rather than fixed at the first add.
                Plugin.RuneStackSize.Value = 5;
                ItemDrop.ItemData other = Rune("$mod_epicloot_etched_rune RuneStackTestEffect");
                Assert.True(bag.CanAddItem(other, 1));
                Assert.Equal(5, other.m_shared.m_maxStackSize);
                // Anything else keeps its own stack size.
                ItemDrop.ItemData stone = Rune("$item_stone", 30);
                // Clearing the ammo type is what stops this item from counting as a rune here.
                stone.m_shared.m_ammoType = "";
                bag.AddItem(stone);
                Assert.Equal(30, stone.m_shared.m_maxStackSize);
            }
            finally
            {
                Plugin.RuneStackSize.Value = size;
            }
        }
    }
}
