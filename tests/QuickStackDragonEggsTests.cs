using EpicLoot;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    // Quick Stack's dragon egg rule is carried by QuickStackSingleItems, which rewrites the same
    // stack-size check; the older QuickStackDragonEggs part is no longer started beside it.
    public class QuickStackDragonEggsTests
    {
        [Fact]
        public void ADragonEggJoinsAChestHoldingOneEvenWhenEnchanted()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("EggPlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                Inventory chest = QuickStackSingleItemsTests.PlayerAndChest(body, chestBody, out Player player);
                ItemDrop.ItemData Egg()
                {
                    ItemDrop.ItemData egg = new ItemDrop.ItemData();
                    (egg.m_shared.m_name, egg.m_shared.m_maxStackSize) = ("$item_dragonegg", 1);
                    return egg;
                }
                ItemDrop.ItemData magic = Egg();
                magic.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Magic });
                player.m_inventory.AddItem(magic);
                // With no egg in the chest, the egg stays carried.
                QuickStackModule.DoQuickStack(player);
                Assert.Equal(new[] { magic }, player.m_inventory.GetAllItems());
                // Once the chest holds one, the egg joins it, magic or not.
                chest.AddItem(Egg());
                QuickStackModule.DoQuickStack(player);
                Assert.Empty(player.m_inventory.GetAllItems());
                Assert.Equal(2, chest.CountItems("$item_dragonegg"));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(chestBody);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
