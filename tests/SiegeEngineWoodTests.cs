/*
 * Checks that destroying a WearNTear piece empties the queue of a smelter mounted under it, while
 * a smelter standing apart keeps its queue. ZNet, ZNetScene and a new ZDOMan are set up because
 * every object uses a ZNetView, and the queue is stored in each view's ZDO. The three static
 * instances are saved at the start and restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SiegeEngineWoodTests
    {
        [Fact]
        public void ASmelterOnADestroyedPieceDropsItsQueue()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("SiegeWorld"), engine = new GameObject("SiegeEngine"), ground = new GameObject("SiegeKiln");
            try
            {
                // Made before any ZNetView is added so the views below get their ZDOs from this
                // manager.
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                engine.AddComponent<ZNetView>();
                WearNTear frame = engine.AddComponent<WearNTear>();
                GameObject mounted = new GameObject("SiegeSmelter");
                // Being a child of the engine is what ties this smelter to the piece being
                // destroyed.
                mounted.transform.SetParent(engine.transform);
                mounted.AddComponent<ZNetView>();
                Smelter smelter = mounted.AddComponent<Smelter>();
                // Kept as a reference so the count can still be read after the piece is destroyed.
                ZDO queue = mounted.GetComponent<ZNetView>().GetZDO();
                queue.Set(ZDOVars.s_queued, 3);
                // A smelter standing on its own keeps its queue.
                ground.AddComponent<ZNetView>();
                ground.AddComponent<Smelter>();
                ground.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_queued, 2);
                // Queues start at 3 on the mounted smelter and 2 on the ground one; only the
                // mounted one should drop to 0.
                frame.Destroy();
                Assert.Equal(0, queue.GetInt(ZDOVars.s_queued));
                Assert.Equal(2, ground.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, engine, ground })
                    Object.Destroy(gone);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
