/*
 * Checks that a shield whose parry bonus is above 1x gets a "Parry armor" row after its parry
 * bonus line, and that a 1x shield gets none. A temporary local player is installed and the
 * earlier one restored.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TooltipParryValuesTests
    {
        /// <summary>
        /// Builds a Blocking shield; block sets block power and parry sets the timed block bonus.
        /// </summary>
        private static ItemDrop.ItemData Shield(float block, float parry)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_itemType, item.m_shared.m_skillType, item.m_shared.m_blockPower, item.m_shared.m_timedBlockBonus) = (ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, block, parry);
            return item;
        }

        [Fact]
        public void ShieldsThatParryShowTheirParryArmorAfterTheParryBonus()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("ParryPlayer");
            try
            {
                body.AddComponent<Skills>();
                Player.m_localPlayer = body.AddComponent<Player>();
                // Parry armor is block power times parry bonus: 10 × 2 = 20, and below, 30 × 1.5 =
                // 45.
                Assert.EndsWith("\n$item_parrybonus: 2x\nParry armor: <color=orange>20</color>", Shield(10f, 2f).GetTooltip());
                Assert.EndsWith("\n$item_parrybonus: 1.5x\nParry armor: <color=orange>45</color>", Shield(30f, 1.5f).GetTooltip());
                // A shield whose parry adds nothing gets no row.
                Assert.EndsWith("\n$item_parrybonus: 1x", Shield(30f, 1f).GetTooltip());
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
