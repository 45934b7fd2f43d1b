using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlayerWadingTests
    {
        [Fact]
        public void WadingSlowsOnlyThePlayersBaseSpeed()
        {
            _ = StartedPlugin.Plugin;
            GameObject player = new GameObject("WadingPlayer"), boar = new GameObject("WadingBoar");
            try
            {
                float Wade(Character character, float speed)
                {
                    // Half the swimming depth under the surface: the top speed nears halfway to swimming speed.
                    (character.m_runSpeed, character.m_swimSpeed, character.m_swimDepth, character.m_liquidLevel) = (7f, 2f, 2f, 1f);
                    character.SetRun(true);
                    character.ApplyLiquidResistance(ref speed);
                    return speed;
                }
                // A player's 20% bonus over the base run speed survives the wading cap.
                Assert.Equal(4.5f * 1.2f, Wade(player.AddComponent<Player>(), 8.4f), 3);
                Assert.Equal(4.5f, Wade(player.GetComponent<Player>(), 7f), 3);
                // A creature is capped as the game does.
                Assert.Equal(4.5f, Wade(boar.AddComponent<Character>(), 8.4f), 3);
            }
            finally
            {
                Object.Destroy(player);
                Object.Destroy(boar);
            }
        }
    }
}
