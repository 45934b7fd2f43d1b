/*
 * Checks the shard slot gift item, whose prefab is named ShardSlotChisel.PrefabName. Its
 * description and tooltip hint give the number of slots its rarity adds. It may be applied to any
 * magic item but not to a mundane one. It yields no sacrifice products, while other items keep
 * theirs. Item builds an item of a given rarity, and Tooltip gathers its tooltip text.
 */
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.ShardStones;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GiftSacrificeTests
    {
        private static ItemDrop.ItemData Item(GameObject prefab, ItemRarity rarity)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = prefab };
            // The shared name is "$" plus the prefab name, the same key the sacrifice entries are
            // stored and later removed by.
            item.m_shared.m_name = "$" + prefab.name;
            item.SaveMagicItem(new MagicItem { Rarity = rarity });
            return item;
        }

        private static string Tooltip(ItemDrop.ItemData item) => new TooltipGatherer(item).Gather().Text;

        [Fact]
        public void GiftAddsSlotsToAnyMagicItemSaysHowManyAndIsNoSacrifice()
        {
            _ = StartedPlugin.Plugin;
            GameObject gift = new GameObject(ShardSlotChisel.PrefabName), stone = new GameObject("GiftTestStone");
            try
            {
                ItemDrop.ItemData magicGift = Item(gift, ItemRarity.Magic), rareGift = Item(gift, ItemRarity.Rare), other = Item(stone, ItemRarity.Rare);
                // Description and tooltip hint name the slots the gift's rarity adds; an item that opens no socket has no hint.
                Assert.Equal("An extremely powerful artifact, said to embed a shard slot into any magic item.", magicGift.GetDescription());
                // A rare gift's hint names 2 slots, where the magic gift's description speaks of a
                // single slot.
                Assert.EndsWith("\n<color=yellow><b>Drag onto a magic item to add 2 shard slots</b></color>\n", Tooltip(rareGift));
                // The stone's tooltip is only its decorated name and a newline, with no hint line.
                Assert.Equal(other.GetDecoratedName() + "\n", Tooltip(other));
                Assert.DoesNotContain("shard slot", other.GetDescription());
                // A magic gift applies to an epic item; a mundane target is still refused.
                Assert.True(ShardSlotChisel.CanApply(magicGift, Item(stone, ItemRarity.Epic), out string error), error);
                // A bare ItemData has no magic item saved, so it is refused with the notmagic key.
                Assert.False(ShardSlotChisel.CanApply(magicGift, new ItemDrop.ItemData(), out error));
                Assert.Equal("$mod_epicloot_slotchisel_notmagic", error);
                // The gift yields no sacrifice products; other items keep theirs.
                EnchantCostsHelper.SacrificeProducts[magicGift.m_shared.m_name] = new() { new ItemAmountConfig { Item = "DustMagic", Amount = 5 } };
                EnchantCostsHelper.SacrificeProducts[other.m_shared.m_name] = new() { new ItemAmountConfig { Item = "DustRare", Amount = 1 } };
                Assert.Null(EnchantCostsHelper.GetSacrificeProducts(magicGift));
                Assert.Equal("DustRare", Assert.Single(EnchantCostsHelper.GetSacrificeProducts(other)).Item);
            }
            finally
            {
                // Removed by the same "$"-prefixed keys, since the table is static and outlives
                // this test.
                EnchantCostsHelper.SacrificeProducts.Remove("$" + gift.name);
                EnchantCostsHelper.SacrificeProducts.Remove("$" + stone.name);
                Object.Destroy(gift);
                Object.Destroy(stone);
            }
        }
    }
}
