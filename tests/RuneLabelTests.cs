/*
 * Checks two rune behaviours. A rune's description lists the gear requirements of its enchantment,
 * and an inventory cell shows the rune's code and count on a badge instead of the slot count.
 * Private helpers build a rune, register an effect definition with optional requirements, and add
 * UI children named after their type. Each test removes its definitions, and restores the
 * ShowEffectDetails flag, in finally.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneLabelTests
    {
        /// <summary>
        /// Same as RuneIcons.Rune but with no column argument, so the rune stays at the default
        /// grid position.
        /// </summary>
        private static ItemDrop.ItemData Rune(string effectType, int stack)
        {
            ItemDrop.ItemData rune = new ItemDrop.ItemData { m_stack = stack };
            rune.m_shared.m_name = "$mod_epicloot_etched_rune " + effectType;
            rune.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            rune.m_shared.m_ammoType = "Epic|Runestone";
            rune.m_shared.m_maxStackSize = 10;
            rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effectType, 10) } });
            return rune;
        }

        /// <summary>
        /// Writing by type into AllDefinitions replaces any existing definition of that type.
        /// </summary>
        private static void Define(string type, string text, MagicItemEffectRequirements requirements = null) =>
            MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type, DisplayText = text, Requirements = requirements };

        /// <summary>
        /// Each child is named after its component type, not by the caller.
        /// </summary>
        private static T Child<T>(GameObject parent) where T : Component
        {
            GameObject child = new GameObject(typeof(T).Name);
            child.AddComponent<RectTransform>();
            child.transform.SetParent(parent.transform);
            return child.AddComponent<T>();
        }

        [Fact]
        public void RuneDescriptionListsTheGearItsEnchantmentFits()
        {
            _ = StartedPlugin.Plugin;
            // RuneFitsOther is left undefined; only the needed effect gets a definition below.
            Define("RuneFitsTest", "+{0}% Frost Bite", new MagicItemEffectRequirements { AllowedRarities = { ItemRarity.Epic }, MustHaveEffectTypes = { "RuneFitsNeeded" }, ExclusiveEffectTypes = { "RuneFitsOther" } });
            Define("RuneFitsNeeded", "Frost Aura");
            bool details = MagicItem.ShowEffectDetails;
            try
            {
                ItemDrop.ItemData rune = Rune("RuneFitsTest", 1);
                // By default only the rarity and needed-effect lines follow the header, and the
                // needed effect is shown by its display text, Frost Aura.
                Assert.EndsWith("\n\nFits gear this enchantment can roll on.\nOnly on Epic gear.\nNeeds Frost Aura.", rune.GetDescription());
                // The global flag is changed here and restored in finally, so other tests see the
                // old value.
                MagicItem.ShowEffectDetails = true;
                // With details on, the exclusive effect is listed by its raw type name, which has
                // no definition here, and a once-per-item line follows.
                Assert.EndsWith("\nNeeds Frost Aura.\nNot with RuneFitsOther.\nOnly once on an item.", rune.GetDescription());
            }
            finally
            {
                MagicItem.ShowEffectDetails = details;
                MagicItemEffectDefinitions.AllDefinitions.Remove("RuneFitsTest");
                MagicItemEffectDefinitions.AllDefinitions.Remove("RuneFitsNeeded");
            }
        }

        [Fact]
        public void InventoryRuneIconShowsItsCodeAndCountInsteadOfTheSlotCount()
        {
            _ = StartedPlugin.Plugin;
            Define("RuneCodeTest", "+{0}% Physical Damage");
            GameObject prefab = new GameObject("cell");
            GameObject grid = new GameObject("grid");
            try
            {
                prefab.AddComponent<RectTransform>();
                InventoryElement cell = prefab.AddComponent<InventoryElement>();
                cell.m_icon = Child<Image>(prefab);
                cell.m_amount = Child<TextMeshProUGUI>(prefab);
                cell.m_durability = Child<GuiBar>(prefab);
                InventoryGrid inventoryGrid = grid.AddComponent<InventoryGrid>();
                inventoryGrid.m_elementPrefab = prefab;
                inventoryGrid.m_gridRoot = Child<RectTransform>(grid);
                Inventory inventory = new Inventory("bag", null, 2, 1);
                ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = 5, m_gridPos = new Vector2i(1, 0) };
                wood.m_shared.m_maxStackSize = 50;
                ItemDrop.ItemData rune = Rune("RuneCodeTest", 3);
                inventory.GetAllItems().Add(rune);
                inventory.GetAllItems().Add(wood);

                // No container and no player are passed; only the inventory is drawn.
                inventoryGrid.UpdateInventory(inventory, null, null);

                InventoryElement[] cells = grid.GetComponentsInChildren<InventoryElement>();
                Assert.False(cells[0].m_amount.enabled);
                // The whole label is compared: PD from Physical Damage, a line break, then the
                // stack of 3.
                Assert.Equal("PD\n3", cells[0].m_icon.GetComponent<RuneIconBadge>().Label.text);
                Assert.True(cells[1].m_amount.enabled);
                Assert.Null(cells[1].m_icon.GetComponent<RuneIconBadge>());
            }
            finally
            {
                Object.Destroy(grid);
                // The prefab is not parented under the grid here, so it is destroyed separately.
                Object.Destroy(prefab);
                MagicItemEffectDefinitions.AllDefinitions.Remove("RuneCodeTest");
            }
        }
    }
}
