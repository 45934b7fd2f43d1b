using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CartNetworkPhysicsTests
    {
        // A cart as its prefab holds it: a chassis body with one wheel jointed to turn about its x axle.
        private static GameObject Cart(string name, Transform parent, bool live)
        {
            GameObject cart = new GameObject(name);
            if (parent) cart.transform.SetParent(parent);
            cart.transform.position = new Vector3(20f, 0f, 20f);
            if (live) cart.AddComponent<ZNetView>();
            Rigidbody chassis = cart.AddComponent<Rigidbody>();
            GameObject wheel = new GameObject("Wheel");
            wheel.transform.SetParent(cart.transform);
            wheel.transform.localPosition = new Vector3(1f, 0f, 0f);
            Rigidbody body = wheel.AddComponent<Rigidbody>();
            ConfigurableJoint joint = wheel.AddComponent<ConfigurableJoint>();
            joint.connectedBody = chassis;
            (joint.xMotion, joint.yMotion, joint.zMotion) = (ConfigurableJointMotion.Locked, ConfigurableJointMotion.Locked, ConfigurableJointMotion.Locked);
            (joint.angularYMotion, joint.angularZMotion) = (ConfigurableJointMotion.Locked, ConfigurableJointMotion.Locked);
            wheel.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.2f, 1f, 1f)) };
            Vagon vagon = cart.AddComponent<Vagon>();
            vagon.m_wheels = new[] { body };
            if (live)
            {
                GameObject loop = new GameObject("WheelLoop");
                loop.transform.SetParent(cart.transform);
                vagon.m_wheelLoops = new[] { loop.AddComponent<ZSFX>() };
                cart.GetComponent<ZNetView>().GetZDO().SetOwner(7L);
                cart.AddComponent<ZSyncTransform>();
            }
            return cart;
        }

        [Fact]
        public void ClientCartWheelsFollowTheSyncedChassisAndReturnToPhysicsWhenTakenOver()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZDOMan objects) = (ZNetScene.instance, ZDOMan.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject cart = null, odd = null;
            try
            {
                scene.m_prefabs.Add(Cart("Cart", world.transform, false));
                scene.Awake();
                new ZDOMan(64);
                cart = Cart("Cart", null, true);
                odd = Cart("OddCart", null, true);
                Rigidbody wheel = cart.GetComponent<Vagon>().m_wheels[0];
                ZDO data = cart.GetComponent<ZNetView>().GetZDO();
                Frames.Step();
                Assert.True(wheel.isKinematic);
                // The synced chassis moves 0.1 forward: the 0.5 wheel turns 0.2 rad about its axle.
                data.SetPosition(new Vector3(20f, 0f, 20.1f));
                Frames.Step();
                Assert.Equal(new Vector3(21f, 0f, 20.1f), wheel.transform.position);
                Assert.Equal(0.2f * Mathf.Rad2Deg, Quaternion.Angle(Quaternion.identity, wheel.transform.localRotation), 2);
                // The rolling sound follows the spin of the parked wheels.
                Assert.Equal(1.04f, cart.GetComponent<Vagon>().m_wheelLoops[0].GetPitchModifier(), 3);
                // This client takes the cart over: the wheel spins on under physics.
                data.SetOwner(ZDOMan.GetSessionID());
                Frames.Step();
                Assert.False(wheel.isKinematic);
                // The spin divides by a step of the float clock, which loses digits as the run's time grows.
                Assert.InRange(wheel.angularVelocity.x, 9.95f, 10.05f);
                // A cart with no prefab to measure against is left to the game, and the feature says why.
                Assert.Contains("OddCart changed its prefab or wheels", DisabledFeatures.Summary);
                Assert.False(odd.GetComponent<Vagon>().m_wheels[0].isKinematic);
            }
            finally
            {
                DisabledFeatures.Set("Cart network physics", null);
                foreach (GameObject gone in new[] { cart, odd, world }) if (gone) Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance) = (scenes, objects);
            }
        }
    }
}
