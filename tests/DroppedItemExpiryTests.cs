/*
 * Checks a configurable lifetime for dropped items. An item older than DroppedItemLifetimeHours is
 * removed on SlowUpdate, even when no peer owns it, unless a player is near. A LootBeam on such an
 * item stays disabled until the item has been kept. The config value and the replaced singletons
 * are restored in finally.
 */
using EpicLoot.LootBeams;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DroppedItemExpiryTests
    {
        [Fact]
        public void DroppedItemsExpireAfterTheConfiguredHoursEvenUnownedAndKeepTheirBeamUntilThen()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, float hours) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Plugin.DroppedItemLifetimeHours.Value);
            GameObject world = new GameObject("ExpiryWorld");
            Player player = new GameObject("ExpiryPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                ZNet zNet = world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                // Net time is 10000 seconds, so an age in seconds gives a spawn time of 10000
                // minus that age.
                zNet.m_netTime = 10000;
                // 0.5 hours is 1800 seconds.
                Plugin.DroppedItemLifetimeHours.Value = 0.5f;
                player.transform.position = new Vector3(100f, 0f, 0f);
                ItemDrop Drop(bool owned, float age)
                {
                    GameObject item = new GameObject("ExpiryWood");
                    item.AddComponent<ZNetView>();
                    ItemDrop drop = item.AddComponent<ItemDrop>();
                    // Spawn time is stored in ticks: for an age of 1000 it is 9000 seconds times
                    // TicksPerSecond.
                    drop.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, (long)((zNet.m_netTime - age) * System.TimeSpan.TicksPerSecond));
                    if (!owned) drop.GetComponent<ZNetView>().GetZDO().SetOwner(0L);
                    return drop;
                }
                // Half an hour, not the game's hour: an older item goes, a younger one stays.
                ItemDrop young = Drop(true, 1000f), old = Drop(true, 2000f);
                young.SlowUpdate();
                old.SlowUpdate();
                Assert.True((bool)young && !old);
                // An expired item that nobody owns goes too; its ownership is taken only for that.
                ItemDrop unowned = Drop(false, 2000f), fresh = Drop(false, 1000f);
                unowned.SlowUpdate();
                fresh.SlowUpdate();
                Assert.True(!unowned && fresh && !fresh.GetComponent<ZNetView>().GetZDO().HasOwner());
                // With a player near, an expired item stays; its loot beam is held until it is kept.
                player.transform.position = new Vector3(5f, 0f, 0f);
                ItemDrop kept = Drop(false, 2000f);
                LootBeam beam = kept.gameObject.AddComponent<LootBeam>();
                beam.Start();
                // The beam starts disabled, and only SlowUpdate, once it keeps the item, turns it
                // on.
                Assert.False(beam.enabled);
                kept.SlowUpdate();
                Assert.True(kept && beam.enabled);
                // old and unowned were destroyed by the code under test, so only the survivors are
                // destroyed here.
                Object.Destroy(young.gameObject);
                Object.Destroy(fresh.gameObject);
                Object.Destroy(kept.gameObject);
            }
            finally
            {
                Plugin.DroppedItemLifetimeHours.Value = hours;
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
