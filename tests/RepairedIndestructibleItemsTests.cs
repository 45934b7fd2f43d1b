/*
 * Checks that repairing an item with the Indestructible effect restores full durability and turns
 * durability use off. The item still records that it originally used durability. An item with
 * another effect is repaired with durability use left on. Both items start at zero durability in
 * the local player's inventory, and the test checks one item after each RepairOneItem call.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RepairedIndestructibleItemsTests
    {
        /// <summary>
        /// Builds a legendary one-handed weapon at zero durability that uses durability, carrying
        /// each listed effect at value 1.
        /// </summary>
        private static ItemDrop.ItemData Worn(string name, params string[] effects)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_durability = 0f };
            (item.m_shared.m_name, item.m_shared.m_useDurability, item.m_shared.m_itemType) = (name, true, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            MagicItem magic = new MagicItem { Rarity = ItemRarity.Legendary };
            foreach (string effect in effects)
                magic.Effects.Add(new MagicItemEffect(effect, 1f));
            item.SaveMagicItem(magic);
            return item;
        }

        [Fact]
        public void ARepairedIndestructibleItemNeverWearsOutAgain()
        {
            _ = StartedPlugin.Plugin;
            (Player local, InventoryGui shown) = (Player.m_localPlayer, InventoryGui.instance);
            GameObject body = new GameObject("RepairPlayer"), screen = new GameObject("RepairScreen");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData sword = Worn("$RepairSword", MagicEffectType.Indestructible), axe = Worn("$RepairAxe", MagicEffectType.ModifyDamage);
                player.m_inventory.AddItem(sword);
                player.m_inventory.AddItem(axe);
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                // After this first call only the sword is checked; the axe is checked after the
                // second call.
                gui.RepairOneItem();
                // Full durability with m_useDurability cleared, so the item no longer wears.
                Assert.Equal((100f, false), (sword.m_durability, sword.m_shared.m_useDurability));
                // The original setting is still recorded even though the shared flag was cleared.
                Assert.True(Indestructible.OriginallyUsesDurability(sword));
                gui.RepairOneItem();
                Assert.Equal((100f, true), (axe.m_durability, axe.m_shared.m_useDurability));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(screen);
                (Player.m_localPlayer, InventoryGui.instance) = (local, shown);
            }
        }
    }
}
