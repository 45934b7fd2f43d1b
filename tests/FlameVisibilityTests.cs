/*
 * Checks when flame particle materials move to render queue 3100. One case is ZNetScene waking
 * with a prefab that holds a renderer named Torch_fire. The other is an EffectList creating an
 * effect whose particles use candleflame_flipbook. On a ZNet marked dedicated, the queue stays at
 * 2000. The test builds a scene of its own and puts the earlier ZNet and ZNetScene instances back
 * afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FlameVisibilityTests
    {
        /// <summary>
        /// The child's name is what tells a fire renderer from smoke, so each renderer gets its own
        /// named child carrying the one given material.
        /// </summary>
        private static ParticleSystemRenderer Particles(GameObject root, string name, Material material)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform);
            ParticleSystemRenderer renderer = child.AddComponent<ParticleSystemRenderer>();
            renderer.sharedMaterials = new[] { material };
            return renderer;
        }

        [Fact]
        public void FlameParticlesDrawLaterInPrefabsAndEffectsButNotOnADedicatedServer()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes) = (ZNet.instance, ZNetScene.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            Material flame = new Material(Shader.Find("Particles")) { name = "flame" };
            Material candle = new Material(Shader.Find("Particles")) { name = "candleflame_flipbook" };
            GameObject host = new GameObject("FlameHost");
            GameObject created = null;
            try
            {
                GameObject torch = WakingScene.Prefab<ZNetView>(world, "FlameTorch").gameObject;
                ParticleSystemRenderer fire = Particles(torch, "Torch_fire", flame), smoke = Particles(torch, "Smoke", flame);
                scene.m_prefabs.Add(torch);
                scene.Awake();
                // A flame on a fire renderer moves to a later queue; the same material on smoke stays.
                Assert.Equal((3100, 2000), (fire.sharedMaterials[0].renderQueue, smoke.sharedMaterials[0].renderQueue));
                // That material of its own still keeps the name flame.
                Assert.Equal("flame", fire.sharedMaterials[0].name);

                GameObject sparks = WakingScene.Prefab<Transform>(world, "FlameSparks").gameObject;
                Particles(sparks, "Sparks", candle);
                EffectList effects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sparks } } };
                foreach (bool dedicated in new[] { false, true })
                {
                    // Each pass adds a fresh ZNet with the dedicated flag set, and the end of the
                    // pass destroys it so the next pass adds its own.
                    host.AddComponent<ZNet>().m_isDedicated = dedicated;
                    created = effects.Create(Vector3.zero, Quaternion.identity)[0];
                    // 3100 on a client or host; 2000, left untouched, on a dedicated server.
                    Assert.Equal(dedicated ? 2000 : 3100, created.GetComponentInChildren<ParticleSystemRenderer>(true).sharedMaterials[0].renderQueue);
                    Object.Destroy(created);
                    Object.Destroy(host.GetComponent<ZNet>());
                }
            }
            finally
            {
                // created is null if an assertion failed before the first effect; the Unity
                // boolean check skips null and already destroyed objects.
                foreach (Object gone in new Object[] { world, host, flame, candle, created })
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZNetScene.instance) = (net, scenes);
            }
        }
    }
}
