/*
 * Checks that an inventory cell emptied by throwing a spear with the RecallWeapon effect stays
 * reserved. The test builds a three-by-one inventory holding the spear and some wood, sets up a
 * projectile carrying the spear, and then removes the spear from the bag. It expects later pickups
 * to skip the spear's cell. The previous local player is restored in the finally block, after
 * RecallRecovery.Forget runs.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RecallSlotsTests
    {
        [Fact]
        public void AThrownRecallWeaponKeepsItsCellFree()
        {
            // Reading the property is done only for its side effect; the value is discarded.
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = new GameObject("RecallThrower").AddComponent<Player>();
            GameObject bolt = new GameObject("SpearProjectile");
            try
            {
                Player.m_localPlayer = player;
                // Three columns by one row. With the spear in cell 0 and the wood in cell 1, only
                // cell 2 is really free, which is why the second pickup must fail.
                player.m_inventory = new Inventory("Inventory", null, 3, 1);
                // Builds an unstackable item (max stack 1) at column x, so no item can merge into
                // another's stack.
                ItemDrop.ItemData Item(string name, int x)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, 0) };
                    (item.m_shared.m_name, item.m_shared.m_maxStackSize) = (name, 1);
                    return item;
                }
                ItemDrop.ItemData spear = Item("$item_spear", 0);
                spear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(MagicEffectType.RecallWeapon, 1f) } });
                // The items go straight into the list from GetAllItems, so they sit at the columns
                // Item gave them.
                player.m_inventory.GetAllItems().AddRange(new[] { spear, Item("$item_wood", 1) });
                // The spear is thrown from the first cell and leaves the bag.
                Projectile projectile = bolt.AddComponent<Projectile>();
                projectile.m_spawnItem = spear;
                projectile.Setup(player, Vector3.forward, 0f, new HitData(), spear, null);
                player.m_inventory.RemoveItem(spear);
                // A stone picked up meanwhile goes to the third cell; a second finds no room.
                Assert.True(player.m_inventory.HaveEmptySlot());
                // The stone is built with column 0 yet is expected at (2, 0), because cell 0 is
                // held.
                Assert.True(player.m_inventory.AddItem(Item("$item_stone", 0)));
                Assert.Equal("$item_stone", player.m_inventory.GetItemAt(2, 0)?.m_shared.m_name);
                Assert.False(player.m_inventory.HaveEmptySlot());
                Assert.False(player.m_inventory.AddItem(Item("$item_flint", 0)));
                // Cell 0 is still empty, kept for the spear.
                Assert.Null(player.m_inventory.GetItemAt(0, 0));
            }
            finally
            {
                RecallRecovery.Forget();
                Object.Destroy(bolt);
                Object.Destroy(player.gameObject);
                Player.m_localPlayer = local;
            }
        }
    }
}
