/*
 * Checks that a ship's impact damage is multiplied by the FloatingIceImpactMultiplier setting when
 * it hits an object named like floating ice, and is left alone for a rock. Collide fakes one
 * collision with a box collider of the given name and returns the drop in the ship's stored
 * health. The test sets up its own ZDOMan, routed RPC, ZNet and ZNetScene. It restores the
 * setting, the ship's extra data and the earlier instances afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FloatingIceShipDamageTests
    {
        private static float Collide(GameObject ship, string obstacle)
        {
            GameObject hit = new GameObject(obstacle, typeof(BoxCollider));
            try
            {
                // Health is read with 100 as the default, so the difference is this one
                // collision's damage even before any health has been stored.
                float before = ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f);
                Collider collider = hit.GetComponent<BoxCollider>();
                // The contact names the obstacle as the other collider, so the impact code finds
                // the same collider through either field.
                ship.GetComponent<ImpactEffect>().OnCollisionEnter(new Collision { collider = collider, contacts = new[] { new ContactPoint { otherCollider = collider } } });
                return before - ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f);
            }
            finally
            {
                Object.Destroy(hit);
            }
        }

        [Fact]
        public void ShipsTakeScaledDamageFromFloatingIce()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance);
            float setting = Plugin.FloatingIceImpactMultiplier.Value;
            GameObject world = new GameObject("IceWorld"), ship = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                ship = new GameObject("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(Ship), typeof(WearNTear), typeof(ImpactEffect));
                // The speed of 4 along z is a factor in the damage worked out below.
                ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 4f);
                ship.GetComponent<ImpactEffect>().m_damages.m_blunt = 5f;
                Plugin.FloatingIceImpactMultiplier.Value = 3f;
                // 5 blunt at speed 4, halved for the ship itself: 10, tripled against floating ice.
                Assert.Equal(30f, Collide(ship, "IceShelf_03"), 3);
                // Rock_4 is not floating ice, so it gets the plain 10.
                Assert.Equal(10f, Collide(ship, "Rock_4"), 3);
            }
            finally
            {
                Plugin.FloatingIceImpactMultiplier.Value = setting;
                if (ship)
                {
                    // ZDOExtraData is static, so the ship's entry is released by its uid rather
                    // than left to the object's destruction.
                    ZDOExtraData.Release(ship.GetComponent<ZNetView>().GetZDO().m_uid);
                    Object.Destroy(ship);
                }
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance) = (net, scene, objects, routes);
            }
        }
    }
}
