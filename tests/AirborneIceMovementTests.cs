/*
 * Checks that Character.UpdateWalking marks a character as slipping on steep ground only while it
 * is grounded.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AirborneIceMovementTests
    {
        /// <summary>
        /// Sets a ground normal tilted 45 degrees from vertical and a last ground touch of 0 when
        /// grounded or 1 when airborne, runs one 0.02-second walking step and returns m_slipping.
        /// </summary>
        private static bool Slipping(Character character, bool onGround)
        {
            (character.m_onGround, character.m_lastGroundTouch, character.m_lastGroundNormal) = (onGround, onGround ? 0f : 1f, new Vector3(1f, 1f, 0f).normalized);
            character.UpdateWalking(0.02f);
            return character.m_slipping;
        }

        [Fact]
        public void OnlyGroundedCharactersSlipOnSteepGround()
        {
            _ = StartedPlugin.Plugin;
            Character character = new GameObject("Wolf").AddComponent<Character>();
            try
            {
                Assert.True(Slipping(character, true));
                Assert.False(Slipping(character, false));
            }
            finally
            {
                Object.Destroy(character.gameObject);
            }
        }
    }
}
