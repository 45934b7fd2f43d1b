/*
 * Checks that a fireplace carrying Piece has its lowest detail level set to zero once started,
 * while a fireplace without Piece keeps its level. It also checks that an effect spawned later
 * under the built fire is changed on the spawned copy only. The Lods helper gives every group the
 * same two levels, 0.5 and 0.1, so any change shows against those values.
 */
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantFireEffectsTests
    {
        /// <summary>
        /// Two levels: the first ends at half screen height, the second at a tenth.
        /// </summary>
        private static LODGroup Lods(GameObject owner)
        {
            LODGroup group = owner.AddComponent<LODGroup>();
            group.SetLODs(new[] { new LOD { screenRelativeTransitionHeight = 0.5f }, new LOD { screenRelativeTransitionHeight = 0.1f } });
            return group;
        }

        [Fact]
        public void ABuiltFiresLowestDetailIsNeverCulledIncludingLateEffects()
        {
            _ = StartedPlugin.Plugin;
            GameObject built = new GameObject("piece_firepit"), wild = new GameObject("fire_pit_haldor"), effect = new GameObject("FireEffect");
            try
            {
                Fireplace Fire(GameObject fire, bool piece)
                {
                    if (piece) fire.AddComponent<Piece>();
                    fire.AddComponent<ZNetView>();
                    return fire.AddComponent<Fireplace>();
                }
                // The LOD groups sit on child objects, so the fireplace's handling has to reach
                // into its children.
                LODGroup builtLods = Lods(new GameObject("Flames")), wildLods = Lods(new GameObject("Flames"));
                builtLods.transform.SetParent(built.transform);
                wildLods.transform.SetParent(wild.transform);
                // Start is called by hand because no frame is run.
                Fire(built, true).Start();
                Fire(wild, false).Start();
                // Only the last level changes; the first keeps its 0.5.
                Assert.Equal((0.5f, 0f), (builtLods.GetLODs()[0].screenRelativeTransitionHeight, builtLods.GetLODs()[1].screenRelativeTransitionHeight));
                Assert.Equal(0.1f, wildLods.GetLODs()[1].screenRelativeTransitionHeight);
                // An effect loaded later under the built fire is kept too.
                Lods(effect);
                SoftReferencePrefabSpawner spawner = new GameObject("Spawner").AddComponent<SoftReferencePrefabSpawner>();
                spawner.transform.SetParent(built.transform);
                spawner.m_prefab = new SoftReference<GameObject>(effect);
                spawner.SpawnPrefab();
                // The spawned copy under the built fire reads zero while the source prefab still
                // reads 0.1, so the prefab itself is left as it was.
                Assert.Equal(0f, spawner.GetComponentInChildren<LODGroup>().GetLODs()[1].screenRelativeTransitionHeight);
                Assert.Equal(0.1f, effect.GetComponent<LODGroup>().GetLODs()[1].screenRelativeTransitionHeight);
            }
            finally
            {
                // The spawner hangs under built, so destroying built removes it too.
                foreach (GameObject gone in new[] { built, wild, effect })
                    Object.Destroy(gone);
            }
        }
    }
}
