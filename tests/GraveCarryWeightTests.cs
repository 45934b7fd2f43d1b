/*
 * Checks when a grave counts as fitting the local player if carry weight enchantments return from
 * it. A returning chest's +50 lets 310 weight fit a 300 limit. A returning chest that replaces a
 * worn +45 chest adds only the difference. A returning belt that must go to the bag adds nothing.
 * Item builds single-stack items, and Grave builds a game, a local player and a tombstone. ZDOMan,
 * the session id, the game and the local player are put back afterwards.
 */
using HarmonyLib;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GraveCarryWeightTests
    {
        internal static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float weight, float carry = 0f)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_name, item.m_shared.m_itemType, item.m_shared.m_weight, item.m_shared.m_maxStackSize) = (name, type, weight, 1);
            // Only a positive carry value makes the item a rare magic item; otherwise it stays
            // mundane.
            if (carry > 0f)
                item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(MagicEffectType.AddCarryWeight, carry) } });
            return item;
        }

        // A world with a local player of 8 by 6 cells (4 bag rows over the equipment and quick-slot rows) and the player's grave.
        internal static (Player, TombStone) Grave(GameObject world)
        {
            // Made before the grave object, which carries a ZNetView.
            new ZDOMan(64);
            Game game = world.AddComponent<Game>();
            Player player = Player.m_localPlayer = world.AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 6);
            GameObject graveObject = new GameObject("Grave", typeof(ZNetView));
            graveObject.transform.SetParent(world.transform);
            graveObject.AddComponent<Container>();
            TombStone grave = graveObject.AddComponent<TombStone>();
            // The owner id is the game profile's player id, so the grave is tied to the profile of
            // the game made here.
            grave.Setup("Grave owner", game.GetPlayerProfile().GetPlayerID());
            return (player, grave);
        }

        [Fact]
        public void ReturningCarryEnchantmentsCountWhenTheGraveFits()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, long session, Game previousGame, Player local) = (ZDOMan.instance, ZDOMan.GetSessionID(), Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("GraveWorld");
            try
            {
                (Player player, TombStone grave) = Grave(world);
                Inventory carried = player.GetInventory(), kept = grave.GetComponent<Container>().GetInventory();
                ItemDrop.ItemData stone = Item("$item_stone", ItemDrop.ItemData.ItemType.Material, 270f);
                carried.AddItem(stone);
                // The chest goes into the grave at cell 0,0.
                kept.AddItem(Item("$item_chest_padded", ItemDrop.ItemData.ItemType.Chest, 40f, 50f), 1, 0, 0);
                // 270 carried and 40 in the grave fit 300 only with the chest's +50 that comes back.
                Assert.True(grave.EasyFitInInventory(player));
                // The limit still reads 300 after the check, so the +50 counted toward the fit
                // without being applied to the player.
                Assert.Equal(300f, player.m_maxCarryWeight);
                // Wearing a +45 chest that the returning one replaces leaves only +5 (260 + 10 worn + 40 > 305).
                stone.m_shared.m_weight = 260f;
                ItemDrop.ItemData worn = Item("$item_chest_other", ItemDrop.ItemData.ItemType.Chest, 10f, 45f);
                carried.AddItem(worn);
                player.EquipItem(worn);
                Assert.False(grave.EasyFitInInventory(player));
                // A returning belt that goes to the bag, its slot being taken, counts nothing.
                player.UnequipItem(worn);
                carried.RemoveItem(worn);
                stone.m_shared.m_weight = 270f;
                // The chest at 0,0 is swapped for a belt carrying the same +50.
                kept.RemoveItem(kept.GetItemAt(0, 0));
                kept.AddItem(Item("$item_belt", ItemDrop.ItemData.ItemType.Utility, 40f, 50f), 1, 0, 0);
                // Cell 4,4 lies in row 4, below the four bag rows described above Grave, so this
                // belt takes the spot the returning belt would need.
                carried.AddItem(Item("$item_belt_worn", ItemDrop.ItemData.ItemType.Utility, 0f), 1, 4, 4);
                // 270 carried plus the belt's 40 is 310, over 300 with nothing added.
                Assert.False(grave.EasyFitInInventory(player));
                Assert.Equal(300f, player.m_maxCarryWeight);
            }
            finally
            {
                Object.Destroy(world);
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZDOMan.instance, Game.instance, Player.m_localPlayer) = (objects, previousGame, local);
            }
        }
    }
}
