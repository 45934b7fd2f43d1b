/*
 * Checks two quality effects on staffs: the ice shards staff's frost damage and the landing blast
 * of the troll summoned by the red troll staff. Frost builds a staff item around a named drop
 * prefab with 10 frost and reads its damage at a given quality. Landing spawns the staff's
 * projectile, sets it up with an item of the given quality, steps one frame and returns the radius
 * of the single landing area it made.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaffQualityTests
    {
        [Fact]
        public void IceShardsDamageAndTheTrollstavLandingGrowWithQuality()
        {
            _ = StartedPlugin.Plugin;
            GameObject ice = new GameObject("StaffIceShards"), fire = new GameObject("StaffFireball");
            try
            {
                // The staff is told apart only by its drop prefab's name; only the frost part of
                // the damage is returned.
                float Frost(GameObject prefab, int quality)
                {
                    ItemDrop.ItemData staff = new ItemDrop.ItemData { m_dropPrefab = prefab };
                    staff.m_shared.m_damages.m_frost = 10f;
                    return staff.GetDamage(quality, 0f).m_frost;
                }
                // Each quality level past the first adds a sixth: quality 4 deals half as much again.
                Assert.Equal(15f, Frost(ice, 4), 3);
                Assert.Equal(10f, Frost(ice, 1), 3);
                // Other staffs keep the game's damage.
                Assert.Equal(10f, Frost(fire, 4), 3);
                // The Trollstav's troll lands where it is placed with a blast 5 m wider for each quality level past the first.
                using SpawnScene scene = new SpawnScene();
                // The summon is the projectile of the staff's attack, taken from the scene's item
                // prefab.
                GameObject summon = ZNetScene.instance.GetPrefab("StaffRedTroll").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
                (summon.GetComponent<SpawnAbility>().m_spawnPrefab, summon.GetComponent<SpawnAbility>().m_aoePrefab) = (new[] { scene.Troll }, ZNetScene.instance.GetPrefab("staff_redtroll_aoe"));
                float Landing(int quality)
                {
                    // Placed 10 m ahead of the origin, with the quality carried by a new item
                    // passed to Setup.
                    Object.Instantiate(summon, new Vector3(0f, 0f, 10f), Quaternion.identity).GetComponent<SpawnAbility>().Setup(Player.m_localPlayer, Vector3.zero, -1f, null, new ItemDrop.ItemData { m_quality = quality }, null);
                    Frames.Step();
                    // Single fails the test if no landing area or more than one exists.
                    Aoe landing = Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None).Single(area => area.name == "staff_redtroll_aoe(Clone)");
                    Object.Destroy(landing.gameObject);
                    // Destroy only queues the object's removal, so the radius can still be read
                    // afterwards.
                    return landing.m_radius;
                }
                Assert.Equal(10f, Landing(1), 3);
                // Quality 3 is two levels past the first: 10 + 2 × 5 = 20.
                Assert.Equal(20f, Landing(3), 3);
            }
            finally
            {
                Object.Destroy(ice);
                Object.Destroy(fire);
            }
        }
    }
}
