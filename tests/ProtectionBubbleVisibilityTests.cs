/*
 * Wakes two scenes built with the same pieces and checks the render queue of the vfx_StaffShield
 * prefab's shared material. One scene runs as a client with no ZNet and must give 3100, just above
 * Unity's 3000 transparent queue. The other runs with a dedicated ZNet and must keep the default
 * 2000. The finally block puts back the replaced scene and ZNet and destroys what was built.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionBubbleVisibilityTests
    {
        [Fact]
        public void BubbleDrawsAfterOtherTransparentEffectsOnClientsOnly()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene previous, ZNet net) = (ZNetScene.instance, ZNet.instance);
            (ZNetScene client, GameObject clientWorld) = WakingScene.Build("piece_bathtub", "crystal_wall_1x1");
            (ZNetScene server, GameObject serverWorld) = WakingScene.Build("piece_bathtub", "crystal_wall_1x1");
            GameObject host = new GameObject("BubbleServer");
            try
            {
                // ZNet is cleared so the client scene wakes with no ZNet present.
                ZNet.instance = null;
                client.Awake();
                Material drawn = client.GetPrefab("vfx_StaffShield").GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal(3100, drawn.renderQueue);
                // A second wake keeps the material it made.
                client.Awake();
                Assert.Same(drawn, client.GetPrefab("vfx_StaffShield").GetComponent<MeshRenderer>().sharedMaterial);

                ZNet.instance = host.AddComponent<ZNet>();
                ZNet.instance.m_isDedicated = true;
                server.Awake();
                Assert.Equal(2000, server.GetPrefab("vfx_StaffShield").GetComponent<MeshRenderer>().sharedMaterial.renderQueue);
            }
            finally
            {
                (ZNetScene.instance, ZNet.instance) = (previous, net);
                foreach (GameObject made in new[] { clientWorld, serverWorld, host })
                    Object.Destroy(made);
            }
        }
    }
}
