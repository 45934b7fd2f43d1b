/*
 * Checks that the stamina regeneration effect shortens the delay before stamina regenerates, but
 * only for the local player. Two players start with a 2 second delay and hold the same effect;
 * spending stamina through RPC_UseStamina sets each one's regeneration timer. The reduction
 * setting is fixed at 0.5 for the test and restored afterwards, along with the local player.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaminaRegenDelayTests
    {
        [Fact]
        public void OnlyTheLocalPlayersRegenDelayShrinksWithStaminaRegen()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            float reduction = Plugin.StaminaRegenDelayReduction.Value;
            Player player = new GameObject("StaminaPlayer").AddComponent<Player>();
            Player stranger = new GameObject("StaminaStranger").AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                Plugin.StaminaRegenDelayReduction.Value = 0.5f;
                // The same 2 second starting delay for both, so any difference in their timers
                // comes from the effect.
                player.m_staminaRegenDelay = stranger.m_staminaRegenDelay = 2f;
                // 40% stamina regen at half reduction: 2 × (1 − 0.5 × 0.4) = 1.6 s.
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyStaminaRegen, 40f);
                // The stranger also holds the effect, so its unchanged delay shows the
                // local-player check rather than a missing effect.
                EquipmentEffectCache.Store(stranger, MagicEffectType.ModifyStaminaRegen, 40f);
                // Sender 0 and 10 stamina spent; the call sets the regeneration timer the test
                // reads.
                player.RPC_UseStamina(0L, 10f);
                Assert.Equal(1.6f, player.m_staminaRegenTimer, 4);
                // Values past 100% are clamped: the delay shrinks by the reduction at most.
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyStaminaRegen, 300f);
                player.RPC_UseStamina(0L, 10f);
                // 300% counts as 100%: 2 × (1 − 0.5 × 1) = 1 s.
                Assert.Equal(1f, player.m_staminaRegenTimer, 4);
                // Another player keeps the game's delay.
                stranger.RPC_UseStamina(0L, 10f);
                Assert.Equal(2f, stranger.m_staminaRegenTimer);
            }
            finally
            {
                Plugin.StaminaRegenDelayReduction.Value = reduction;
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
                Object.Destroy(stranger.gameObject);
            }
        }
    }
}
