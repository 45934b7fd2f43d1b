/*
 * Checks that a creature prefab whose name ends in "_spiritcaller" has every renderer under its
 * level setups switched to its main material once the ZNetScene starts. Both prefabs are built the
 * same way, so only the name separates the spirit from the plain wolf, whose materials must stay
 * as they were. The scene object is kept inactive until its prefab list is filled.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritSummonPartsTests
    {
        /// <summary>
        /// Builds a prefab whose LevelEffects uses the given material on its main renderer and has
        /// one level setup that enables a child "armour" object holding a second renderer with two
        /// separate materials.
        /// </summary>
        private static (GameObject prefab, Renderer part) Creature(string name, Material main)
        {
            GameObject prefab = new GameObject(name), armour = new GameObject("armour");
            armour.transform.SetParent(prefab.transform);
            LevelEffects levels = prefab.AddComponent<LevelEffects>();
            levels.m_mainRender = prefab.AddComponent<MeshRenderer>();
            levels.m_mainRender.sharedMaterial = main;
            levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_enableObject = armour });
            Renderer part = armour.AddComponent<MeshRenderer>();
            // Two distinct materials, so a swap shows up as both becoming the main one.
            part.sharedMaterials = new[] { new Material((Shader)null), new Material((Shader)null) };
            return (prefab, part);
        }

        [Fact]
        public void SummonedSpiritsWearTheirMainMaterialOnEveryPart()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene previous = ZNetScene.instance;
            GameObject world = new GameObject("SpiritWorld");
            // Unity defers Awake on an inactive object, so the ZNetScene only starts once both
            // prefabs are in its list.
            world.SetActive(false);
            Material ghost = new Material((Shader)null), fur = new Material((Shader)null);
            (GameObject spirit, Renderer spiritPart) = Creature("Wolf_spiritcaller", ghost);
            (GameObject wolf, Renderer wolfPart) = Creature("Wolf", fur);
            // Taken before the scene starts, to compare with the wolf's materials afterwards.
            Material[] wolfMaterials = wolfPart.sharedMaterials;
            try
            {
                world.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { spirit, wolf });
                world.SetActive(true);
                Assert.Equal(new[] { ghost, ghost }, spiritPart.sharedMaterials);
                Assert.Equal(wolfMaterials, wolfPart.sharedMaterials);
            }
            finally
            {
                ZNetScene.instance = previous;
                foreach (GameObject made in new[] { world, spirit, wolf })
                    Object.Destroy(made);
            }
        }
    }
}
