/*
 * Checks how a leveled moose picks and keeps one of two antler sets. The prefab sits under an
 * inactive world object, with a LevelEffects holding two setups that each enable their own child.
 * Each moose is instantiated on a pre-made ZDO that already holds its level, as when a zone loads.
 * The chosen set is read back from the ZDO under MooseAntlers.VariantKey, and a moose without a
 * saved set is expected to wait in CreatureSetupQueue for its owner. A fresh ZDOMan is used, and
 * the previous one is restored at the end.
 */
using System.Collections.Generic;
using System.Linq;
using StarLevelSystem.Data;
using StarLevelSystem.modules.CreatureSetup;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MooseAntlersTests
    {
        [Fact]
        public void LeveledMooseShowOneSavedAntlerSet()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            new ZDOMan(64);
            GameObject world = new GameObject("MooseWorld");
            // Keeps the prefab's components asleep; instantiated copies land at the scene root,
            // active, and wake there.
            world.SetActive(false);
            List<Character> made = new List<Character>();
            try
            {
                GameObject prefab = WakingScene.Prefab<ZNetView>(world, "Moose").gameObject;
                prefab.AddComponent<Character>();
                LevelEffects effects = prefab.AddComponent<LevelEffects>();
                for (int setup = 0; setup < 2; setup++)
                {
                    GameObject antlers = new GameObject("Antlers" + setup);
                    antlers.transform.SetParent(prefab.transform);
                    effects.m_levelSetups.Add(new LevelEffects.LevelSetup { m_enableObject = antlers });
                }
                Character Moose(int level)
                {
                    // A moose whose level is already saved, as when its zone loads.
                    prefab.GetComponent<Character>().m_level = level;
                    // The copy's ZNetView picks up m_initZDO when it wakes, so the level set below
                    // is already saved before any setup runs.
                    ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Moose".GetStableHashCode());
                    ZNetView.m_initZDO.Set(ZDOVars.s_level, level);
                    Character moose = Object.Instantiate(prefab).GetComponent<Character>();
                    made.Add(moose);
                    return moose;
                }
                bool[] Shown(Character moose) => moose.GetComponent<LevelEffects>().m_levelSetups.Select(setup => setup.m_enableObject.activeSelf).ToArray();

                // A three-star moose shows one of the two antler sets and keeps its choice.
                Character bull = Moose(3);
                int variant = bull.m_nview.GetZDO().GetInt(MooseAntlers.VariantKey);
                Assert.InRange(variant, 1, 2);
                // Variant 1 shows only the first set and variant 2 only the second, so variant 2
                // gives {false, true}.
                Assert.Equal(new[] { variant == 1, variant == 2 }, Shown(bull));
                // Until a set is saved, a leveled moose waits for its owner's setup.
                bull.m_nview.GetZDO().Set(MooseAntlers.VariantKey, 0);
                Assert.True(CreatureSetupQueue.AwaitsOwnerPass(bull, bull.m_nview.GetZDO()));
                // A one-star moose grows none.
                Assert.Equal(new[] { false, false }, Shown(Moose(1)));
            }
            finally
            {
                foreach (Character character in made)
                {
                    CompositeLazyCache.Entries.Remove(character);
                    // Frees the extra data kept for each moose's ZDO before its object is
                    // destroyed.
                    ZDOExtraData.Release(character.m_nview.GetZDO().m_uid);
                    Object.Destroy(character.gameObject);
                }
                Object.Destroy(world);
                ZDOMan.instance = objects;
            }
        }
    }
}
