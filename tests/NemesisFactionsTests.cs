/*
 * Checks that a Nemesis spawn keeps the faction it was sent with. This holds on the creature
 * itself, on a copy that wakes on the same ZDO as a reload does, and on both halves a Splitter
 * leaves when it dies; the halves also keep its saved name. A plain copy of the prefab keeps the
 * prefab's own AnimalsVeg faction. Every character made, halves included, is tracked so its cache
 * entry, ZDO extra data and object can be cleared, and the four static instances are restored.
 */
using System.Collections.Generic;
using System.Linq;
using StarLevelSystem.Data;
using StarLevelSystem.modules.NemesisSystem;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NemesisFactionsTests
    {
        [Fact]
        public void NemesisFactionOutlivesReloadsAndPassesToSplits()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZDOMan objects, ZoneSystem zones, WorldGenerator generator) = (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            List<Character> made = new List<Character>();
            try
            {
                GameObject prefab = WakingScene.Prefab<ZNetView>(world, "NemesisGreydwarf").gameObject;
                prefab.AddComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
                scene.m_prefabs.Add(prefab);
                // Wakes the scene again after the prefab has been added to its list.
                scene.Awake();
                new ZDOMan(64);
                (ZoneSystem.instance, WorldGenerator.instance) = (world.AddComponent<ZoneSystem>(), new WorldGenerator());

                // A Nemesis spawn keeps the faction it was sent with, also when its ZDO wakes again.
                Character nemesis = NemesisRemoteSpawnControl.SpawnNemesisSpawn(prefab, Vector3.zero, Character.Faction.Dverger);
                made.Add(nemesis);
                Assert.Equal(Character.Faction.Dverger, nemesis.m_faction);
                // The next copy wakes on the nemesis's own ZDO, as it would when its zone reloads.
                ZNetView.m_initZDO = nemesis.m_nview.GetZDO();
                Character reloaded = Object.Instantiate(prefab).GetComponent<Character>();
                made.Add(reloaded);
                Assert.Equal(Character.Faction.Dverger, reloaded.m_faction);
                Character plain = Object.Instantiate(prefab).GetComponent<Character>();
                made.Add(plain);
                Assert.Equal(Character.Faction.AnimalsVeg, plain.m_faction);

                // A named Nemesis Splitter dies: both halves keep its faction and name.
                nemesis.m_nview.GetZDO().Set("SLS_NAME", "Grimtooth");
                // Marks the nemesis as a Major Splitter in its local cache before it dies.
                CompositeLazyCache.GetAndSetLocalCache(nemesis).CreatureModifiers["Splitter"] = global::StarLevelSystem.common.DataObjects.ModifierType.Major;
                List<Character> before = Character.GetAllCharacters().ToList();
                nemesis.OnDeath();
                // Any characters that exist after the death but not before are taken as the
                // halves.
                List<Character> halves = Character.GetAllCharacters().Except(before).ToList();
                made.AddRange(halves);
                Assert.Equal(2, halves.Count);
                Assert.All(halves, half => Assert.Equal(Character.Faction.Dverger, half.m_faction));
                Assert.All(halves, half => Assert.Equal("Grimtooth", half.m_nview.GetZDO().GetString("SLS_NAME")));
            }
            finally
            {
                foreach (Character character in made)
                {
                    CompositeLazyCache.Entries.Remove(character);
                    // The dead one already left the world.
                    if (!character) continue;
                    ZDOExtraData.Release(character.m_nview.GetZDO().m_uid);
                    Object.Destroy(character.gameObject);
                }
                Object.Destroy(world);
                (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (scenes, objects, zones, generator);
            }
        }
    }
}
