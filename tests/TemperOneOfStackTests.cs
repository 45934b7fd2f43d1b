/*
 * Checks that starting a temper on a stacked magic item tempers one item, and how the rest of the
 * stack is handled. A test effect definition and an empty Rare cost list are registered. A
 * TemperPanel gets a row prefab, a list root and a selected enchantment. Temper fills a one-row
 * inventory of the given width with a stack of three rings, selects it and calls OnStartTemper.
 * With four slots, one ring is split into the selected row and the other two stay listed under the
 * root. With one slot the stack stays whole. All shared state is restored afterwards.
 */
using EpicLoot;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TemperOneOfStackTests
    {
        [Fact]
        public void TemperingAStackTempersOneItemAndListsTheRestOnlyWithRoomInTheBag()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject screen = new GameObject("TemperStackPanel"), me = new GameObject("TemperStackPlayer"), prefab = new GameObject("TemperStackRow");
            MagicItemEffectDefinitions.AllDefinitions["TemperStackTest"] = new MagicItemEffectDefinition
            {
                Type = "TemperStackTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Rare = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            // Any existing Rare costs are saved; in finally they are put back, or the key is
            // removed if there were none.
            TemperMan.costMap.TryGetValue(ItemRarity.Rare, out var costs);
            TemperMan.costMap[ItemRarity.Rare] = new();
            // ItemElement.elements is a shared static list; its count here marks where rows added
            // by this test begin, so only those are removed at the end.
            int listed = ItemElement.elements.Count;
            try
            {
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                // The prefab is deactivated before its components are added, so its ItemElement
                // and Button never get an Awake call as a live row.
                prefab.SetActive(false);
                prefab.AddComponent<ItemElement>().button = prefab.AddComponent<Button>();
                TemperPanel panel = screen.AddComponent<TemperPanel>();
                (panel.itemListPrefab, panel.itemListRoot) = (prefab, new GameObject("TemperStackList").AddComponent<RectTransform>());
                panel.itemListRoot.SetParent(screen.transform);
                panel.selectedEnchantmentElement = new GameObject("TemperStackEffect").AddComponent<EnchantmentElement>();
                panel.selectedEnchantmentElement.transform.SetParent(screen.transform);
                panel.selectedEnchantmentElement._effect = new MagicItemEffect("TemperStackTest", 3);
                ItemDrop.ItemData Temper(int width)
                {
                    // Each call makes a new inventory `width` slots wide and one row high, so a
                    // width of 1 has no free slot once the stack is in.
                    player.m_inventory = new Inventory("Inventory", null, width, 1);
                    ItemDrop.ItemData stack = new ItemDrop.ItemData { m_stack = 3, m_shared = { m_name = "$item_ring", m_maxStackSize = 10 } };
                    stack.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("TemperStackTest", 3) } });
                    player.m_inventory.AddItem(stack);
                    ItemElement row = new GameObject("TemperStackSelected").AddComponent<ItemElement>();
                    row.transform.SetParent(screen.transform);
                    row._item = stack;
                    panel.SetSelectedItem(row);
                    panel.OnStartTemper();
                    return stack;
                }
                // With a free slot one item is split off and tempered; the rest of the stack gets a row of its own.
                ItemDrop.ItemData split = Temper(4);
                // 3 rings with 1 tempered: the original stack object keeps 2, and the selected row
                // now holds a separate one-item stack.
                Assert.Equal(2, split.m_stack);
                Assert.Equal(1, panel.selectedItemElement._item.m_stack);
                Assert.Equal(2, player.m_inventory.GetAllItems().Count);
                // The row under the list root holds the remaining stack, which is the same object
                // returned as split.
                Assert.Same(split, panel.itemListRoot.GetComponentInChildren<ItemElement>()._item);
                // A full bag leaves the stack whole.
                ItemDrop.ItemData whole = Temper(1);
                Assert.Equal(3, whole.m_stack);
                // With no room to split, the selected row still refers to the original three-item
                // stack.
                Assert.Same(whole, panel.selectedItemElement._item);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("TemperStackTest");
                if (costs == null) TemperMan.costMap.Remove(ItemRarity.Rare);
                else TemperMan.costMap[ItemRarity.Rare] = costs;
                // Only the rows appended since `listed` was recorded are taken out of the shared
                // list.
                ItemElement.elements.RemoveRange(listed, ItemElement.elements.Count - listed);
                foreach (GameObject gameObject in new[] { screen, me, prefab }) Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
