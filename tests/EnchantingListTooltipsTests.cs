/*
 * Checks that EnchantingUIController.SetItemTooltip gives an item that cannot be magic the game's
 * own tooltip, and leaves a weapon's tooltip for EpicLoot to fill.
 */
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingListTooltipsTests
    {
        [Fact]
        public void ItemsThatCannotBeMagicGetTheGamesOwnTooltip()
        {
            _ = StartedPlugin.Plugin;
            GameObject holder = new GameObject("EnchantTooltip");
            try
            {
                UITooltip tooltip = holder.AddComponent<UITooltip>();
                ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = 3 };
                (wood.m_shared.m_name, wood.m_shared.m_itemType, wood.m_shared.m_description) = ("Wood", ItemDrop.ItemData.ItemType.Material, "Sturdy.");
                EnchantingUIController.SetItemTooltip(wood, tooltip);
                // For wood, the topic is the plain name and the text is exactly what
                // ItemData.GetTooltip returns.
                Assert.Equal(("Wood", wood.GetTooltip()), (tooltip.m_topic, tooltip.m_text));
                // A weapon keeps EpicLoot's tooltip.
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                (sword.m_shared.m_name, sword.m_shared.m_itemType) = ("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // The tooltip is cleared first, so the check below shows that the weapon call
                // wrote nothing.
                tooltip.Set("", "");
                EnchantingUIController.SetItemTooltip(sword, tooltip);
                Assert.Equal(("", ""), (tooltip.m_topic, tooltip.m_text));
            }
            finally
            {
                Object.Destroy(holder);
            }
        }
    }
}
