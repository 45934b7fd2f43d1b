/*
 * Checks ZDOMan.ReleaseNearbyZDOS around the origin, using its own ZNet, ZoneSystem and a ZDOMan.
 * A persistent, distant object the player owns in the far ring stays owned only on a dedicated
 * host and is released to owner 0 otherwise. An object one zone out and an object owned by another
 * peer keep their owners in both cases. The previous singletons are restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FarAreaOwnershipTests
    {
        [Fact]
        public void APlayerGivesUpItsObjectsInTheFarRingButKeepsTheNearOnes()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZoneSystem zones, ZDOMan objects) = (ZNet.instance, ZoneSystem.instance, ZDOMan.instance);
            GameObject world = new GameObject("FarWorld");
            try
            {
                ZNet host = world.AddComponent<ZNet>();
                world.AddComponent<ZoneSystem>();
                ZDOMan manager = new ZDOMan(64);
                long self = ZNet.GetUID();
                ZDO Building(float x, long owner)
                {
                    ZDO zdo = manager.CreateNewZDO(new Vector3(x, 0f, 0f), "FarHouse".GetStableHashCode());
                    (zdo.Persistent, zdo.Distant) = (true, true);
                    zdo.SetOwner(owner);
                    return zdo;
                }
                // Each pass creates fresh objects, so the second pass never sees owners that the
                // first pass released.
                foreach (bool dedicated in new[] { false, true })
                {
                    host.m_isDedicated = dedicated;
                    // Five zones out lies in the far ring of near 4 plus two; one zone out is near.
                    ZDO far = Building(320f, self), near = Building(64f, self), others = Building(330f, 4711L);
                    manager.ReleaseNearbyZDOS(Vector3.zero, self);
                    // On a host that is not dedicated the far object is left with owner 0, which
                    // means no owner.
                    Assert.Equal(dedicated ? self : 0L, far.GetOwner());
                    Assert.Equal((self, 4711L), (near.GetOwner(), others.GetOwner()));
                }
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZoneSystem.instance, ZDOMan.instance) = (net, zones, objects);
            }
        }
    }
}
