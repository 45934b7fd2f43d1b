/*
 * Checks that the death of EliteDraugr drops one RunestoneMagic in place of EpicLoot's own elite
 * tables. This holds whether it dies outright or leaves a ragdoll. A creature listed as never
 * dropping one gets none. The test refreshes the plugin's runestone tables and builds an inactive
 * world whose ObjectDB holds the runestone prefab. It forces drops on with a chance of 1 and gives
 * both creatures a Tier3EliteMob loot table. A local helper kills a named Character with one hit,
 * steps frames, then counts and removes the runestone clones.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.Config;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class EliteRunestonesTests
    {
        [Fact]
        public void EliteCreatureDropsARunestoneOfItsTierInPlaceOfEpicLootsTables()
        {
            _ = StartedPlugin.Plugin;
            // The plugin must report ready before its tables are refreshed and used.
            Assert.True(Plugin.Ready);
            (ObjectDB db, ZNetScene scene, ZDOMan objects) = (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance);
            (bool drops, float chance) = (ELConfig.EliteRunestoneDrops.Value, ELConfig.EliteRunestoneDropChance.Value);
            GameObject prefabs = new GameObject("ElitePrefabs"), world = new GameObject("EliteWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                // EpicLoot's own elite tables stay out.
                EliteRunestoneTables.Refresh();
                // After the refresh, EpicLoot's roller returns nothing for EliteRunestoneMagic.
                Assert.Empty(LootRoller.GetLootTable("EliteRunestoneMagic"));
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                GameObject runestone = new GameObject("RunestoneMagic");
                runestone.transform.SetParent(prefabs.transform);
                runestone.AddComponent<ItemDrop>();
                world.AddComponent<ObjectDB>().m_items.Add(runestone);
                world.SetActive(true);
                (ELConfig.EliteRunestoneDrops.Value, ELConfig.EliteRunestoneDropChance.Value) = (true, 1f);
                // Both creatures get a table with an empty loot list, so any runestone found must
                // come from the plugin and not from EpicLoot's roll.
                foreach (string name in new[] { "EliteDraugr", "Lox" })
                    LootRoller.LootTables[name] = new() { new LootTable { Object = "Tier3EliteMob", Drops = new[] { new[] { 0f, 1f } }, Loot = new LootDrop[0] } };
                // The ragdoll prefab stays under the inactive prefab root, so it does not wake
                // until a death effect spawns it.
                GameObject body = WakingScene.Prefab<ZNetView>(prefabs, "EliteDraugr_ragdoll").gameObject;
                body.AddComponent<Ragdoll>();
                // A kill by a blow; a creature that leaves a corpse drops its loot when the corpse's time is up.
                int Runestones(string name, bool corpse = false)
                {
                    Character character = new GameObject(name, typeof(ZNetView)).AddComponent<Character>();
                    character.gameObject.AddComponent<CharacterDrop>();
                    // With the ragdoll as a death effect, the kill leaves a corpse, and the drop
                    // waits for that corpse's time to end.
                    if (corpse) character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
                    character.Damage(new HitData { m_damage = { m_slash = 20f } });
                    Frames.Step();
                    // The ten-second step lets a corpse's time run out, so a delayed drop still
                    // lands before the helper counts.
                    Frames.Step(10f);
                    // Drops are matched by their clone name and destroyed before returning, so one
                    // call's runestones never count in the next.
                    ItemDrop[] found = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name == "RunestoneMagic(Clone)").ToArray();
                    foreach (ItemDrop drop in found) Object.Destroy(drop.gameObject);
                    return found.Length;
                }
                Assert.Equal(1, Runestones("EliteDraugr"));
                Assert.Equal(1, Runestones("EliteDraugr", true));
                // A creature listed as never dropping one gets none.
                Assert.Equal(0, Runestones("Lox"));
            }
            finally
            {
                LootRoller.LootTables.Remove("EliteDraugr");
                LootRoller.LootTables.Remove("Lox");
                (ELConfig.EliteRunestoneDrops.Value, ELConfig.EliteRunestoneDropChance.Value) = (drops, chance);
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance) = (db, scene, objects);
            }
        }
    }
}
