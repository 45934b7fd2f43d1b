/*
 * Checks that waking the scene joins a moose prefab's two solid body capsules into one convex
 * MeshCollider. The hull is built only once even when ZNetScene.Awake runs twice, and copies share
 * the body's physics material. A second prefab with a single capsule is left unchanged, and the
 * feature is reported as disabled for it through DisabledFeatures.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MooseBodyTests
    {
        [Fact]
        public void MooseBodyCapsulesJoinInOneHull()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scenes = ZNetScene.instance;
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject clone = null;
            try
            {
                CapsuleCollider moose = WakingScene.Prefab<CapsuleCollider>(world, "Moose");
                // A material of its own, so the clone check below can recognise it by reference.
                moose.material = new PhysicsMaterial();
                GameObject neck = new GameObject("Neck");
                neck.transform.SetParent(moose.transform);
                CapsuleCollider head = neck.AddComponent<CapsuleCollider>();
                (head.center, head.direction) = (new Vector3(0f, 1f, 1f), 2);
                // A trigger capsule on the same neck; the single hull still forms with it present.
                neck.AddComponent<CapsuleCollider>().isTrigger = true;
                CapsuleCollider spirit = WakingScene.Prefab<CapsuleCollider>(world, "Moose_spiritcaller");
                scene.m_prefabs.AddRange(new[] { moose.gameObject, spirit.gameObject });
                scene.Awake();
                // The second wake must not add a second hull.
                scene.Awake();

                // One convex hull over both body capsules, once however often the scene wakes.
                MeshCollider hull = moose.GetComponentsInChildren<MeshCollider>(true).Single();
                Assert.True(hull.convex);
                Assert.Equal(128, hull.sharedMesh.vertices.Length);
                clone = Object.Instantiate(moose.gameObject);
                Assert.Same(moose.material, clone.GetComponentInChildren<MeshCollider>().sharedMaterial);
                // A moose with one capsule keeps its body and the feature is reported off for it.
                Assert.Empty(spirit.GetComponentsInChildren<MeshCollider>(true));
                Assert.Contains("Moose_spiritcaller no longer has two body capsules", DisabledFeatures.Summary);
            }
            finally
            {
                // Clears the disabled state the spiritcaller caused, so later tests start with the
                // feature on.
                DisabledFeatures.Set("Moose shoreline collision", null);
                ZNetScene.instance = scenes;
                Object.Destroy(world);
                if (clone) Object.Destroy(clone);
            }
        }
    }
}
