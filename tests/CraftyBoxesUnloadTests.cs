/*
 * Checks that Boxes keeps its container registry in step with building pieces being destroyed. A
 * chest piece and a plain wall each carry a ZNetView and a WearNTear, but only the chest has a
 * Container. Destroying a piece queues its container in ContainersToRemove, and the next
 * UpdateContainers call takes it out of Containers.
 */
using AzuCraftyBoxes.Util.Functions;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftyBoxesUnloadTests
    {
        [Fact]
        public void RemovingAChestPieceTakesItsChestOutOfTheRegistryAndAPlainWallIsNotSearched()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects) = (ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("UnloadWorld"), chestPiece = new GameObject("piece_chest_wood"), wall = new GameObject("wood_wall");
            try
            {
                // The new manager is not stored; the previous ZDOMan.instance is put back in the
                // finally block.
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                chestPiece.AddComponent<ZNetView>();
                WearNTear chestWear = chestPiece.AddComponent<WearNTear>();
                Container chest = chestPiece.AddComponent<Container>();
                wall.AddComponent<ZNetView>();
                WearNTear wallWear = wall.AddComponent<WearNTear>();
                Boxes.UpdateContainers();
                Assert.Contains(chest, Boxes.Containers);
                // The wall has no Container, so destroying it leaves the removal queue empty.
                wallWear.Destroy();
                Assert.Empty(Boxes.ContainersToRemove);
                chestWear.Destroy();
                Assert.Contains(chest, Boxes.ContainersToRemove);
                Boxes.UpdateContainers();
                Assert.DoesNotContain(chest, Boxes.Containers);
            }
            finally
            {
                foreach (GameObject gone in new[] { world, chestPiece, wall })
                    Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance) = (scene, objects);
                // Refreshing after the scene and manager are restored rebuilds the registry
                // against them, so this test's chest is not carried into later tests.
                Boxes.UpdateContainers();
            }
        }
    }
}
