/*
 * Checks the hitch spring of a cart attached to a puller. A cart with the default spring settings
 * gets a hitch of 20000 spring and 2000 damper. A cart with its own lighter settings gets values
 * scaled from them.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CartHitchTests
    {
        [Fact]
        public void AnAttachedCartsHitchIsStifferThanTheCartSpring()
        {
            _ = StartedPlugin.Plugin;
            GameObject cartObject = new GameObject("HitchCart"), lightObject = new GameObject("HitchLightCart"), puller = new GameObject("HitchPuller");
            try
            {
                puller.AddComponent<Rigidbody>();
                Vagon cart = cartObject.AddComponent<Vagon>();
                cart.AttachTo(puller);
                // The hitch spring is read from the joint on the cart after AttachTo.
                SoftJointLimitSpring limit = cartObject.GetComponent<ConfigurableJoint>().linearLimitSpring;
                Assert.Equal((20000f, 2000f), (limit.spring, limit.damper));
                // A lighter cart gets its own spring scaled.
                Vagon light = lightObject.AddComponent<Vagon>();
                (light.m_spring, light.m_springDamping) = (1000f, 300f);
                light.AttachTo(puller);
                limit = lightObject.GetComponent<ConfigurableJoint>().linearLimitSpring;
                // From 1000 spring and 300 damping, the hitch gets 4000 spring (four times) and
                // 600 damper (twice).
                Assert.Equal((4000f, 600f), (limit.spring, limit.damper));
            }
            finally
            {
                Object.Destroy(cartObject);
                Object.Destroy(lightObject);
                Object.Destroy(puller);
            }
        }
    }
}
