/*
 * Checks ModifyParryWindow.IsParry for the local player. A local helper gives the player a fresh
 * left-hand item with a chosen timed block bonus and block timer, then asks whether that counts as
 * a parry.
 */
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ParryBonusTests
    {
        [Fact]
        public void OnlyParryingShieldsParryWithinTheConfiguredWindow()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("ParryPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // Each call replaces the left item, so no earlier call's values carry over.
                bool Parry(float timedBlockBonus, float sinceRaised)
                {
                    player.m_leftItem = new ItemDrop.ItemData();
                    (player.m_leftItem.m_shared.m_timedBlockBonus, player.m_blockTimer) = (timedBlockBonus, sinceRaised);
                    return ModifyParryWindow.IsParry(player);
                }
                // The player's window is the configured 0.375 s rather than the game's 0.25 s.
                Assert.True(Parry(2f, 0.3f));
                // 0.4 s lies past the 0.375 s window, so the same parrying shield fails.
                Assert.False(Parry(2f, 0.4f));
                // A shield without a parry bonus never parries.
                Assert.False(Parry(1f, 0.1f));
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
