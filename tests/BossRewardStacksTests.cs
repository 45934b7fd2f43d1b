/*
 * Sets the item-stack configuration to pairs of item name and stack size and registers a wishbone,
 * a boar feast and a one-handed sword, each with a stack size of 1, in ObjectDB. It then checks
 * the stack sizes the items have once ObjectDB wakes. The wishbone and feast take 5 and 10, but
 * the sword stays at 1 although the configuration lists it at 5. An enchanted copy of the wishbone
 * drops back to 1 while the original keeps 5.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BossRewardStacksTests
    {
        [Fact]
        public void BossRewardsStackUntilOneIsEnchanted()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB previous = ObjectDB.instance;
            var sizes = ItemStacksItemWeights.ItemStacksItemWeights.itemStackSizes;
            GameObject world = new GameObject("RewardWorld");
            ItemDrop Prefab(string name, ItemDrop.ItemData.ItemType type)
            {
                ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
                drop.transform.SetParent(world.transform);
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize, drop.m_itemData.m_shared.m_itemType) = ("$item_" + name.ToLowerInvariant(), 1, type);
                return drop;
            }
            try
            {
                sizes.Value = "$item_wishbone:5,$item_feastboar:10,$item_rewardsword:5";
                ItemDrop wishbone = Prefab("Wishbone", ItemDrop.ItemData.ItemType.Utility), feast = Prefab("FeastBoar", ItemDrop.ItemData.ItemType.Material), sword = Prefab("RewardSword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // ObjectDB is added while the world is inactive so it wakes on activation with its
                // item list already filled.
                world.SetActive(false);
                world.AddComponent<ObjectDB>().m_items.AddRange(new[] { wishbone.gameObject, feast.gameObject, sword.gameObject });
                world.SetActive(true);
                // The wishbone and the feast take their configured stacks; a sword of one stays one.
                Assert.Equal((5, 10, 1), (wishbone.m_itemData.m_shared.m_maxStackSize, feast.m_itemData.m_shared.m_maxStackSize, sword.m_itemData.m_shared.m_maxStackSize));
                // An enchanted wishbone no longer stacks, while others still do.
                ItemDrop.ItemData enchanted = wishbone.m_itemData.Clone();
                enchanted.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare });
                Assert.Equal((1, 5), (enchanted.m_shared.m_maxStackSize, wishbone.m_itemData.m_shared.m_maxStackSize));
            }
            finally
            {
                // Clearing the configuration keeps these stack sizes out of later tests.
                sizes.Value = "";
                Object.Destroy(world);
                ObjectDB.instance = previous;
            }
        }
    }
}
