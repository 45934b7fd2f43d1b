/*
 * Checks that a shardstone socketed in a sword lying on the ground is pulled out once its effect
 * excludes one of the sword's rolled effects, but only after an EpicLoot setting changes. The test
 * assembles a small world whose object database holds the stone's prefab and registers two effect
 * definitions. It then runs the sword's SlowUpdate before and after a change to the global drop
 * rate setting. Every global it touches is saved first and restored in finally.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.Config;
using EpicLoot.ShardStones;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class ShardstoneMigrationTests
    {
        [Fact]
        public void CheckedGroundDropReturnsItsConflictingStoneAfterAnEpicLootSettingChanges()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ObjectDB db) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance);
            // The static network, scene, object manager and item database instances are saved on
            // the line above, and this setting here, because the test replaces or changes them
            // all.
            float dropRate = ELConfig.GlobalDropRateModifier.Value;
            GameObject prefabs = new GameObject("ShardTestPrefabs"), world = new GameObject("ShardTestWorld");
            // Both roots start inactive so the components added to them don't wake until the world
            // is fully assembled.
            prefabs.SetActive(false);
            world.SetActive(false);
            MagicItemEffectDefinition socketed = new MagicItemEffectDefinition { Type = "ShardTestSocketed" };
            MagicItemEffectDefinitions.AllDefinitions[socketed.Type] = socketed;
            MagicItemEffectDefinitions.AllDefinitions["ShardTestRolled"] = new MagicItemEffectDefinition { Type = "ShardTestRolled" };
            ItemDrop sword = null;
            try
            {
                // A world whose item database holds the stone's prefab.
                new ZDOMan(64);
                GameObject stone = new GameObject("ShardTestStone", typeof(ItemDrop));
                // FindObjectsByType skips inactive objects, so keeping the prefab under the
                // inactive root means the later search by name finds only the spawned copy.
                stone.transform.SetParent(prefabs.transform);
                world.AddComponent<ObjectDB>().m_items.Add(stone);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.SetActive(true);
                // An owned sword on the ground whose socketed stone fits beside its rolled effect.
                sword = new GameObject("ShardTestSword", typeof(ZNetView)).AddComponent<ItemDrop>();
                sword.m_itemData.SaveMagicItem(new MagicItem
                {
                    Effects = { new MagicItemEffect("ShardTestRolled") },
                    Sockets = { new SocketedEffect(new MagicItemEffect("ShardTestSocketed"), "ShardTestStone", ItemRarity.Rare) { ShardType = ShardType.Shardstone } },
                });
                Frames.Step();

                // Now the stone's effect excludes the rolled one, but the drop was checked clean and is skipped...
                socketed.Requirements.ExclusiveEffectTypes.Add("ShardTestRolled");
                // The rule change alone does not remove the stone, so the socket count must still
                // be one.
                sword.SlowUpdate();
                Assert.Single(sword.m_itemData.GetMagicItem().Sockets);
                // ...until an EpicLoot setting changes: then the stone comes out and lies beside the sword.
                ELConfig.GlobalDropRateModifier.Value = dropRate + 1f;
                // Adding 1 only guarantees the new value differs from the saved one. The
                // SlowUpdate after that change is the one that pulls the stone.
                sword.SlowUpdate();
                Assert.Empty(sword.m_itemData.GetMagicItem().Sockets);
                ItemDrop returned = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(drop => drop.name.StartsWith("ShardTestStone"));
                Assert.Equal("ShardTestSocketed", returned.m_itemData.GetMagicItem().Effects.Single().EffectType);
            }
            finally
            {
                foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (drop.name.StartsWith("ShardTestStone")) Object.Destroy(drop.gameObject);
                foreach (GameObject gameObject in new[] { sword ? sword.gameObject : null, world, prefabs })
                    if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance) = (net, scene, objects, db);
                ELConfig.GlobalDropRateModifier.Value = dropRate;
                MagicItemEffectDefinitions.AllDefinitions.Remove("ShardTestSocketed");
                MagicItemEffectDefinitions.AllDefinitions.Remove("ShardTestRolled");
            }
        }
    }
}
