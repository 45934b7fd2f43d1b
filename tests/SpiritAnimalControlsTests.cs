/*
 * Checks that the private SpiritAnimal.CanUseBindKey refuses the spirit key while the riding mod's
 * whole sit shortcut is held. It also checks that the key is allowed again once that mod's sit
 * feature is off. The finally restores the local player and the sit keybind, clears the held keys
 * and sets SitEnabled back to true.
 */
using Ainzworth.TameRidingOverhaul;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritAnimalControlsTests
    {
        [Fact]
        public void TheSpiritKeyIsUnusableWhileTheRidingSitShortcutIsHeld()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("SpiritControlsPlayer");
            var shortcut = TameRidingOverhaulPlugin.SitKeybind.Value;
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                // CanUseBindKey is not public, so it is invoked as a static method through
                // reflection with the player as its only argument.
                bool CanUse() => (bool)AccessTools.Method(typeof(SpiritAnimal), "CanUseBindKey").Invoke(null, new object[] { player });
                // The shortcut is N with LeftShift as its modifier, so the checks below show which
                // keys count.
                TameRidingOverhaulPlugin.SitKeybind.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.N, KeyCode.LeftShift);
                Assert.True(CanUse());
                // The sit key alone is not the shortcut; with either shift it is.
                Input.Held.Add(KeyCode.N);
                Assert.True(CanUse());
                // RightShift is not the configured LeftShift, yet with N held it still blocks, so
                // either shift satisfies the modifier.
                Input.Held.Add(KeyCode.RightShift);
                Assert.False(CanUse());
                // With the riding mod's sit switched off the spirit key is usable again.
                TameRidingOverhaulPlugin.SitEnabled.Value = false;
                Assert.True(CanUse());
            }
            finally
            {
                Input.Held.Clear();
                TameRidingOverhaulPlugin.SitEnabled.Value = true;
                TameRidingOverhaulPlugin.SitKeybind.Value = shortcut;
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
