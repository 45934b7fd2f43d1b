/*
 * Checks that syncing the indestructible effect turns durability back on for an item at zero
 * durability, so it can be repaired, while a whole item loses durability use.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BrokenIndestructibleItemsTests
    {
        /// <summary>
        /// Builds a one-handed weapon that uses durability and carries a legendary magic item with
        /// a single Indestructible effect.
        /// </summary>
        private static ItemDrop.ItemData Indestructible(string name, float durability)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_durability = durability };
            (item.m_shared.m_name, item.m_shared.m_useDurability, item.m_shared.m_itemType) = (name, true, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            MagicItem magic = new MagicItem { Rarity = ItemRarity.Legendary };
            magic.Effects.Add(new MagicItemEffect(MagicEffectType.Indestructible, 1f));
            item.SaveMagicItem(magic);
            return item;
        }

        [Fact]
        public void ABrokenIndestructibleItemGetsItsDurabilityBackSoItCanBeRepaired()
        {
            _ = StartedPlugin.Plugin;
            ItemDrop.ItemData broken = Indestructible("$BrokenSword", 0f), whole = Indestructible("$WholeSword", 50f);
            EpicLoot.MagicItemEffects.Indestructible.Sync(broken);
            EpicLoot.MagicItemEffects.Indestructible.Sync(whole);
            Assert.True(broken.m_shared.m_useDurability);
            // At 50 durability, the effect turns durability use off.
            Assert.False(whole.m_shared.m_useDurability);
        }
    }
}
