/*
 * Checks that a creature's lowest level of detail drops to a height of zero, so it is never culled
 * by distance, once BaseAI or Leviathan is added. On a dedicated server the 0.1 it was given
 * stays.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantCreatureMeshesTests
    {
        [Fact]
        public void WakingCreaturesKeepTheirLastMeshAtAnyDistanceExceptOnADedicatedServer()
        {
            _ = StartedPlugin.Plugin;
            ZNet net = ZNet.instance;
            GameObject server = new GameObject("DedicatedServer"), wolf = new GameObject("Wolf"), serpent = new GameObject("Serpent"), far = new GameObject("ServerWolf");
            try
            {
                // Builds two levels at 0.5 and 0.1 before adding T, so anything that reacts to T's
                // arrival finds the group, then reads the second level back.
                float LastHeight<T>(GameObject creature) where T : Component
                {
                    LODGroup group = creature.AddComponent<LODGroup>();
                    group.SetLODs(new[] { new LOD { screenRelativeTransitionHeight = 0.5f }, new LOD { screenRelativeTransitionHeight = 0.1f } });
                    creature.AddComponent<T>();
                    return group.GetLODs()[1].screenRelativeTransitionHeight;
                }
                // With no ZNet at all, the creature is handled as if it were on a playing peer.
                ZNet.instance = null;
                Assert.Equal(0f, LastHeight<BaseAI>(wolf));
                Assert.Equal(0f, LastHeight<Leviathan>(serpent));
                ZNet dedicated = server.AddComponent<ZNet>();
                ZNet.instance = dedicated;
                dedicated.m_isDedicated = true;
                Assert.Equal(0.1f, LastHeight<BaseAI>(far));
            }
            finally
            {
                ZNet.instance = net;
                // Each test object is destroyed whether or not an assertion failed.
                foreach (GameObject each in new[] { server, wolf, serpent, far }) Object.Destroy(each);
            }
        }
    }
}
