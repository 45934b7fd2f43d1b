/*
 * Checks the bow draw fraction the player reports against a shortened draw time, with and without
 * a quick draw effect, and that a grappling hook keeps the game's own timing. The same 1.1 s of
 * draw is held throughout, and only the divisor changes.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BowCycleTests
    {
        [Fact]
        public void BowDrawsFillAgainstAShortenedDrawTime()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("BowPlayer").AddComponent<Player>();
            try
            {
                ItemDrop.ItemData bow = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow, m_skillType = Skills.SkillType.Bows } };
                bow.m_shared.m_attack.m_bowDraw = true;
                bow.m_shared.m_attack.m_drawDurationMin = 2.5f;
                player.m_rightItem = bow;
                // 1.1 s of draw is held for every case below.
                player.m_attackDrawTime = 1.1f;
                // The 2.5 s draw is cut by 0.3 s: 1.1 / 2.2 = 0.5.
                Assert.Equal(0.5f, player.GetAttackDrawPercentage(), 3);
                // Quick draw 0.5 cuts 0.45 s and speeds the rest: 1.1 / (2.05 / 1.5).
                EquipmentEffectCache.Store(player, MagicEffectType.QuickDraw, 0.5f);
                Assert.Equal(1.1f / (2.05f / 1.5f), player.GetAttackDrawPercentage(), 3);
                // A grappling hook keeps the game's own draw.
                bow.m_shared.m_name = "$item_graplinghook";
                // The game's own 2.5 s draw: 1.1 / 2.5 = 0.44.
                Assert.Equal(0.44f, player.GetAttackDrawPercentage(), 3);
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
