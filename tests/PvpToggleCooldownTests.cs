/*
 * Sets Player's private combat timer through a field reference and expects CanSwitchPVP to be true
 * at 1.5 s and false at 0.5 s, bracketing a one-second limit.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PvpToggleCooldownTests
    {
        [Fact]
        public void PvpCanBeSwitchedOneSecondAfterCombat()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("PvpPlayer");
            try
            {
                Player player = body.AddComponent<Player>();
                AccessTools.FieldRef<Player, float> sinceCombat = AccessTools.FieldRefAccess<Player, float>("m_lastCombatTimer");
                sinceCombat(player) = 1.5f;
                Assert.True(player.CanSwitchPVP());
                sinceCombat(player) = 0.5f;
                Assert.False(player.CanSwitchPVP());
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
