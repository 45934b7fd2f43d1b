/*
 * Checks how ModifyArmor bonuses on magic armor combine. A piece that is not worn counts only its
 * own bonus, while each worn piece is scaled by the sum of all worn pieces' bonuses. A temporary
 * player with an 8×4 inventory holds both pieces.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TotalArmorTests
    {
        /// <summary>
        /// Builds an armor piece of the given type and base armor that carries one Magic-rarity
        /// ModifyArmor effect, given in percent (20 means +20%).
        /// </summary>
        private static ItemDrop.ItemData Armor(ItemDrop.ItemData.ItemType type, float armor, float modifyArmor)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_itemType, item.m_shared.m_armor) = (type, armor);
            item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Magic, Effects = { new MagicItemEffect(MagicEffectType.ModifyArmor, modifyArmor) } });
            return item;
        }

        [Fact]
        public void WornArmorTakesEveryWornPiecesArmorBonus()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = new GameObject("ArmoredPlayer").AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData chest = Armor(ItemDrop.ItemData.ItemType.Chest, 50f, 20f), helmet = Armor(ItemDrop.ItemData.ItemType.Helmet, 10f, 30f);
                // The pieces are put straight into the item list, so they are in the bag but not
                // equipped.
                player.m_inventory.GetAllItems().AddRange(new[] { chest, helmet });
                // Lying in the bag, each piece counts only its own bonus: 50 * 1.2.
                Assert.Equal(60f, chest.GetArmor(1, 0f), 3);
                // Worn together, the chest takes the sum of the worn bonuses: 50 * (1 + 0.2 + 0.3).
                player.EquipItem(chest);
                player.EquipItem(helmet);
                Assert.Equal(75f, chest.GetArmor(1, 0f), 3);
                // The helmet gets the same summed bonus: 10 × (1 + 0.2 + 0.3) = 15.
                Assert.Equal(15f, helmet.GetArmor(1, 0f), 3);
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Player.m_localPlayer = local;
            }
        }
    }
}
