/*
 * Checks that growing a vine segment writes its new position into the segment's ZDO only when this
 * session owns that ZDO. For another owner the transform still moves up one unit, but the saved
 * position stays at the origin.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class VineSegmentPositionTests
    {
        [Fact]
        public void AGrownSegmentsSavedPositionFollowsItOnlyOnItsOwner()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject mine = new GameObject("VineMine"), theirs = new GameObject("VineTheirs");
            try
            {
                new ZDOMan(64);
                // Gives the segment a ZNetView whose ZDO has the given owner, then runs the
                // private Grow on a new Vine by reflection.
                ZDO Grow(GameObject segment, long owner)
                {
                    ZDO zdo = segment.AddComponent<ZNetView>().GetZDO();
                    zdo.SetOwner(owner);
                    AccessTools.Method(typeof(Vine), "Grow").Invoke(segment.AddComponent<Vine>(), null);
                    return zdo;
                }
                Assert.Equal(Vector3.up, Grow(mine, ZDOMan.GetSessionID()).GetPosition());
                // Owner 99 differs from this session's ID, so the ZDO keeps its zero position.
                Assert.Equal(Vector3.zero, Grow(theirs, 99).GetPosition());
                Assert.Equal(Vector3.up, theirs.transform.position);
            }
            finally
            {
                Object.Destroy(mine);
                Object.Destroy(theirs);
                ZDOMan.instance = objects;
            }
        }
    }
}
