using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlayerGraveSupportTests
    {
        [Fact]
        public void AGraveIsHeldUntilItsSurroundingsLoadAndMovedBackToAReachableSpotInItsDungeon()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            GameObject crypt = DungeonGraveSupportTests.Crypt();
            GameObject fallen = DungeonGraveSupportTests.Grave(new Vector3(1f, 4900f, 1f), new Vector3(1f, 5001f, 1f), false);
            GameObject outside = DungeonGraveSupportTests.Grave(new Vector3(3f, 0.5f, 3f), new Vector3(3f, 0.5f, 3f), false);
            GameObject unknown = DungeonGraveSupportTests.Grave(new Vector3(5f, 4000f, 5f), null, false);
            try
            {
                // Frozen from the moment it spawns.
                Assert.Equal(RigidbodyConstraints.FreezeAll, outside.GetComponent<Rigidbody>().constraints);
                Frames.Step();
                // Set 0.05 above the floor under the death point, which stays recorded as the first death.
                ZDO data = fallen.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(5000.55f, fallen.transform.position.y, 3);
                Assert.Equal(5000.55f, data.GetPosition().y, 3);
                Assert.Equal(5001f, data.GetVec3(PlayerGraveSupport.OriginalDeath, Vector3.zero).y);
                Assert.Equal(fallen.transform.position, data.GetVec3(PlayerGraveSupport.LastSupported, Vector3.zero));
                Assert.Equal(RigidbodyConstraints.None, fallen.GetComponent<Rigidbody>().constraints);
                // On the loaded surface the grave is released where it lies.
                Assert.Equal(0.5f, outside.transform.position.y);
                Assert.Equal(RigidbodyConstraints.None, outside.GetComponent<Rigidbody>().constraints);
                // Up in dungeon space with no saved death point, it stays held.
                Assert.Equal(4000f, unknown.transform.position.y);
                Assert.Equal(RigidbodyConstraints.FreezeAll, unknown.GetComponent<Rigidbody>().constraints);
            }
            finally
            {
                foreach (GameObject gone in new[] { crypt, fallen, outside, unknown }) Object.Destroy(gone);
            }
        }
    }
}
