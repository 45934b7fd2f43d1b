/*
 * Kills test creatures by a single blow and checks what their loot tables drop. A boss's table row
 * of a plain sword yields an enchanted sword, with or without a corpse, while the same row for an
 * ordinary creature stays mundane. With crafting-history gating and an empty gated entry for the
 * sword, the boss drops the Club instead, still enchanted. The test builds its own ZDOMan,
 * ZNetScene and ObjectDB, and it saves the global instances, loot tables and gating mode it
 * touches so they can be put back at the end.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BossLootTests
    {
        /// <summary>
        /// Creates a named child of root that carries T; a root kept inactive stops the component
        /// from waking, so the child serves as a prefab.
        /// </summary>
        private static T Prefab<T>(GameObject root, string name) where T : Component
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            return prefab.AddComponent<T>();
        }

        [Fact]
        public void BossDropsEnchantedEquipmentEvenFromAMundaneRow()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ObjectDB db, ZDOMan objects, Player local, GatedItemTypeMode mode) = (ZNetScene.instance, ObjectDB.instance, ZDOMan.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode);
            GameObject prefabs = new GameObject("BossLootPrefabs"), world = new GameObject("BossLootWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                // Constructing a ZDOMan replaces ZDOMan.instance, which is why the old one is
                // saved and restored.
                new ZDOMan(64);
                (ZNetScene prefabList, ObjectDB items) = (world.AddComponent<ZNetScene>(), world.AddComponent<ObjectDB>());
                foreach (string name in new[] { "BossLootSword", "Club" })
                {
                    ItemDrop item = Prefab<ItemDrop>(prefabs, name);
                    (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_itemType) = ("$item_" + name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    items.m_items.Add(item.gameObject);
                }
                foreach (string name in new[] { "BossLootTroll", "BossLootBoar" })
                {
                    Prefab<Character>(prefabs, name).m_boss = name == "BossLootTroll";
                    prefabList.m_prefabs.Add(prefabs.transform.Find(name).gameObject);
                    // Each creature name gets its own loot table with one drop, the sword, so both
                    // creatures roll the same item and differ only in the boss flag.
                    LootRoller.LootTables[name] = new() { LootTable.Simple(name, new[] { new[] { 1f, 1f } }, new[] { new LootDrop { Item = "BossLootSword" } }) };
                }
                world.SetActive(true);
                Player.m_localPlayer = null;
                // A ragdoll prefab named after the troll, used as the corpse left by a death
                // effect.
                GameObject body = Prefab<ZNetView>(prefabs, "BossLootTroll_ragdoll").gameObject;
                body.AddComponent<Ragdoll>();
                // A kill by a blow; a creature that leaves a corpse drops its loot when the corpse's time is up.
                ItemDrop Kill(string name, bool corpse = false)
                {
                    Character character = new GameObject(name, typeof(ZNetView)).AddComponent<Character>();
                    character.m_boss = name == "BossLootTroll";
                    character.gameObject.AddComponent<CharacterDrop>();
                    if (corpse) character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
                    character.Damage(new HitData { m_damage = { m_slash = 20f } });
                    // Two steps, the second given 10, give both the direct drop and the corpse's
                    // delayed drop time to happen; by then the character must have been destroyed.
                    Frames.Step();
                    Frames.Step(10f);
                    Assert.True(character == null);
                    // Single needs exactly one cloned drop in the scene, so every drop is
                    // destroyed before the next kill.
                    return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(drop => drop.name.EndsWith("(Clone)"));
                }
                ItemDrop corpseDrop = Kill("BossLootTroll", true);
                Assert.True(corpseDrop.m_itemData.IsMagic());
                Object.Destroy(corpseDrop.gameObject);
                ItemDrop bossDrop = Kill("BossLootTroll");
                Assert.Equal(("BossLootSword(Clone)", true), (bossDrop.name, bossDrop.m_itemData.IsMagic()));
                Object.Destroy(bossDrop.gameObject);
                ItemDrop creatureDrop = Kill("BossLootBoar");
                Assert.Equal(("BossLootSword(Clone)", false), (creatureDrop.name, creatureDrop.m_itemData.IsMagic()));
                Object.Destroy(creatureDrop.gameObject);
                // With crafting-history gating and no one who has crafted the sword, the boss still drops enchanted equipment.
                (EpicLoot.EpicLoot.GatedItemTypeMode, GatedItemTypeHelper.AllItemsWithDetails["BossLootSword"]) = (GatedItemTypeMode.CraftingHistory, new GatedItemDetails());
                ItemDrop fallback = Kill("BossLootTroll");
                // The Club is the only other weapon registered in ObjectDB, so it is the item the
                // fallback can give.
                Assert.Equal(("Club(Clone)", true), (fallback.name, fallback.m_itemData.IsMagic()));
                Object.Destroy(fallback.gameObject);
            }
            finally
            {
                // The loot tables and gating entries are static and would carry over into other
                // tests if left in place.
                foreach (string name in new[] { "BossLootTroll", "BossLootBoar" }) LootRoller.LootTables.Remove(name);
                GatedItemTypeHelper.AllItemsWithDetails.Remove("BossLootSword");
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ZNetScene.instance, ObjectDB.instance, ZDOMan.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode) = (scene, db, objects, local, mode);
            }
        }
    }
}
