using System.Collections.Generic;
using System.Linq;
using StarLevelSystem.Data;
using StarLevelSystem.modules.NemesisSystem;
using UnityEngine;
using Xunit;
using static StarLevelSystem.common.DataObjects;

namespace EpicLootProgressionFix.Tests
{
    public class NemesisHuntingPacksTests
    {
        [Fact]
        public void AmbushesOverLavaMoveToDryGroundOrAreSkipped()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZDOMan objects, ZoneSystem zones, WorldGenerator generator) = (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            NemesisChanceEntry rule = new NemesisChanceEntry { SpawnConfig = new List<string> { "NemesisTroll" } };
            GameObject lava = new GameObject("LavaField"), dry = new GameObject("DryField"), prey = new GameObject("AmbushedHero");
            try
            {
                GameObject troll = WakingScene.Prefab<ZNetView>(world, "NemesisTroll").gameObject;
                troll.AddComponent<Character>().m_name = "NemesisTroll";
                scene.m_prefabs.Add(troll);
                scene.Awake();
                new ZDOMan(64);
                (ZoneSystem.instance, WorldGenerator.instance) = (world.AddComponent<ZoneSystem>(), new WorldGenerator { m_biome = Heightmap.Biome.AshLands });
                Heightmap Field(GameObject field, Vector3 center, int width, bool isLava)
                {
                    field.transform.position = center;
                    Heightmap map = field.AddComponent<Heightmap>();
                    (map.m_width, map.m_biome, map.m_isLava) = (width, Heightmap.Biome.AshLands, isLava);
                    return map;
                }
                Field(lava, new Vector3(0f, 40f, 0f), 4, true);
                Heightmap ground = Field(dry, new Vector3(20f, 40f, 0f), 24, false);
                prey.transform.position = new Vector3(0f, 40f, 0f);
                Character hero = prey.AddComponent<Character>();
                NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps.Add(rule);
                Character[] Trolls() => Character.GetAllCharacters().Where(character => character.m_name == "NemesisTroll" && character.gameObject.activeInHierarchy).ToArray();

                // The hero stands in lava: the ambush comes from the dry ground nearby.
                NemesisActions.NemesisRandomSpawner(hero);
                Character ambusher = Assert.Single(Trolls());
                Assert.True(ground.IsPointInside(ambusher.transform.position), ambusher.transform.position.ToString());
                Assert.True(Vector3.Distance(ambusher.transform.position, prey.transform.position) <= 30f);
                // With no dry ground within reach the ambush is skipped.
                Object.DestroyImmediate(dry);
                NemesisActions.NemesisRandomSpawner(hero);
                Assert.Single(Trolls());
            }
            finally
            {
                NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps.Remove(rule);
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name == "NemesisTroll").ToList())
                {
                    if (each.m_nview?.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(each.gameObject);
                }
                foreach (GameObject each in new[] { lava, dry, prey, world }) if (each) Object.Destroy(each);
                (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (scenes, objects, zones, generator);
            }
        }
    }
}
