/*
 * Sorts a chest through SortModule.SortContainer, first by weight and then by translated name, and
 * checks both item order and grid placement. The chest holds a single sword of weight 3, 10 stone
 * of weight 2, and two wood stacks of 30 and 40 with weight 1 and a cap of 50. The sort criteria
 * is a shared config value, so its previous value is saved up front and written back in finally.
 * Items are read in row-then-column order, not in GetAllItems order.
 */
using System.Linq;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackSortingTests
    {
        /// <summary>
        /// maxStack defaults to 50. Only the sword passes 1.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, float weight, int stack, int maxStack = 50)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_name, item.m_shared.m_weight, item.m_shared.m_maxStackSize) = (name, weight, maxStack);
            return item;
        }

        [Fact]
        public void SortingAChestByWeightPutsTheHeaviestStackFirstAndMergesPartialStacks()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local, SortCriteriaEnum criteria) = (ZDOMan.instance, Player.m_localPlayer, QSSConfig.SortConfig.SortCriteria.Value);
            GameObject body = new GameObject("SortingPlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4]));
                chestBody.AddComponent<ZNetView>();
                Container container = chestBody.AddComponent<Container>();
                Inventory chest = container.GetInventory();
                ItemDrop.ItemData sword = Item("$item_sword_iron", 3f, 1, 1), stone = Item("$item_stone", 2f, 10), wood = Item("$item_wood", 1f, 30), moreWood = Item("$item_wood", 1f, 40);
                foreach (ItemDrop.ItemData item in new[] { sword, stone, wood, moreWood })
                    chest.AddItem(item);
                // Changes the global sort criteria that the finally block puts back.
                QSSConfig.SortConfig.SortCriteria.Value = SortCriteriaEnum.Weight;
                SortModule.SortContainer(container);
                // 30 + 40 wood become 50 and 20; stacks then go by their total weight: 50, 20 wood and 20 stone, 3.
                ItemDrop.ItemData[] sorted = chest.GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray();
                // Stack weights are 50×1 = 50, 10×2 = 20, 20×1 = 20 and 1×3 = 3. The stone is
                // expected before the 20 wood even though both weigh 20.
                Assert.Equal(new[] { ("$item_wood", 50), ("$item_stone", 10), ("$item_wood", 20), ("$item_sword_iron", 1) }, sorted.Select(item => (item.m_shared.m_name, item.m_stack)));
                // The three stacks fill row 0 from column 0, and the sword is expected at the
                // start of row 1 rather than after them.
                Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(1, 0), new Vector2i(2, 0), new Vector2i(0, 1) }, sorted.Select(item => item.m_gridPos));
                QSSConfig.SortConfig.SortCriteria.Value = SortCriteriaEnum.TranslatedName;
                SortModule.SortContainer(container);
                // By name, the two wood stacks come last, after stone and sword.
                Assert.Equal(new[] { "$item_stone", "$item_sword_iron", "$item_wood", "$item_wood" },
                    chest.GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).Select(item => item.m_shared.m_name));
            }
            finally
            {
                QSSConfig.SortConfig.SortCriteria.Value = criteria;
                Object.Destroy(body);
                Object.Destroy(chestBody);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
