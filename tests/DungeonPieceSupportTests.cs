/*
 * Checks how long a building piece goes without wear, depending on where it stands. A piece in the
 * open world wears at once. An interior piece far from any room waits a short time. A piece beside
 * a loaded DungeonGenerator waits much longer, until its dungeon is destroyed. Each piece has its
 * own ZNetView, so its health lives in a ZDO of a fresh ZDOMan. The Worn helper reads that health
 * before and after one UpdateWear call at a chosen age.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonPieceSupportTests
    {
        [Fact]
        public void DungeonPiecesWaitForTheirDungeonBeforeWearing()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject dungeon = new GameObject("PieceDungeon");
            // The dungeon is kept inactive until its Room child and DungeonGenerator are both in
            // place, and only then woken.
            dungeon.SetActive(false);
            dungeon.transform.position = new Vector3(0f, 5000f, 0f);
            new GameObject("PieceRoom").transform.SetParent(dungeon.transform, false);
            dungeon.transform.GetChild(0).gameObject.AddComponent<Room>();
            dungeon.AddComponent<DungeonGenerator>();
            GameObject[] pieces = new GameObject[3];
            try
            {
                // A fresh ZDOMan gives each new ZNetView a ZDO to hold health; the finally block
                // restores the previous instance.
                new ZDOMan(64);
                dungeon.SetActive(true);
                WearNTear Piece(int index, Vector3 position)
                {
                    GameObject piece = pieces[index] = new GameObject("PieceBeam");
                    piece.transform.position = position;
                    piece.AddComponent<ZNetView>();
                    return piece.AddComponent<WearNTear>();
                }
                // In a loading dungeon, in an interior with no dungeon loaded, and in the open world.
                WearNTear roomed = Piece(0, new Vector3(5f, 5000f, 5f)), lone = Piece(1, new Vector3(640f, 5000f, 0f)), open = Piece(2, new Vector3(5f, 30f, 5f));
                float Worn(WearNTear piece, float age)
                {
                    ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
                    float before = zdo.GetFloat(ZDOVars.s_health);
                    // Passing Time.time plus age asks how the piece wears when it is age seconds
                    // old.
                    piece.UpdateWear(Time.time + age);
                    return before - zdo.GetFloat(ZDOVars.s_health);
                }
                // The open piece wears after 1 second. lone, at the same height but 640 units from
                // the room, waits past 5 seconds but not 11. roomed, beside the room, waits past
                // 100 seconds but not 121.
                Assert.True(Worn(open, 1f) > 0f);
                Assert.Equal(0f, Worn(lone, 5f));
                Assert.True(Worn(lone, 11f) > 0f);
                Assert.Equal(0f, Worn(roomed, 100f));
                Assert.True(Worn(roomed, 121f) > 0f);
                // Once its dungeon is gone, a piece waits only the short time.
                Object.Destroy(dungeon);
                // With the dungeon destroyed, roomed falls back to the same 11-second limit as
                // lone.
                Assert.True(Worn(roomed, 11f) > 0f);
            }
            finally
            {
                // The null check covers pieces never made, for example when a step above threw
                // before all three existed.
                foreach (GameObject gone in new[] { dungeon, pieces[0], pieces[1], pieces[2] })
                    if (gone) Object.Destroy(gone);
                ZDOMan.instance = objects;
            }
        }
    }
}
