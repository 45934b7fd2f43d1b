/*
 * Two tests of the Nemesis random spawner. The first puts a hero in a small lava heightmap next to
 * a wider dry one in the AshLands. It expects the ambushing troll to land on the dry ground within
 * 30 units, and no ambush once the dry ground is gone. The second registers a Meadows spawn rule
 * beside disabled "HuntingPack/<biome>/<name>" entries and expects two ambushes to deal the rule's
 * own pack and the Meadows boars, each marked as descending. A player outside the rule's biome
 * gets the rule's pack, unmarked.
 */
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
            // The rule names only the troll prefab registered below.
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
                // Builds an AshLands heightmap of the given width at a point, marked as lava or
                // not.
                Heightmap Field(GameObject field, Vector3 center, int width, bool isLava)
                {
                    field.transform.position = center;
                    Heightmap map = field.AddComponent<Heightmap>();
                    (map.m_width, map.m_biome, map.m_isLava) = (width, Heightmap.Biome.AshLands, isLava);
                    return map;
                }
                // Lava of width 4 under the hero at the origin; dry ground of width 24 centred 20
                // units along x.
                Field(lava, new Vector3(0f, 40f, 0f), 4, true);
                Heightmap ground = Field(dry, new Vector3(20f, 40f, 0f), 24, false);
                prey.transform.position = new Vector3(0f, 40f, 0f);
                Character hero = prey.AddComponent<Character>();
                NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps["LavaAmbush"] = rule;
                Character[] Trolls() => Character.GetAllCharacters().Where(character => character.m_name == "NemesisTroll" && character.gameObject.activeInHierarchy).ToArray();

                // The hero stands in lava: the ambush comes from the dry ground nearby.
                NemesisActions.NemesisRandomSpawner(hero);
                Character ambusher = Assert.Single(Trolls());
                Assert.True(ground.IsPointInside(ambusher.transform.position), ambusher.transform.position.ToString());
                // The ambusher must stand within 30 units of the hero.
                Assert.True(Vector3.Distance(ambusher.transform.position, prey.transform.position) <= 30f);
                // With no dry ground within reach the ambush is skipped.
                Object.DestroyImmediate(dry);
                NemesisActions.NemesisRandomSpawner(hero);
                // Still only the troll from before, so no new one was spawned.
                Assert.Single(Trolls());
            }
            finally
            {
                NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps.Remove("LavaAmbush");
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name == "NemesisTroll").ToList())
                {
                    // Releases the extra data only for trolls that have a view and a ZDO.
                    if (each.m_nview?.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(each.gameObject);
                }
                foreach (GameObject each in new[] { lava, dry, prey, world }) if (each) Object.Destroy(each);
                (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (scenes, objects, zones, generator);
            }
        }

        [Fact]
        public void AmbushesDrawTheirBiomesPacksInTurnAndMarkWhatSpawns()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZDOMan objects, ZoneSystem zones, WorldGenerator generator) = (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            var ops = NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps;
            // The rule fires only in Meadows, for a player standing in Meadows, and spawns the
            // greyling pack.
            NemesisChanceEntry rule = new NemesisChanceEntry { Action = "Spawn", AllowedBiomes = new List<Heightmap.Biome> { Heightmap.Biome.Meadows }, SpawnConfig = new List<string> { "PackGreyling" } };
            rule.PlayerReqs.PlayerCurrentBiome = Heightmap.Biome.Meadows;
            GameObject prey = new GameObject("HuntedHero");
            try
            {
                foreach (string name in new[] { "PackGreyling", "PackBoar" })
                {
                    GameObject creature = WakingScene.Prefab<ZNetView>(world, name).gameObject;
                    creature.AddComponent<Character>().m_name = name;
                    scene.m_prefabs.Add(creature);
                }
                scene.Awake();
                new ZDOMan(64);
                (ZoneSystem.instance, WorldGenerator.instance) = (world.AddComponent<ZoneSystem>(), new WorldGenerator { m_biome = Heightmap.Biome.Meadows });
                Character hero = prey.AddComponent<Character>();
                ops["MeadowsAmbush"] = rule;
                // Although disabled on its own, this entry's key names Meadows, and its boars are
                // expected among the dealt packs below.
                ops["HuntingPack/Meadows/Boars"] = new NemesisChanceEntry { Enabled = false, SpawnConfig = new List<string> { "PackBoar" } };
                // Its key names MeadowsFar and its prefab isn't registered; no creature from it
                // appears in the assertions.
                ops["HuntingPack/MeadowsFar/Trolls"] = new NemesisChanceEntry { Enabled = false, SpawnConfig = new List<string> { "NoSuchTroll" } };
                Character[] Spawned() => Character.GetAllCharacters().Where(character => character.m_name.StartsWith("Pack") && character.gameObject.activeInHierarchy).ToArray();

                // Two ambushes deal the whole Meadows deck: the rule's own pack and the boars, each marked.
                NemesisActions.NemesisRandomSpawner(hero);
                NemesisActions.NemesisRandomSpawner(hero);
                // Each of the two calls deals one pack, in either order, hence the sort.
                Assert.Equal(new[] { "PackBoar", "PackGreyling" }, Spawned().Select(character => character.m_name).OrderBy(name => name));
                // Descends reports the mark left on every spawned pack member.
                Assert.All(Spawned(), character => Assert.True(NemesisHuntingPacks.Descends(character)));
                // A player outside the rule's biome gets the rule's own pack, unmarked.
                rule.PlayerReqs.PlayerCurrentBiome = Heightmap.Biome.Swamp;
                NemesisActions.NemesisRandomSpawner(hero);
                // Exactly one spawned creature is an unmarked greyling; the two marked ones from
                // before are still present.
                Assert.Single(Spawned(), character => !NemesisHuntingPacks.Descends(character) && character.m_name == "PackGreyling");
            }
            finally
            {
                foreach (string key in new[] { "MeadowsAmbush", "HuntingPack/Meadows/Boars", "HuntingPack/MeadowsFar/Trolls" }) ops.Remove(key);
                // The null-conditional guards characters whose name is null.
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name?.StartsWith("Pack") == true).ToList())
                {
                    if (each.m_nview?.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(each.gameObject);
                }
                foreach (GameObject each in new[] { prey, world }) if (each) Object.Destroy(each);
                (ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (scenes, objects, zones, generator);
            }
        }
    }
}
