/*
 * Checks that a 50-slash hit through DamageArmorDurability lowers an equipped chest piece's
 * durability from 100 only when its shared data uses durability. Hit gives the player a fresh
 * inventory holding just that chest each time, so the two cases cannot affect each other.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ArmorDurabilityProtectionTests
    {
        private static float Hit(Player player, bool useDurability)
        {
            // m_equipped is set directly, so the chest counts as worn without an equip call.
            ItemDrop.ItemData chest = new ItemDrop.ItemData { m_equipped = true, m_durability = 100f };
            (chest.m_shared.m_itemType, chest.m_shared.m_useDurability) = (ItemDrop.ItemData.ItemType.Chest, useDurability);
            player.m_inventory = new Inventory("Armor", null, 4, 4);
            player.m_inventory.AddItem(chest);
            player.DamageArmorDurability(new HitData { m_damage = { m_slash = 50f } });
            return chest.m_durability;
        }

        [Fact]
        public void OnlyArmorThatUsesDurabilityWears()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("ArmoredPlayer").AddComponent<Player>();
            try
            {
                Assert.True(Hit(player, true) < 100f);
                Assert.Equal(100f, Hit(player, false));
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
