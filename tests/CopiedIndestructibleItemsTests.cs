/*
 * Checks that an indestructible item still reports that it was durable after a copy is taken out
 * of a chest and after a deep clone. The shared helper builds the chest with the sword, and
 * Indestructible.Sync turns m_useDurability off. OriginallyUsesDurability still reports the
 * earlier flag.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CopiedIndestructibleItemsTests
    {
        // A chest in the world holding an indestructible sword whose durability EpicLoot has set aside.
        internal static (Container, ItemDrop.ItemData) ChestWithIndestructibleSword(GameObject holder)
        {
            // This replaces ZDOMan.instance, so a caller must save and restore it, as the test
            // below does.
            new ZDOMan(64);
            holder.AddComponent<ZNetView>();
            Container chest = holder.AddComponent<Container>();
            ItemDrop.ItemData sword = new ItemDrop.ItemData { m_shared = { m_name = "$item_keptsword", m_useDurability = true, m_itemType = ItemDrop.ItemData.ItemType.Helmet } };
            // The Indestructible effect is saved on the item, and Sync then clears its
            // m_useDurability.
            sword.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.Indestructible, 1f) } });
            Indestructible.Sync(sword);
            chest.GetInventory().AddItem(sword);
            return (chest, sword);
        }

        [Fact]
        public void ACopyTakenFromAChestStillKnowsItsDurability()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject holder = new GameObject("KeptChest");
            try
            {
                (Container chest, ItemDrop.ItemData sword) = ChestWithIndestructibleSword(holder);
                Inventory bag = new Inventory("Bag", null, 4, 2);
                Assert.False(sword.m_shared.m_useDurability);
                // The item moves into the bag at slot (1, 1), with ZDOID.None as the sender.
                ContainerHandler.RemoveItemFromChest(chest, sword, bag, new Vector2i(1, 1), ZDOID.None);
                ItemDrop.ItemData copy = bag.GetItemAt(1, 1);
                // The copy came with its own shared data; synced, it still counts as a durable sword.
                Assert.NotSame(sword.m_shared, copy.m_shared);
                Indestructible.Sync(copy);
                Assert.True(Indestructible.OriginallyUsesDurability(copy));
                Assert.False(copy.m_shared.m_useDurability);
                // So does a copy of that copy.
                ItemDrop.ItemData again = InventoryHelper.CloneDeeper(copy);
                Indestructible.Sync(again);
                Assert.True(Indestructible.OriginallyUsesDurability(again));
            }
            finally
            {
                Object.Destroy(holder);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
