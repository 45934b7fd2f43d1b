using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureGroundAngleTests
    {
        private static Vector3 Slide(Character character, Vector3 groundNormal)
        {
            (character.m_groundTiltNormal, character.m_lastGroundNormal) = (Vector3.up, groundNormal);
            Vector3 velocity = Vector3.zero;
            character.ApplySlide(1f, ref velocity, Vector3.zero, false);
            return velocity;
        }

        [Fact]
        public void CharactersSlideAlongTheGroundTheyLastTouched()
        {
            _ = StartedPlugin.Plugin;
            Character character = new GameObject("Boar").AddComponent<Character>();
            try
            {
                // A steep slope falling to +x slides the character that way, though the tilt is flat.
                Vector3 slope = Slide(character, new Vector3(1f, 0.5f, 0f));
                Assert.True(slope.x > 8f && slope.y == 0f && slope.z == 0f, slope.ToString());
                // Flat ground, or a gentle slope, does not slide.
                Assert.Equal(Vector3.zero, Slide(character, Vector3.up));
                Assert.Equal(Vector3.zero, Slide(character, new Vector3(0.5f, 1f, 0f)));
            }
            finally
            {
                Object.Destroy(character.gameObject);
            }
        }
    }
}
