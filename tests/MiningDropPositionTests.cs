/*
 * Checks where stones land when a MineRock5 hit area breaks. They spawn near the pickaxe's strike
 * point, or near the broken part when the hit carried no pickaxe damage. Each call to the local
 * Strike adds a new part with 5 health at (5, 0, 5) and hits it with 10 blunt. Strike then gathers
 * the cloned stones, records their positions and destroys them.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class MiningDropPositionTests
    {
        [Fact]
        public void ABrokenRockPartDropsWhereThePickaxeStruck()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("RockPlayer").AddComponent<Player>();
            GameObject stone = new GameObject("RockStone");
            stone.AddComponent<ItemDrop>();
            MineRock5 rock = new GameObject("RockVein").AddComponent<MineRock5>();
            try
            {
                // A fixed stack of 2 makes each break yield two stone objects, which the asserts
                // count.
                rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = stone, m_stackMin = 2, m_stackMax = 2 });
                Vector3[] Strike(float pickaxe)
                {
                    BoxCollider part = new GameObject("RockPart").AddComponent<BoxCollider>();
                    part.transform.position = new Vector3(5, 0, 5);
                    part.transform.SetParent(rock.transform);
                    // Every call registers a fresh hit area, and its 5 health is below the 10
                    // blunt, so one hit breaks it.
                    rock.m_hitAreas.Add(new MineRock5.HitArea { m_collider = part, m_health = 5f });
                    HitData hit = new HitData { m_point = new Vector3(0, 1, 0), m_dir = Vector3.right, m_hitCollider = part };
                    (hit.m_damage.m_pickaxe, hit.m_damage.m_blunt) = (pickaxe, 10f);
                    hit.SetAttacker(player);
                    rock.Damage(hit);
                    // Spawned stones carry Unity's "(Clone)" suffix, which separates them from the
                    // stone prefab.
                    ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name == "RockStone(Clone)").ToArray();
                    Vector3[] positions = drops.Select(drop => drop.transform.position).ToArray();
                    foreach (ItemDrop drop in drops)
                        Object.Destroy(drop.gameObject);
                    return positions;
                }
                // The pickaxe struck (0, 1, 0) along +x: both stones fall half a meter back, raised a little.
                Vector3[] struck = Strike(10f);
                Assert.Equal(2, struck.Length);
                // Drops may scatter, so each one may lie up to 0.75 m from (0 − 0.5, 1 + 0.2, 0),
                // half a meter back along the strike direction and raised 0.2.
                Assert.All(struck, position => Assert.True(Vector3.Distance(position, new Vector3(-0.5f, 1.2f, 0)) <= 0.75f, position.ToString()));
                // A hit with no pickaxe damage leaves the drops at the broken part.
                Vector3[] kept = Strike(0f);
                Assert.Equal(2, kept.Length);
                // Here the expected point is the part's position (5, 0, 5), with the same 0.75 m
                // allowance.
                Assert.All(kept, position => Assert.True(Vector3.Distance(position, new Vector3(5, 0, 5)) <= 0.75f, position.ToString()));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { player.gameObject, rock.gameObject, stone })
                    Object.Destroy(gameObject);
            }
        }
    }
}
