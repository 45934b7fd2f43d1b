/*
 * Checks that ModifyDamage.GetDamageWithMagicEffects counts a weapon's own ModifyDamage effect
 * when the local player only carries it, as though it were held. HandOverride.Active must be null
 * afterwards. With no local player, the weapon's magic is not added. The player's effect cache is
 * reset and the previous local player restored in finally.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WeaponTooltipTests
    {
        /// <summary>
        /// Makes a rare item of the given type with one ModifyDamage effect of the given value,
        /// saved onto the item as its magic item data.
        /// </summary>
        private static ItemDrop.ItemData Weapon(ItemDrop.ItemData.ItemType type, float modifyDamage)
        {
            ItemDrop.ItemData weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_name = "$item_weapon_" + type;
            weapon.m_shared.m_itemType = type;
            weapon.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(MagicEffectType.ModifyDamage, modifyDamage) } });
            return weapon;
        }

        [Fact]
        public void AnUnequippedWeaponsDamageCountsItsOwnMagicAsIfHeld()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("TooltipPlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            try
            {
                ItemDrop.ItemData sword = Weapon(ItemDrop.ItemData.ItemType.OneHandedWeapon, 20), bow = Weapon(ItemDrop.ItemData.ItemType.Bow, 50);
                // Both weapons go straight into the inventory's item list, and neither is
                // equipped.
                player.m_inventory.GetAllItems().Add(sword);
                player.m_inventory.GetAllItems().Add(bow);
                HitData.DamageTypes damage = new HitData.DamageTypes { m_slash = 10 };

                // 10 slash raised by the sword's 20 gives 12, and the bow's 50 gives 15.
                Assert.Equal(12f, ModifyDamage.GetDamageWithMagicEffects(damage, sword).m_slash, 3);
                Assert.Equal(15f, ModifyDamage.GetDamageWithMagicEffects(damage, bow).m_slash, 3);
                Assert.Null(HandOverride.Active);

                // With no local player, the same sword's damage comes back at its base 10.
                Player.m_localPlayer = null;
                Assert.Equal(10f, ModifyDamage.GetDamageWithMagicEffects(damage, sword).m_slash, 3);
            }
            finally
            {
                Player.m_localPlayer = previous;
                EquipmentEffectCache.Reset(player);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
