/*
 * Checks the block force a shield's tooltip shows when the shield sits in the inventory rather
 * than in the hand. Each test shield has a deflection force of 20, a timed block bonus of 1.5 and
 * its own magic effects, and the number is pulled out of the tooltip text. The tooltip quotes the
 * force as if the shield were held, with ModifyBlockForce applied but without any parry bonus, and
 * leaves no hand override behind.
 */
using System.Text.RegularExpressions;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NativeTooltipBlockContextTests
    {
        /// <summary>
        /// Captures the digits after "$item_blockforce: " in the tooltip, or returns an empty
        /// string when that line is missing.
        /// </summary>
        private static string BlockForce(ItemDrop.ItemData item) => Regex.Match(item.GetTooltip(), @"\$item_blockforce: (\d+)").Groups[1].Value;

        [Fact]
        public void ACarriedShieldsTooltipShowsItsOwnBlockForceAsIfHeldAndNoParryBonus()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject body = new GameObject("BlockForcePlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData Shield(params MagicItemEffect[] effects)
                {
                    ItemDrop.ItemData shield = new ItemDrop.ItemData();
                    (shield.m_shared.m_itemType, shield.m_shared.m_deflectionForce, shield.m_shared.m_timedBlockBonus) = (ItemDrop.ItemData.ItemType.Shield, 20f, 1.5f);
                    MagicItem magic = new MagicItem();
                    magic.Effects.AddRange(effects);
                    shield.SaveMagicItem(magic);
                    player.m_inventory.AddItem(shield);
                    return shield;
                }
                ItemDrop.ItemData strong = Shield(new MagicItemEffect(MagicEffectType.ModifyBlockForce, 50f));
                ItemDrop.ItemData weak = Shield(new MagicItemEffect(MagicEffectType.ModifyBlockForce, 25f));
                // Bonuses of 50 and 25 percent on a force of 20 give 30 and 25.
                Assert.Equal("30", BlockForce(strong));
                Assert.Equal("25", BlockForce(weak));
                // Outside its tooltip nobody holds the shield, so its force is the plain one.
                Assert.Equal(20f, strong.GetDeflectionForce(1), 3);
                // In the middle of a parry, the tooltip still quotes the force without the parry bonus.
                player.m_blockTimer = 0.1f;
                // Reads 20 even though the player is mid-parry and the shield carries ModifyParry
                // 100, so neither the 1.5 timed block bonus nor the parry effect enters the quoted
                // force.
                Assert.Equal("20", BlockForce(Shield(new MagicItemEffect(MagicEffectType.ModifyParry, 100f))));
                // The hand override set up for the tooltip is cleared once the tooltip is built.
                Assert.Null(HandOverride.Active);
            }
            finally
            {
                Player.m_localPlayer = previous;
                Object.Destroy(body);
            }
        }
    }
}
