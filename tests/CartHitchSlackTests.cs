using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CartHitchSlackTests
    {
        [Fact]
        public void TheHitchRisesWhileThePullerHangsAndReelsBackAfter()
        {
            _ = StartedPlugin.Plugin;
            GameObject cartObject = new GameObject("SlackCart"), puller = new GameObject("SlackPuller");
            try
            {
                puller.AddComponent<Rigidbody>();
                Character character = puller.AddComponent<Character>();
                puller.transform.position = new Vector3(0f, 0.8f, 0f);
                Vagon cart = cartObject.AddComponent<Vagon>();
                cart.AttachTo(puller);
                ConfigurableJoint joint = cartObject.GetComponent<ConfigurableJoint>();
                // On the ground nothing moves.
                Frames.Step(0.1f);
                Assert.Equal(0.8f, cart.m_attachOffset.y, 3);
                // Hanging in the air for over half a second: the hitch pays out up to 2 m of slack.
                (character.m_onGround, character.m_lastGroundTouch) = (false, 1f);
                for (int frame = 0; frame < 30; frame++) Frames.Step(0.1f);
                Assert.Equal(2.8f, cart.m_attachOffset.y, 3);
                Assert.Equal(2.8f, joint.connectedAnchor.y, 3);
                // Back on the ground it waits a second, then reels in and restores the original hitch.
                (character.m_onGround, character.m_lastGroundTouch) = (true, 0f);
                Frames.Step(0.5f);
                Assert.Equal(2.8f, cart.m_attachOffset.y, 3);
                for (int frame = 0; frame < 40; frame++) Frames.Step(0.1f);
                Assert.Equal(0.8f, cart.m_attachOffset.y, 3);
                Assert.Equal(0.8f, joint.connectedAnchor.y, 3);
            }
            finally
            {
                Object.Destroy(cartObject);
                Object.Destroy(puller);
            }
        }
    }
}
