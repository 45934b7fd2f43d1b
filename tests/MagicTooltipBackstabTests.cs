/*
 * Checks that the backstab tooltip for a magic one-handed weapon applies that weapon's own
 * backstab modifier while the weapon is only carried in the inventory, not equipped. A local
 * player is installed with an inventory, knives are built and added to it, and the gather step is
 * invoked by reflection so its stat can be read back. The previous local player is saved first and
 * restored at the end.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MagicTooltipBackstabTests
    {
        private static TooltipStat Backstab(ItemDrop.ItemData item)
        {
            TooltipGatherer gatherer = new TooltipGatherer(item);
            // The gather step is invoked by name and writes into the gatherer's data field, which
            // Traverse then reads for the backstab entry.
            AccessTools.Method(typeof(TooltipGatherer), "GatherBackstab").Invoke(gatherer, null);
            return Traverse.Create(gatherer).Field("data").GetValue<ItemTooltipData>().GetStat("$item_backstab");
        }

        [Fact]
        public void BackstabTooltipCountsTheWeaponsOwnBackstabEffectAsIfItWereHeld()
        {
            // Touching the plugin makes sure it has started before the tooltip code runs.
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("BackstabTooltipPlayer");
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData Knife(float bonus)
                {
                    ItemDrop.ItemData knife = new ItemDrop.ItemData();
                    (knife.m_shared.m_itemType, knife.m_shared.m_backstabBonus) = (ItemDrop.ItemData.ItemType.OneHandedWeapon, 3f);
                    knife.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.ModifyBackstab, bonus) } });
                    player.m_inventory.AddItem(knife);
                    return knife;
                }
                // A carried knife with +50% backstab shows 3 × 1.5, marked; one with none shows its own 3.
                TooltipStat carried = Backstab(Knife(50f)), plain = Backstab(Knife(0f));
                Assert.Equal((4.5f, true), (carried.Value, carried.Modified));
                Assert.Equal((3f, false), (plain.Value, plain.Modified));
            }
            finally
            {
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
