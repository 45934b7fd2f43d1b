/*
 * Checks that a player holding a build tool hovers the creature straight ahead along the look
 * direction, and nothing once they turn away; without the tool the game's own empty hover stands.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BuildToolHealthBarsTests
    {
        [Fact]
        public void TheCreatureAheadIsHoveredWhilePlacing()
        {
            // Discarded read, kept only to start the plugin before any game object is built.
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("Builder").AddComponent<Player>();
            Character boar = new GameObject("Boar", typeof(CapsuleCollider)).AddComponent<Character>();
            try
            {
                (player.m_interactMask, player.m_lookDir) = (-1, Vector3.forward);
                // The player sits at the origin looking along +z, so a boar 5 ahead on z is in
                // line; its 4-high, 0.5-radius capsule spans y from -2 to 2 around the look line.
                boar.transform.position = new Vector3(0f, 0f, 5f);
                (boar.GetComponent<CapsuleCollider>().height, boar.GetComponent<CapsuleCollider>().radius) = (4f, 0.5f);
                // Without a build tool the game's own (empty) hover stands.
                Assert.Null(player.GetHoverCreature());
                // Adding a PieceTable is what gives the player a build tool here, and the frame
                // step lets the hover update run before it is read.
                player.m_buildPieces = player.gameObject.AddComponent<PieceTable>();
                Frames.Step();
                Assert.Same(boar, player.GetHoverCreature());
                // Nothing ahead: nothing hovered.
                player.m_lookDir = Vector3.back;
                // Looking along -z, nothing stands behind the player, so after one step the hover
                // clears.
                Frames.Step();
                Assert.Null(player.GetHoverCreature());
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Object.Destroy(boar.gameObject);
            }
        }
    }
}
