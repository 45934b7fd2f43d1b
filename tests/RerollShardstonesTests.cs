/*
 * Tests the augment choice dialog. Choosing a new effect for a slot applies only when the item is
 * in the local player's inventory. When the new effect clashes with a socketed stone, the stone
 * leaves the item and returns as an inventory item. A choice the stone can sit beside leaves it
 * socketed. A failed choice keeps the dialog open, while OnClose still closes it. Effect
 * definitions come from SocketConflictsTests.Define and are removed from the shared table in the
 * finally block.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RerollShardstonesTests
    {
        [Fact]
        public void ARerolledEffectGivesBackTheStonesThatNoLongerFit()
        {
            _ = StartedPlugin.Plugin;
            SocketConflictsTests.Define("RerollOld");
            SocketConflictsTests.Define("RerollClash");
            // The stone is defined against RerollClash, so choosing that effect later evicts it,
            // while RerollOld lets it stay.
            SocketConflictsTests.Define("RerollStone", "RerollClash");
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("RerollPlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            AugmentChoiceDialog dialog = new GameObject("AugmentChoice").AddComponent<AugmentChoiceDialog>();
            try
            {
                ItemDrop.ItemData gear = new ItemDrop.ItemData();
                // Two sockets with one filled by RerollStone; RerollOld sits in slot 0, the slot
                // the dialog is shown for.
                gear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SocketCount = 2, Effects = { new MagicItemEffect("RerollOld", 1) },
                    Sockets = { new SocketedEffect(new MagicItemEffect("RerollStone", 2), "", ItemRarity.Rare) } });
                // The augment table's own completion: the chosen effect takes the slot.
                void Augment(ItemDrop.ItemData item, int index, MagicItemEffect effect)
                {
                    MagicItem magic = item.GetMagicItem();
                    magic.Effects[index] = effect;
                    item.SaveMagicItem(magic);
                }

                // Not in the inventory: nothing changes and the dialog stays open for another choice.
                dialog.Show(gear, 0, Augment);
                // The gear is not in the inventory yet, so this choice is expected to be rejected.
                dialog.OnEffectSelected(new MagicItemEffect("RerollClash", 3));
                Assert.True(dialog.gameObject.activeSelf);
                Assert.Equal("RerollOld", gear.GetMagicItem().Effects[0].EffectType);

                player.m_inventory.AddItem(gear);
                dialog.OnEffectSelected(new MagicItemEffect("RerollClash", 3));
                // A successful choice closes the dialog.
                Assert.False(dialog.gameObject.activeSelf);
                Assert.Equal("RerollClash", gear.GetMagicItem().Effects[0].EffectType);
                // The clashing stone has left its socket...
                Assert.Empty(gear.GetMagicItem().Sockets);
                // ...and is back in the inventory as an item whose first effect is RerollStone.
                Assert.Contains(player.m_inventory.GetAllItems(), item => item.GetMagicItem()?.Effects.FirstOrDefault()?.EffectType == "RerollStone");

                // An effect the stones fit beside keeps them in place.
                gear.GetMagicItem().Sockets.Add(new SocketedEffect(new MagicItemEffect("RerollStone", 2), "", ItemRarity.Rare));
                // The dialog is shown again because the successful choice closed it.
                dialog.Show(gear, 0, Augment);
                dialog.OnEffectSelected(new MagicItemEffect("RerollOld", 1));
                // A socket count of 1 shows the re-added stone stayed.
                Assert.Equal(("RerollOld", 1), (gear.GetMagicItem().Effects[0].EffectType, gear.GetMagicItem().Sockets.Count));
            }
            finally
            {
                Player.m_localPlayer = previous;
                // The definitions sit in a shared static table, so they are removed to keep later
                // tests unaffected.
                foreach (string type in new[] { "RerollOld", "RerollClash", "RerollStone" })
                    MagicItemEffectDefinitions.AllDefinitions.Remove(type);
                Object.Destroy(dialog.gameObject);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void AFailedChoiceStillLetsThePlayerCloseTheDialog()
        {
            _ = StartedPlugin.Plugin;
            AugmentChoiceDialog dialog = new GameObject("AugmentChoice").AddComponent<AugmentChoiceDialog>();
            try
            {
                ItemDrop.ItemData gear = new ItemDrop.ItemData();
                gear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("RerollOld", 1) } });
                // The item is in no inventory: the choice fails and the dialog stays open, but the player's close goes through.
                dialog.Show(gear, 0, (item, index, effect) => { });
                dialog.OnEffectSelected(new MagicItemEffect("RerollClash", 3));
                Assert.True(dialog.gameObject.activeSelf);
                // OnClose is expected to hide the dialog even though the last choice failed.
                dialog.OnClose();
                Assert.False(dialog.gameObject.activeSelf);
            }
            finally
            {
                Object.Destroy(dialog.gameObject);
            }
        }
    }
}
