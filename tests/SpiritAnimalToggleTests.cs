/*
 * Checks that the spirit key, pressed with no target, switches the player's spirit off and on
 * through the private SpiritAnimal.HandleBindKey. It also checks that CanSummon refuses while the
 * spirit is off. Both private methods are run by reflection through Run, and the finally restores
 * the pressed keys and the local player.
 */
using EpicLoot.Config;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritAnimalToggleTests
    {
        /// <summary>
        /// Invokes a private static SpiritAnimal method by name with the player as its only
        /// argument and returns its result.
        /// </summary>
        private static object Run(string method, Player player) =>
            AccessTools.Method(typeof(SpiritAnimal), method).Invoke(null, new object[] { player });

        [Fact]
        public void TheSpiritKeyAimedAtNothingSwitchesTheSpiritOffAndOn()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("SpiritTogglePlayer");
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                // Without a press the key does nothing.
                Run("HandleBindKey", player);
                Assert.False(SpiritAnimalToggle.IsOff(player));
                // The key stays in Pressed for the rest of the test, so every later HandleBindKey
                // call sees a press and flips the state again.
                Input.Pressed.Add(ELConfig.SpiritAnimalKey.Value);
                Run("HandleBindKey", player);
                Assert.True(SpiritAnimalToggle.IsOff(player));
                Assert.False((bool)Run("CanSummon", player));
                Run("HandleBindKey", player);
                Assert.False(SpiritAnimalToggle.IsOff(player));
            }
            finally
            {
                Input.Pressed.Clear();
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
