/*
 * Checks that the Staff_shield bubble is scaled by the ratio of its holder's capsule radius to the
 * radius on the registered prefab with the same name. The holders carry that prefab's name with
 * the clone suffix Unity gives instantiated objects. The scene is built while inactive so the
 * prefab is already listed when ZNetScene wakes.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionBubbleSizeTests
    {
        [Fact]
        public void BubbleFitsAHolderSmallerThanItsPrefab()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject world = new GameObject("BubbleScene"), bubble = new GameObject("vfx_StaffShield");
            GameObject prefab = new GameObject("Greydwarf", typeof(CapsuleCollider));
            prefab.GetComponent<CapsuleCollider>().radius = 0.5f;
            GameObject small = new GameObject("Greydwarf(Clone)", typeof(CapsuleCollider)), usual = new GameObject("Greydwarf(Clone)", typeof(CapsuleCollider));
            try
            {
                // Unity defers Awake for components added to an inactive object until activation,
                // so ZNetScene wakes with the prefab already in m_prefabs.
                world.SetActive(false);
                world.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
                world.SetActive(true);
                SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
                shield.name = "Staff_shield";
                shield.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = bubble } };
                // Sets the holder's radius, adds a Character and the shield, then returns the x
                // scale of the first spawned start effect.
                float Shield(GameObject holder, float radius)
                {
                    holder.GetComponent<CapsuleCollider>().radius = radius;
                    StatusEffect added = holder.AddComponent<Character>().GetSEMan().AddStatusEffect(shield);
                    return added.m_startEffectInstances[0].transform.localScale.x;
                }
                // A quarter-metre holder of a half-metre prefab gets a bubble half as large.
                Assert.Equal(0.5f, Shield(small, 0.25f), 4);
                Assert.Equal(1f, Shield(usual, 0.5f), 4);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, bubble, prefab, small, usual }) Object.Destroy(gameObject);
                ZNetScene.instance = scene;
            }
        }
    }
}
