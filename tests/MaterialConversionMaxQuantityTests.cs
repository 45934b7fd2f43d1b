using System;
using System.Linq;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class MaterialConversionMaxQuantityTests
    {
        private static InventoryItemListElement Iron(int stack)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_name, item.m_shared.m_maxStackSize) = ("$item_iron", 100);
            return new InventoryItemListElement { Item = item };
        }

        [Fact]
        public void CtrlClickSelectsTheConversionsTheLeftoverMaterialsCoverAndAgainClearsThem()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("ConversionPlayer"), panelObject = new GameObject("ConvertUI");
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem(Iron(25).Item);
                ConvertUI panel = panelObject.AddComponent<ConvertUI>();
                panel.AvailableItems = panelObject.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ListContainer = new GameObject("List").AddComponent<RectTransform>();
                panel.AvailableItems.ListContainer.SetParent(panelObject.transform);
                // Opening the panel lets several recipes hold quantities at once.
                panel.OnEnable();
                Assert.True(panel.AvailableItems.Multiselect);
                // Two recipes that take 4 and 5 iron a conversion.
                panel.AvailableItems.SetItems(new[] { 4, 5 }.Select(cost => new ConversionRecipeUnity { Product = Iron(1), Cost = { Iron(cost) } }));
                MultiSelectItemListElement[] rows = panel.AvailableItems.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>();
                // A plain click picks one conversion of the second recipe, which holds 5 iron.
                rows[1].OnClicked();
                Input.Held.Add(KeyCode.LeftControl);
                // With 20 iron left, a Ctrl-click on the first picks 5; a second Ctrl-click clears it.
                rows[0].OnClicked();
                Assert.Equal((5, 1), (rows[0].GetSelectedQuantity(), rows[1].GetSelectedQuantity()));
                rows[0].OnClicked();
                Assert.Equal(0, rows[0].GetSelectedQuantity());
                // With no other selection, the second recipe can take all 25 iron.
                rows[1].OnClicked();
                Assert.Equal(5, rows[1].GetSelectedQuantity());
            }
            finally
            {
                Input.Held.Remove(KeyCode.LeftControl);
                Object.Destroy(panelObject);
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
