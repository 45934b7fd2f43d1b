/*
 * Checks that a WearNTear piece resting on terrain keeps its support without a new check after the
 * terrain vanishes, while a raised piece is checked on every update. A box collider on the terrain
 * layer is the ground, with the floor at y 0 and the beam at y 3. Support is read from the private
 * m_support field after each UpdateWear(0f). The cached grounding is dropped by ClearCachedSupport
 * or by Heightmap.Regenerate.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GroundSupportTests
    {
        [Fact]
        public void APieceOnTheGroundSkipsItsSupportCheckUntilTheTerrainOrItsSupportChanges()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject ground = new GameObject("GroundTerrain"), floor = new GameObject("GroundFloor"), beam = new GameObject("GroundBeam");
            GameObject heights = new GameObject("GroundHeightmap");
            try
            {
                new ZDOMan(64);
                Heightmap terrain = heights.AddComponent<Heightmap>();
                ground.layer = LayerMask.NameToLayer("terrain");
                // The box gets center y -1 and height 2 below, which puts its top face at y 0,
                // exactly where the floor piece stands.
                BoxCollider box = ground.AddComponent<BoxCollider>();
                (box.center, box.size) = (new Vector3(0f, -1f, 0f), new Vector3(10f, 2f, 10f));
                WearNTear Piece(GameObject piece, Vector3 position)
                {
                    piece.transform.position = position;
                    piece.AddComponent<ZNetView>();
                    return piece.AddComponent<WearNTear>();
                }
                WearNTear grounded = Piece(floor, Vector3.zero), raised = Piece(beam, new Vector3(0f, 3f, 0f));
                float Support(WearNTear piece) => Traverse.Create(piece).Field("m_support").GetValue<float>();
                grounded.UpdateWear(0f);
                raised.UpdateWear(0f);
                Assert.Equal((100f, 90f), (Support(grounded), Support(raised)));
                // The ground goes away unseen: the grounded piece is not checked again, the raised one is.
                ground.SetActive(false);
                grounded.UpdateWear(0f);
                raised.UpdateWear(0f);
                Assert.Equal(100f, Support(grounded));
                // With the ground gone the raised piece is checked again and drops from 90 to 81,
                // compared to three decimal places.
                Assert.Equal(81f, Support(raised), 3);
                // A cleared support cache, or a terrain rebuild, brings the check back.
                Traverse.Create(grounded).Method("ClearCachedSupport").GetValue();
                grounded.UpdateWear(0f);
                // Once the cache is cleared the grounded piece finds no ground and falls from 100
                // to 90, the same first step the raised piece took.
                Assert.Equal(90f, Support(grounded), 3);
                ground.SetActive(true);
                grounded.UpdateWear(0f);
                Assert.Equal(100f, Support(grounded), 3);
                // With the ground back the check passes and caches again, so hiding the ground a
                // second time leaves 100 until Regenerate clears the cache.
                ground.SetActive(false);
                grounded.UpdateWear(0f);
                Assert.Equal(100f, Support(grounded), 3);
                terrain.Regenerate();
                grounded.UpdateWear(0f);
                Assert.Equal(90f, Support(grounded), 3);
            }
            finally
            {
                ZDOMan.instance = objects;
                foreach (GameObject gone in new[] { ground, floor, beam, heights })
                    Object.Destroy(gone);
            }
        }
    }
}
