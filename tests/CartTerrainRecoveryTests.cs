/*
 * Checks how the terrain check treats an object sunk under the ground. A cart and a plain floating
 * object both start at height 0 under a heightmap at height 10, and both are lifted to 11. Only
 * the cart's child rigidbody moves with it at once. A second check on the lifted cart leaves its
 * wheel body where it is. The global ZoneSystem is replaced for the run and put back in the
 * finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CartTerrainRecoveryTests
    {
        [Fact]
        public void ACartLiftedOutOfTheGroundHasItsWheelBodiesMovedAtOnce()
        {
            // Reading StartedPlugin.Plugin is done only for its side effect; the value is
            // discarded.
            _ = StartedPlugin.Plugin;
            // Kept so the finally block can put back whatever instance the new ZoneSystem
            // component takes over from.
            ZoneSystem zones = ZoneSystem.instance;
            GameObject world = new GameObject("RecoveryZones"), ground = new GameObject("RecoveryGround");
            GameObject cart = new GameObject("RecoveryCart"), log = new GameObject("RecoveryLog");
            try
            {
                world.AddComponent<ZoneSystem>();
                ground.transform.position = new Vector3(0f, 10f, 0f);
                ground.AddComponent<Heightmap>();
                // Builds one floating object at (2, 0, 2) with a wheel child one unit along x, so
                // the wheel body starts at (3, 0, 2). isCart decides whether a Vagon is added, and
                // that is the only difference between the two objects.
                Rigidbody Body(GameObject owner, bool isCart)
                {
                    owner.transform.position = new Vector3(2f, 0f, 2f);
                    owner.AddComponent<ZNetView>();
                    owner.AddComponent<Rigidbody>();
                    if (isCart) owner.AddComponent<Vagon>();
                    owner.AddComponent<Floating>();
                    GameObject wheel = new GameObject("Wheel");
                    wheel.transform.SetParent(owner.transform);
                    wheel.transform.localPosition = new Vector3(1f, 0f, 0f);
                    Rigidbody body = wheel.AddComponent<Rigidbody>();
                    // The body position is set by hand to match the transform, so the later
                    // assertions compare against a known starting point.
                    body.position = wheel.transform.position;
                    return body;
                }
                Rigidbody cartWheel = Body(cart, true), logBranch = Body(log, false);
                cart.GetComponent<Floating>().TerrainCheck();
                log.GetComponent<Floating>().TerrainCheck();
                // Both are lifted above the ground; only the cart's wheel body follows at once.
                Assert.Equal(11f, cart.transform.position.y);
                // The wheel keeps x 3 and z 2 and takes the cart's new height 11. The log's branch
                // body, with no Vagon, stays at y 0.
                Assert.Equal(new Vector3(3f, 11f, 2f), cartWheel.position);
                Assert.Equal(11f, log.transform.position.y);
                Assert.Equal(new Vector3(3f, 0f, 2f), logBranch.position);
                // A cart already above the ground is left as it is.
                cartWheel.position = Vector3.zero;
                // The wheel body was zeroed just before this call, so any move made by this second
                // check would show. The cart already stands at 11, above the ground.
                cart.GetComponent<Floating>().TerrainCheck();
                Assert.Equal(Vector3.zero, cartWheel.position);
            }
            finally
            {
                Object.Destroy(cart);
                Object.Destroy(log);
                Object.Destroy(ground);
                Object.Destroy(world);
                ZoneSystem.instance = zones;
            }
        }
    }
}
