/*
 * Checks how creature loot rolled through EpicLoot's LootRoller is cut back for an ordinary
 * creature, by a per-creature rarity ceiling in CreatureRarityCeilings and by the
 * OrdinaryMagicLootShare setting. A wolf prefab and a sword item are registered in a scene, the
 * wolf's loot table always rolls the sword, and Die kills a fresh wolf and collects the sword
 * clones it dropped. The config values, the table entry and the scene singletons are global, so
 * all are saved and restored.
 */
using System.Collections.Generic;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureLootBalanceTests
    {
        // A wolf whose death drops a one-handed sword, in a scene that knows both; the scene wakes.
        internal static void AddWolfAndSword(GameObject prefabs, GameObject world, string prefix)
        {
            GameObject wolf = new GameObject(prefix + "Wolf"), sword = new GameObject(prefix + "Sword");
            // Under an inactive parent the wolf and sword stay inactive in the hierarchy, so they
            // serve as templates rather than live objects.
            wolf.transform.SetParent(prefabs.transform);
            sword.transform.SetParent(prefabs.transform);
            wolf.AddComponent<Character>();
            sword.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            world.AddComponent<ZNetScene>().m_prefabs.Add(wolf);
            world.AddComponent<ObjectDB>().m_items.Add(sword);
            world.SetActive(true);
        }

        [Fact]
        public void OrdinaryCreatureLootKeepsItsShareAndRarityCeiling()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ObjectDB db, ZDOMan objects, string ceilings, float share) = (ZNetScene.instance, ObjectDB.instance, ZDOMan.instance, Plugin.CreatureRarityCeilings.Value, Plugin.OrdinaryMagicLootShare.Value);
            GameObject prefabs = new GameObject("LootBalancePrefabs"), world = new GameObject("LootBalanceWorld");
            // Both roots start inactive so AddWolfAndSword can fill the scene and database before
            // they wake.
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                AddWolfAndSword(prefabs, world, "LootBalance");
                // The table is keyed by the same name that Die gives each wolf it builds.
                LootRoller.LootTables["LootBalanceWolf"] = new() { LootTable.Simple("LootBalanceWolf", new[] { new[] { 1f, 1f } },
                    new[] { new LootDrop { Item = "LootBalanceSword", Rarity = new[] { 1f, 5f, 0f, 0f, 0f, 0f } } }) };
                // A wolf killed by a blow.
                List<ItemDrop> Die()
                {
                    // Each wolf carries the table's key as its name, plus the ZNetView and
                    // CharacterDrop its death needs.
                    GameObject wolf = new GameObject("LootBalanceWolf", typeof(ZNetView), typeof(CharacterDrop));
                    wolf.AddComponent<Character>().Damage(new HitData { m_damage = { m_slash = 20f } });
                    // One stepped frame passes before ItemDrops are searched, so the drop has time
                    // to appear.
                    Frames.Step();
                    List<ItemDrop> drops = new(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                    // Only sword clones are kept; the inactive template keeps its plain name and
                    // is not counted.
                    drops.RemoveAll(drop => drop.name != "LootBalanceSword(Clone)");
                    return drops;
                }
                // A ceiling of Magic folds the Rare weight into Magic.
                Plugin.CreatureRarityCeilings.Value = "LootBalanceWolf:Magic";
                List<ItemDrop> capped = Die();
                Assert.Equal(ItemRarity.Magic, Assert.Single(capped).m_itemData.GetMagicItem().Rarity);
                // Each drop is destroyed before the next roll, so Assert.Single sees only the new
                // one.
                Object.Destroy(capped[0].gameObject);
                // An empty ceiling string lifts the cap, and the same table then rolls Rare.
                Plugin.CreatureRarityCeilings.Value = "";
                List<ItemDrop> free = Die();
                Assert.Equal(ItemRarity.Rare, Assert.Single(free).m_itemData.GetMagicItem().Rarity);
                Object.Destroy(free[0].gameObject);
                // A drop that lists only Magic and Rare weights folds its Rare weight the same way.
                LootRoller.LootTables["LootBalanceWolf"][0].Loot[0].Rarity = new[] { 1f, 5f };
                Plugin.CreatureRarityCeilings.Value = "LootBalanceWolf:Magic";
                List<ItemDrop> listed = Die();
                Assert.Equal(ItemRarity.Magic, Assert.Single(listed).m_itemData.GetMagicItem().Rarity);
                Object.Destroy(listed[0].gameObject);
                // With no share kept, an ordinary creature's roll drops nothing.
                Plugin.OrdinaryMagicLootShare.Value = 0f;
                // Empty means no sword clone at all, magic or plain.
                Assert.Empty(Die());
            }
            finally
            {
                LootRoller.LootTables.Remove("LootBalanceWolf");
                (Plugin.CreatureRarityCeilings.Value, Plugin.OrdinaryMagicLootShare.Value) = (ceilings, share);
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ZNetScene.instance, ObjectDB.instance, ZDOMan.instance) = (scene, db, objects);
            }
        }
    }
}
