using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GraveDeliveryTests
    {
        [Fact]
        public void AClientSendsItsNewGraveToTheServerAtOnce()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("GraveWorld");
            List<GameObject> graves = new List<GameObject>();
            try
            {
                ZNet client = world.AddComponent<ZNet>();
                client.m_isServer = false;
                ZDOMan manager = new ZDOMan(64);
                client.OnNewConnection(new ZNetPeer(new ZSteamSocket("grave-server"), true) { m_uid = 7 });
                ZDOMan.ZDOPeer server = Traverse.Create(manager).Field<List<ZDOMan.ZDOPeer>>("m_peers").Value[0];
                ZDO Grave(long owner)
                {
                    GameObject grave = new GameObject("Player_tombstone");
                    graves.Add(grave);
                    grave.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
                    grave.AddComponent<TombStone>().Setup("Ragnar", 1);
                    return grave.GetComponent<ZNetView>().GetZDO();
                }
                ZDO mine = Grave(ZDOMan.GetSessionID());
                Assert.True(server.m_zdos.ContainsKey(mine.m_uid));
                Assert.False(server.ShouldSend(mine));
                // A grave another client owns is left to its owner.
                ZDO theirs = Grave(99);
                Assert.False(server.m_zdos.ContainsKey(theirs.m_uid));
            }
            finally
            {
                foreach (GameObject gone in graves)
                    Object.Destroy(gone);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
