/*
 * Checks the default chest-pulling mode given to a character with no saved choice. Off stores "0"
 * under ACB_PreventPulling, which makes ShouldPrevent true. A saved "1" is kept. Only mine gives
 * pull mode 2. Inherit writes nothing and leaves mode 1. The config value and the local player are
 * put back afterwards.
 */
using AzuCraftyBoxes.Util;
using AzuCraftyBoxes.Util.Functions;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestPullingDefaultsTests
    {
        [Fact]
        public void ACharacterWithoutAPullingChoiceGetsTheConfiguredDefaultAndASavedChoiceStays()
        {
            _ = StartedPlugin.Plugin;
            (Player local, string setting) = (Player.m_localPlayer, Plugin.DefaultChestPullingMode.Value);
            GameObject body = new GameObject("PullingPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                Plugin.DefaultChestPullingMode.Value = "Off";
                Assert.True(MiscFunctions.ShouldPrevent());
                Assert.Equal("0", player.m_customData["ACB_PreventPulling"]);
                // A saved choice is the character's own and is not replaced.
                player.m_customData["ACB_PreventPulling"] = "1";
                Assert.False(MiscFunctions.ShouldPrevent());
                // Clearing custom data makes the character look as if it had no choice saved
                // before each default is tried.
                player.m_customData.Clear();
                Plugin.DefaultChestPullingMode.Value = "Only mine";
                Assert.Equal(2, player.GetPullMode());
                // Inherit writes nothing and leaves AzuCraftyBoxes' own default, All.
                player.m_customData.Clear();
                Plugin.DefaultChestPullingMode.Value = "Inherit";
                Assert.Equal(1, player.GetPullMode());
                Assert.Empty(player.m_customData);
            }
            finally
            {
                Plugin.DefaultChestPullingMode.Value = setting;
                Player.m_localPlayer = local;
                Object.Destroy(body);
            }
        }
    }
}
