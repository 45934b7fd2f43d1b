/*
 * Checks that UpdateWalking keeps a creature that has a MonsterAI gripping a slope while a player
 * slips on it, unless the player wears ice shoes. Slips sets the last ground normal directly,
 * moves forward, takes one step and reports m_slipping.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureIceGripTests
    {
        [Fact]
        public void CreaturesWithAiGripIceWhilePlayersSlip()
        {
            _ = StartedPlugin.Plugin;
            GameObject wolf = new GameObject("Wolf"), body = new GameObject("IcePlayer");
            try
            {
                bool Slips(Character character)
                {
                    // Standing on a slope of about 35 degrees.
                    character.m_lastGroundNormal = new Vector3(0f, 0.8f, 0.6f);
                    // Forward is +z, up the slope whose normal leans toward +z.
                    character.SetMoveDir(Vector3.forward);
                    character.UpdateWalking(0.02f);
                    return character.m_slipping;
                }
                // The MonsterAI goes onto the wolf object before its Character, so the AI is
                // already beside the character when it walks.
                wolf.AddComponent<MonsterAI>();
                Assert.False(Slips(wolf.AddComponent<Character>()));
                Player player = body.AddComponent<Player>();
                Assert.True(Slips(player));
                // Ice shoes grip for everyone.
                player.m_iceShoes = true;
                // Same player, same slope: m_iceShoes alone stops the slip.
                Assert.False(Slips(player));
            }
            finally
            {
                Object.Destroy(wolf);
                Object.Destroy(body);
            }
        }
    }
}
