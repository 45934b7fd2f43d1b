/*
 * Checks that the configured Hexen form key toggles HexenForm only after the Hexen effect is
 * stored for the player. While the form is on, the player's scale is halved. Press, which other
 * tests reuse, simulates one frame with the key held down.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.Transformation;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HexenFormToggleTests
    {
        /// <summary>
        /// Adds the key to Input.Pressed, runs one Player.Update and removes the key in finally. A
        /// throwing Update therefore cannot leave the key held for later tests.
        /// </summary>
        internal static void Press(Player player)
        {
            Input.Pressed.Add(Plugin.HexenFormKey.Value);
            try
            {
                player.Update();
            }
            finally
            {
                Input.Pressed.Remove(Plugin.HexenFormKey.Value);
            }
        }

        [Fact]
        public void TheHexenKeyTurnsTheFormOnAndOffForTheLocalPlayer()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            // The test player becomes the local player, and the finally block restores the earlier
            // one.
            Player player = Player.m_localPlayer = new GameObject("HexenPlayer").AddComponent<Player>();
            player.m_animator = player.gameObject.AddComponent<Animator>();
            HexenForm form = player.gameObject.AddComponent<HexenForm>();
            try
            {
                // Without the Hexen effect the key does nothing.
                Press(player);
                Assert.False(form.Active);
                // Effect value 1 is enough to enable the toggle.
                EquipmentEffectCache.Store(player, MagicEffectType.Hexen, 1f);
                Press(player);
                // On: x scale 0.5.
                Assert.Equal((true, 0.5f), (form.Active, player.transform.localScale.x));
                Press(player);
                // Off again: x scale back to 1.
                Assert.Equal((false, 1f), (form.Active, player.transform.localScale.x));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
