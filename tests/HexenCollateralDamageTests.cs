/*
 * Checks that a projectile whose weapon drop prefab is named JotunWitch_attack_bolt deals a tenth
 * of its fire damage to a building, while an AxeIron weapon deals the full amount. The test saves
 * the ZDOMan, ZRoutedRpc and ZNetScene singletons and the ZDOMan session id, then builds fresh
 * ones and a wall with WearNTear. The local Shoot function measures each hit as the drop in the
 * wall's stored health. The finally block puts every saved value back and destroys the test
 * objects.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HexenCollateralDamageTests
    {
        [Fact]
        public void HexenBoltsDealATenthToBuildings()
        {
            // The value is discarded; the property is read only for the effect of accessing it.
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZRoutedRpc routes, ZNetScene scene) = (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance);
            // Saved so that the finally block can write it back into the s_sessionID field.
            long session = ZDOMan.GetSessionID();
            // The new instances are not kept in locals; the finally block reassigns the saved
            // ones.
            new ZDOMan(64);
            new ZRoutedRpc(false);
            GameObject world = new GameObject("HexenWorld");
            world.AddComponent<ZNetScene>();
            GameObject wall = new GameObject("HexenWall", typeof(ZNetView));
            WearNTear wear = wall.AddComponent<WearNTear>();
            Collider collider = wall.AddComponent<BoxCollider>();
            Player player = new GameObject("HexenShooter").AddComponent<Player>();
            // These objects only supply the drop-prefab names of the two weapons, and that name
            // decides the damage share.
            GameObject bolt = new GameObject("JotunWitch_attack_bolt"), axe = new GameObject("AxeIron");
            try
            {
                float Shoot(GameObject weapon)
                {
                    // Falls back to wear.m_health when the ZDO has no health stored yet, as on the
                    // first shot.
                    float before = wall.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wear.m_health);
                    Projectile projectile = new GameObject("HexenProjectile").AddComponent<Projectile>();
                    projectile.Setup(player, Vector3.forward, 0f, new HitData { m_damage = { m_fire = 50f } }, new ItemDrop.ItemData { m_dropPrefab = weapon }, null);
                    projectile.OnHit(collider, wall.transform.position, false, Vector3.up);
                    Object.Destroy(projectile.gameObject);
                    // The second shot starts from whatever health the first one left.
                    return before - wall.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wear.m_health);
                }
                // 50 fire × 0.1 = 5, compared to three decimal places.
                Assert.Equal(5f, Shoot(bolt), 3);
                Assert.Equal(50f, Shoot(axe), 3);
            }
            finally
            {
                (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance) = (objects, routes, scene);
                // Traverse writes the saved id straight into the field.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                Object.Destroy(world);
                Object.Destroy(wall);
                Object.Destroy(player.gameObject);
                Object.Destroy(bolt);
                Object.Destroy(axe);
            }
        }
    }
}
