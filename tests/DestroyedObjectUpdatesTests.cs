/*
 * Checks that once this peer destroys an object, a late data batch for it from another peer brings
 * it back only when this peer is the server, while a client ends it again. Batch builds the wire
 * form of a one-object batch from a live ZDO, so the test can replay it after the destroy through
 * RPC_ZDOData. The loop runs the same steps as client and then as server. A second, untouched
 * object is sent the same way to show that ordinary updates still land.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DestroyedObjectUpdatesTests
    {
        // One object in a data batch, as a peer sends it.
        private static ZPackage Batch(ZDO zdo, ushort ownerRevision)
        {
            ZPackage batch = new ZPackage(), data = new ZPackage();
            zdo.Serialize(data);
            batch.Write(0);
            batch.Write(zdo.m_uid);
            batch.Write(ownerRevision);
            batch.Write(zdo.DataRevision + 1u);
            batch.Write(0L);
            batch.Write(zdo.GetPosition());
            batch.Write(data);
            batch.Write(ZDOID.None);
            batch.SetPos(0);
            return batch;
        }

        [Fact]
        public void AClientEndsLateCopiesOfObjectsItDestroyed()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("DestroyedWorld");
            try
            {
                // Before any network: destroying an object just removes it.
                ZDOMan manager = new ZDOMan(64);
                ZDO loose = manager.CreateNewZDO(Vector3.zero, "DestroyedBox".GetStableHashCode());
                ZDOID looseId = loose.m_uid;
                manager.DestroyZDO(loose);
                Assert.Null(manager.GetZDO(looseId));

                world.AddComponent<ZNetScene>();
                ZNet client = world.AddComponent<ZNet>();
                // Only m_isServer changes between passes, so one manager is tested in both roles.
                foreach (bool server in new[] { false, true })
                {
                    client.m_isServer = server;
                    ZDO box = manager.CreateNewZDO(new Vector3(3f, 0f, 0f), "DestroyedBox".GetStableHashCode());
                    ZDO kept = manager.CreateNewZDO(new Vector3(5f, 0f, 0f), "DestroyedBox".GetStableHashCode());
                    // Both batches are built before the destroy, because Batch needs the live
                    // object's data.
                    ZPackage late = Batch(box, 3), update = Batch(kept, 3);
                    ZDOID id = box.m_uid;
                    manager.DestroyZDO(box);
                    // The server's late data brings the destroyed box back; only a client ends it again.
                    manager.RPC_ZDOData(null, late);
                    manager.RPC_ZDOData(null, update);
                    // The box exists afterwards exactly when this pass runs as server.
                    Assert.Equal(server, manager.GetZDO(id) != null);
                    Assert.NotNull(manager.GetZDO(kept.m_uid));
                }
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
