/*
 * Checks how a MonsterAI picks food in UpdateConsumeItem: it should head for the nearest item it
 * may eat within 30 metres, while its own m_consumeSearchRange stays at 5. Each item is built with
 * a ZNetView, a Rigidbody, a small collider and the item layer. The boar lists only the near
 * raspberry's ItemDrop. The far one shares its name, and the stone at 3 m is nearer but never
 * listed.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureFeedingTests
    {
        [Fact]
        public void AHungryAnimalGoesForTheNearestFoodItLikesWithinThirtyMetres()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("FeedingWorld"), boar = null, near = null, far = null, stone = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                ItemDrop Item(string name, float z)
                {
                    GameObject body = new GameObject(name, typeof(ZNetView), typeof(Rigidbody));
                    body.layer = LayerMask.NameToLayer("item");
                    body.AddComponent<SphereCollider>().radius = 0.2f;
                    body.transform.position = new Vector3(0f, 0f, z);
                    ItemDrop item = body.AddComponent<ItemDrop>();
                    item.m_itemData.m_shared.m_name = "$item_" + name;
                    return item;
                }
                // The two raspberries get the same name; the stone is the nearest item, at 3 m,
                // and is never added to m_consumeItems.
                ItemDrop berries = Item("FeedingRaspberry", 20f), later = Item("FeedingRaspberry", 28f), rock = Item("FeedingStone", 3f);
                (near, far, stone) = (berries.gameObject, later.gameObject, rock.gameObject);
                boar = new GameObject("FeedingBoar", typeof(ZNetView));
                Character animal = boar.AddComponent<Character>();
                MonsterAI ai = boar.AddComponent<MonsterAI>();
                ai.m_consumeItems.Add(berries);
                // Twenty metres is past its own five-metre search, but the widened one finds the nearer berries.
                Assert.True(ai.UpdateConsumeItem(null, 0.02f));
                Assert.Same(berries, ai.m_consumeTarget);
                // Positive z movement shows it turned toward the berries at z = 20.
                Assert.True(animal.m_moveDir.z > 0f);
                // The wider search does not write itself back into this field; the boar's own
                // range reads 5 afterwards.
                Assert.Equal(5f, ai.m_consumeSearchRange);
                // Food beyond thirty metres is not sought.
                (near.transform.position, far.transform.position) = (new Vector3(0f, 0f, 35f), new Vector3(0f, 0f, 45f));
                // At 35 and 45 m both raspberries lie past 30, so nothing is chosen and the
                // earlier target is cleared.
                Assert.False(ai.UpdateConsumeItem(null, 0.02f));
                Assert.Null(ai.m_consumeTarget);
            }
            finally
            {
                // The guard skips entries that are still null if setup stopped before they were
                // assigned.
                foreach (GameObject gameObject in new[] { world, boar, near, far, stone }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
