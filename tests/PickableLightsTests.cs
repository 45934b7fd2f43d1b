/*
 * Checks what waking a ZNetScene does to its prefabs. A non-spot light under a pickable prefab
 * gains SurfaceLighting, and that prefab's always-simulating particle system switches to pausing
 * when culled. A spot light under the same pickable keeps its components, and so does a ground
 * torch that is no pickable, whose particles also keep their culling mode. The previous ZNetScene
 * instance is restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PickableLightsTests
    {
        [Fact]
        public void PickablePrefabsGetSurfaceLightingAndPauseCulledParticles()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene previous = ZNetScene.instance;
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            try
            {
                Pickable berries = WakingScene.Prefab<Pickable>(world, "Pickable_Glowberries");
                Light glow = new GameObject("glow").AddComponent<Light>();
                glow.transform.SetParent(berries.transform);
                // The glow light is switched off, so the change has to reach lights on inactive
                // children too.
                glow.gameObject.SetActive(false);
                ParticleSystem sparks = berries.gameObject.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule sparksMain = sparks.main;
                sparksMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // A spot light and a prefab that is no pickable stay as they are.
                Light spot = new GameObject("spot").AddComponent<Light>();
                (spot.type, spot.transform.parent) = (LightType.Spot, berries.transform);
                Light torch = WakingScene.Prefab<Light>(world, "piece_groundtorch");
                ParticleSystem smoke = torch.gameObject.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule smokeMain = smoke.main;
                smokeMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // Both prefabs are appended to the scene's list before Awake, which is the only
                // call made before the assertions.
                scene.m_prefabs.AddRange(new[] { berries.gameObject, torch.gameObject });
                scene.Awake();
                Assert.NotNull(glow.GetComponent<SurfaceLighting>());
                Assert.Null(spot.GetComponent<SurfaceLighting>());
                Assert.Null(torch.GetComponent<SurfaceLighting>());
                Assert.Equal(ParticleSystemCullingMode.Pause, sparks.main.cullingMode);
                // The torch's smoke keeps AlwaysSimulate, so the culling change depends on the
                // prefab being a pickable.
                Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, smoke.main.cullingMode);
            }
            finally
            {
                Object.Destroy(world);
                ZNetScene.instance = previous;
            }
        }
    }
}
