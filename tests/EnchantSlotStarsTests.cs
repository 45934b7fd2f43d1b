/*
 * Checks that an inventory slot shows stars for the best enchant tier among its item's effects,
 * through a child label named enchant-stars. A small MonoBehaviour calls EpicLoot's
 * API.ApplyMagicItemBackground for a list of slots on each Update. Stepping frames therefore
 * drives the label's creation, its text and its hiding. The test registers two effect definitions
 * and gives each slot an epic leg item with one effect or none. The finally block removes the
 * definitions and the objects.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantSlotStarsTests
    {
        // The inventory screen, which draws each slot's background in every frame's update.
        private sealed class InventoryScreen : MonoBehaviour
        {
            /// <summary>
            /// Each entry holds a slot, the item drawn in it, and whether that slot is in the
            /// inventory grid.
            /// </summary>
            internal (GameObject Slot, ItemDrop.ItemData Item, bool Grid)[] Slots = { };

            private void Update()
            {
                foreach ((GameObject slot, ItemDrop.ItemData item, bool grid) in Slots) API.ApplyMagicItemBackground(slot, item, grid);
            }
        }

        private static GameObject Slot()
        {
            GameObject slot = new GameObject("StarSlot"), amount = new GameObject("amount");
            amount.AddComponent<RectTransform>();
            amount.transform.SetParent(slot.transform);
            slot.AddComponent<RectTransform>();
            slot.AddComponent<InventoryElement>().m_amount = amount.AddComponent<TextMeshProUGUI>();
            return slot;
        }

        private static ItemDrop.ItemData Item(string effect)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Legs;
            // A null effect leaves the item with no magic data saved.
            if (effect != null) item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effect, 1) } });
            return item;
        }

        [Fact]
        public void InventorySlotShowsTheItemsBestEnchantTier()
        {
            _ = StartedPlugin.Plugin;
            GameObject starred = Slot(), plain = Slot(), screen = new GameObject("StarScreen");
            foreach (string type in new[] { "DoubleJump", "ModifyArmor" })
                MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type };
            try
            {
                InventoryScreen inventory = screen.AddComponent<InventoryScreen>();
                // plain is drawn twice in each frame, first with a ModifyArmor item and then with
                // a non-magic item, and it must end with no label component.
                inventory.Slots = new[] { (starred, Item("DoubleJump"), true), (plain, Item("ModifyArmor"), true), (plain, Item(null), true) };
                Frames.Step();
                Frames.Step();
                TMP_Text stars = starred.transform.Find("valheim.epiclootprogressionfix.enchant-stars").GetComponent<TMP_Text>();
                // One DoubleJump effect on an epic item shows as two stars.
                Assert.Equal("**", stars.text);
                Assert.Null(plain.GetComponent<EnchantSlotStarLabel>());
                // A slot outside the inventory grid gets no stars, and a label unasked in a frame hides.
                inventory.Slots = new[] { (plain, Item("DoubleJump"), false) };
                // starred is not drawn in this frame, and plain is drawn outside the grid.
                Frames.Step();
                Assert.Null(plain.GetComponent<EnchantSlotStarLabel>());
                // The unasked label is deactivated but kept, so the same text object can show
                // again later.
                Assert.False(stars.gameObject.activeSelf);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("DoubleJump");
                MagicItemEffectDefinitions.AllDefinitions.Remove("ModifyArmor");
                Object.Destroy(screen);
                Object.Destroy(starred);
                Object.Destroy(plain);
            }
        }
    }
}
