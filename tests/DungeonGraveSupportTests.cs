/*
 * Checks DungeonGraveSupport and PlayerGraveSupport, which are present on a grave once TombStone
 * is added. Grave builds a tombstone with a rigidbody and an optional saved death point, then
 * leaves only one of the two enabled. Crypt builds a raised dungeon with a room and a floor. Each
 * test advances a frame, then reads the position, the stored position and the rigidbody's
 * constraints.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonGraveSupportTests
    {
        // A grave as the game spawns it, with only the dungeon job's support left running.
        internal static GameObject Grave(Vector3 at, Vector3? death, bool dungeonJob)
        {
            GameObject grave = new GameObject("DungeonGrave");
            grave.transform.position = at;
            ZNetView view = grave.AddComponent<ZNetView>();
            // The rigidbody's position is set as well, so physics starts from the same point as
            // the transform.
            grave.AddComponent<Rigidbody>().position = at;
            grave.AddComponent<BoxCollider>();
            grave.AddComponent<TombStone>();
            // The death point is saved only when one is given; null leaves no spawn point in the
            // data.
            if (death is Vector3 point) view.GetZDO().Set(ZDOVars.s_spawnPoint, point);
            // Both support components are fetched right after TombStone is added, and one of them
            // is switched off so the other acts alone.
            if (dungeonJob) grave.GetComponent<PlayerGraveSupport>().enabled = false;
            else grave.GetComponent<DungeonGraveSupport>().enabled = false;
            return grave;
        }

        // A crypt raised above the world: one room over a floor whose top is at 5000.
        internal static GameObject Crypt()
        {
            GameObject crypt = new GameObject("DungeonCrypt");
            crypt.transform.position = new Vector3(0f, 5000f, 0f);
            GameObject room = new GameObject("Room"), floor = new GameObject("Floor");
            room.transform.SetParent(crypt.transform);
            // The room's centre is at 5002 in world terms, above the floor.
            room.transform.localPosition = new Vector3(0f, 2f, 0f);
            room.AddComponent<Room>();
            floor.transform.SetParent(crypt.transform);
            // The floor's centre is at 4999 and its box is 2 high, so its top is at 5000.
            floor.transform.localPosition = new Vector3(0f, -1f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 2f, 20f);
            // DungeonGenerator is added last, once the room and floor already exist beneath it.
            crypt.AddComponent<DungeonGenerator>();
            return crypt;
        }

        [Fact]
        public void AGraveThatFellBelowItsDungeonIsPutBackOnTheFloorUnderItsDeathPoint()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            GameObject crypt = Crypt();
            // This grave lies 100 below its death point, which is just above the floor.
            GameObject fallen = Grave(new Vector3(1f, 4900f, 1f), new Vector3(1f, 5001f, 1f), true);
            GameObject outside = Grave(new Vector3(3f, 10f, 3f), new Vector3(3f, 10f, 3f), true);
            GameObject unknown = Grave(new Vector3(5f, 4000f, 5f), null, true);
            try
            {
                // One frame lets the enabled support component act.
                Frames.Step();
                // The collider's bottom rests 0.08 above the floor, in the world and in its data.
                Assert.Equal(5000.58f, fallen.transform.position.y, 3);
                Assert.Equal(5000.58f, fallen.GetComponent<ZNetView>().GetZDO().GetPosition().y, 3);
                // Once placed, the grave is left free to move.
                Assert.Equal(RigidbodyConstraints.None, fallen.GetComponent<Rigidbody>().constraints);
                // A death on the surface is left to the game.
                Assert.Equal(10f, outside.transform.position.y);
                Assert.Equal(RigidbodyConstraints.None, outside.GetComponent<Rigidbody>().constraints);
                // A grave up in dungeon space with no saved death point is held where it is.
                Assert.Equal(4000f, unknown.transform.position.y);
                // Freezing all axes and turning gravity off stop it from falling any further.
                Assert.Equal(RigidbodyConstraints.FreezeAll, unknown.GetComponent<Rigidbody>().constraints);
                Assert.False(unknown.GetComponent<Rigidbody>().useGravity);
            }
            finally
            {
                foreach (GameObject gone in new[] { crypt, fallen, outside, unknown }) Object.Destroy(gone);
            }
        }

        [Fact]
        public void AHeldGraveThatFloatsOnANewBodyFreesTheOldOneAndHoldsTheNew()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            GameObject held = Grave(new Vector3(5f, 4000f, 5f), null, true);
            try
            {
                Frames.Step();
                Rigidbody own = held.GetComponent<Rigidbody>();
                Assert.Equal(RigidbodyConstraints.FreezeAll, own.constraints);
                // The dummy body is a child of the grave, and FloatingTerrain is given it as its
                // m_dummyBody.
                GameObject dummy = new GameObject("FloatingBody");
                dummy.transform.SetParent(held.transform);
                held.AddComponent<FloatingTerrain>().m_dummyBody = dummy.AddComponent<Rigidbody>();
                Frames.Step();
                // The grave's own body is released with gravity back on, and the freeze moves to
                // the dummy body.
                Assert.Equal((RigidbodyConstraints.None, true), (own.constraints, own.useGravity));
                Assert.Equal(RigidbodyConstraints.FreezeAll, held.GetComponent<FloatingTerrain>().m_dummyBody.constraints);
            }
            finally
            {
                Object.Destroy(held);
            }
        }
    }
}
