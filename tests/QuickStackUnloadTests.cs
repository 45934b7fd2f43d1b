/*
 * Checks that ContainerFinder.AllContainers holds each Container built on a networked object and
 * loses one when its GameObject is destroyed, without dropping the other. Destroying the second
 * chest removes only that one, and destroying the first then removes it too.
 */
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackUnloadTests
    {
        [Fact]
        public void ADestroyedChestLeavesQuickStacksChestListAndTheOthersStay()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject first = new GameObject("piece_chest_wood"), second = new GameObject("piece_chest");
            try
            {
                new ZDOMan(64);
                Container Chest(GameObject body) { body.AddComponent<ZNetView>(); return body.AddComponent<Container>(); }
                Container kept = Chest(first), gone = Chest(second);
                Assert.Contains(kept, ContainerFinder.AllContainers);
                Assert.Contains(gone, ContainerFinder.AllContainers);
                Object.Destroy(second);
                Assert.DoesNotContain(gone, ContainerFinder.AllContainers);
                Assert.Contains(kept, ContainerFinder.AllContainers);
                Object.Destroy(first);
                Assert.DoesNotContain(kept, ContainerFinder.AllContainers);
            }
            finally
            {
                // Destroying again in finally covers a test that failed before its own Destroy
                // calls.
                Object.Destroy(first);
                Object.Destroy(second);
                // Only ZDOMan.instance needs restoring, because no player is set here.
                ZDOMan.instance = objects;
            }
        }
    }
}
