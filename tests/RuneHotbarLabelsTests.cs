/*
 * Holds the shared rune helpers and checks the hotbar. RuneIcons builds a single-effect Epic rune,
 * attaches named UI children, and draws an inventory in a fresh InventoryGrid; the other test
 * files use it for their setup. The hotbar test puts a rune and wood in the local player's
 * inventory, draws that inventory, then runs HotkeyBar's private UpdateIcons. The first slot
 * should show a badge with code and count instead of the count text, and the second should keep
 * its count.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>A rune, and the inventory grid the game draws first, whose count label is the labels' font.</summary>
    internal static class RuneIcons
    {
        /// <summary>
        /// Builds a rune in column x of row 0 with a Tool type, the Epic runestone ammo type and a
        /// stack limit of 10, carrying one effect of the given type with value 10.
        /// </summary>
        internal static ItemDrop.ItemData Rune(string effectType, int stack, int x = 0)
        {
            ItemDrop.ItemData rune = new ItemDrop.ItemData { m_stack = stack, m_gridPos = new Vector2i(x, 0) };
            // The effect type follows the etched-rune prefix in the name.
            rune.m_shared.m_name = "$mod_epicloot_etched_rune " + effectType;
            rune.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            rune.m_shared.m_ammoType = "Epic|Runestone";
            rune.m_shared.m_maxStackSize = 10;
            rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effectType, 10) } });
            return rune;
        }

        /// <summary>
        /// Creates a child with a RectTransform under parent, with the given name, and returns the
        /// added component rather than the child object.
        /// </summary>
        internal static T Child<T>(GameObject parent, string name) where T : Component
        {
            GameObject child = new GameObject(name);
            child.AddComponent<RectTransform>();
            child.transform.SetParent(parent.transform);
            return child.AddComponent<T>();
        }

        /// <summary>
        /// The cell prefab is parented under the grid object, so destroying the returned grid also
        /// removes the prefab.
        /// </summary>
        internal static GameObject DrawInventory(Inventory inventory)
        {
            GameObject grid = new GameObject("grid"), prefab = new GameObject("cell");
            prefab.transform.SetParent(grid.transform);
            prefab.AddComponent<RectTransform>();
            InventoryElement cell = prefab.AddComponent<InventoryElement>();
            cell.m_icon = Child<Image>(prefab, "icon");
            cell.m_amount = Child<TextMeshProUGUI>(prefab, "amount");
            cell.m_durability = Child<GuiBar>(prefab, "durability");
            InventoryGrid inventoryGrid = grid.AddComponent<InventoryGrid>();
            inventoryGrid.m_elementPrefab = prefab;
            inventoryGrid.m_gridRoot = Child<RectTransform>(grid, "root");
            // No container and no player are passed, so the grid is drawn only from the given
            // inventory.
            inventoryGrid.UpdateInventory(inventory, null, null);
            return grid;
        }
    }

    public class RuneHotbarLabelsTests
    {
        [Fact]
        public void HotbarRuneSlotsShowTheRuneCodeAndCount()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["HotbarRuneTest"] = new MagicItemEffectDefinition { Type = "HotbarRuneTest", DisplayText = "+{0}% Frost Damage" };
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("HotbarPlayer").AddComponent<Player>();
            // A fresh 8 by 4 inventory holding only the two test items.
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            GameObject slot = new GameObject("slot"), bar = new GameObject("bar"), grid = null;
            try
            {
                RuneIcons.Child<Image>(slot, "icon");
                RuneIcons.Child<TextMeshProUGUI>(slot, "amount");
                bar.AddComponent<HotkeyBar>().m_elementPrefab = slot;
                // The rune sits at column 0 and the wood at column 1, matching the order of the
                // bar's children checked below.
                ItemDrop.ItemData rune = RuneIcons.Rune("HotbarRuneTest", 4), wood = new ItemDrop.ItemData { m_stack = 7, m_gridPos = new Vector2i(1, 0) };
                wood.m_shared.m_maxStackSize = 50;
                player.m_inventory.GetAllItems().Add(rune);
                player.m_inventory.GetAllItems().Add(wood);
                // Drawn before the hotbar update, so a grid count label exists for the badge.
                grid = RuneIcons.DrawInventory(player.m_inventory);

                // UpdateIcons is private, so reflection calls it with the player whose inventory
                // fills the bar.
                HarmonyLib.AccessTools.Method(typeof(HotkeyBar), "UpdateIcons").Invoke(bar.GetComponent<HotkeyBar>(), new object[] { player });

                Transform first = bar.transform.GetChild(0), second = bar.transform.GetChild(1);
                // The rune slot's own count text is turned off.
                Assert.False(first.Find("amount").GetComponent<TMP_Text>().enabled);
                // FD from Frost Damage, then the stack of 4.
                Assert.EndsWith("FD</color>\n4", first.Find("icon").GetComponent<RuneIconBadge>().Label.text);
                Assert.True(second.Find("amount").GetComponent<TMP_Text>().enabled);
                // The wood slot keeps its count and gets no badge.
                Assert.Null(second.Find("icon").GetComponent<RuneIconBadge>());
            }
            finally
            {
                Player.m_localPlayer = previous;
                MagicItemEffectDefinitions.AllDefinitions.Remove("HotbarRuneTest");
                // grid stays null if setup fails before the inventory is drawn, so each object is
                // checked before it is destroyed.
                foreach (GameObject made in new[] { slot, bar, grid, player.gameObject })
                    if (made) Object.Destroy(made);
            }
        }
    }
}
