/*
 * Checks that a shield's block armor tooltip treats the hovered shield as the held one. Its own
 * block-power bonus replaces the equipped shield's bonus, while the player's real effect total
 * still counts only the equipped shield. Two magic shields are added to the inventory and one is
 * put in the left hand. A gather step is then invoked by reflection to read the tooltip stat.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MagicTooltipContextTests
    {
        private static float BlockArmor(ItemDrop.ItemData item)
        {
            TooltipGatherer gatherer = new TooltipGatherer(item);
            AccessTools.Method(typeof(TooltipGatherer), "GatherBlockArmor").Invoke(gatherer, null);
            return Traverse.Create(gatherer).Field("data").GetValue<ItemTooltipData>().GetStat("$item_blockarmor").Value;
        }

        [Fact]
        public void BlockArmorTooltipCountsTheShieldsOwnBonusAsIfItWereHeld()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("TooltipContextPlayer");
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData Shield(float bonus)
                {
                    ItemDrop.ItemData shield = new ItemDrop.ItemData();
                    (shield.m_shared.m_itemType, shield.m_shared.m_blockPower) = (ItemDrop.ItemData.ItemType.Shield, 50f);
                    shield.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.ModifyBlockPower, bonus) } });
                    player.m_inventory.AddItem(shield);
                    return shield;
                }
                // Both shields have a base block power of 50: the held one's +10% gives 50 × 1.1 =
                // 55 and the carried one's +40% gives 50 × 1.4 = 70.
                ItemDrop.ItemData held = Shield(10f), carried = Shield(40f);
                held.m_equipped = true;
                player.m_leftItem = held;
                // Reset runs after the held shield is set, so the cached effect totals are built
                // from the new equipment.
                EquipmentEffectCache.Reset(player);
                // The held shield shows its own 10%; the carried one shows its 40% in place of the held one's.
                Assert.Equal(55f, BlockArmor(held), 3);
                // This value is not 50 × 1.5 = 75, so the carried shield's 40% takes the place of
                // the held 10% rather than adding to it.
                Assert.Equal(70f, BlockArmor(carried), 3);
                // Outside the tooltip the player's total is the held shield's alone.
                Assert.Equal(10f, player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyBlockPower), 3);
            }
            finally
            {
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
