/*
 * Checks the extra loot that bounty targets get from EpicLoot's loot tables. A world of item
 * prefabs and an ObjectDB is built, and two loot tables are registered under creature names. A
 * local Kill helper then spawns a creature, damages it, steps frames and collects the cloned
 * ItemDrops it left behind. The troll table holds only an axe, and the boar table holds a hide row
 * and an axe row. The static tables, ZDO extra data, objects and singletons are all restored in
 * the finally block.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountyLootTests
    {
        [Fact]
        public void BountyTargetDropsExtraCopiesOrAGuaranteedEnchantedItem()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, ZNetScene scene, ZDOMan objects, Player local) = (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            // Both roots start inactive, so their components don't wake until the item list is
            // filled; world is switched on once it is, and prefabs stays off so its children act
            // only as templates.
            GameObject prefabs = new GameObject("BountyLootPrefabs"), world = new GameObject("BountyLootWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            // Every ZDO that Kill makes is gathered here so that its extra data can be released
            // afterwards.
            List<ZDO> zdos = new();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                ObjectDB items = world.AddComponent<ObjectDB>();
                foreach ((string name, ItemDrop.ItemData.ItemType type) in new[] { ("BountyLootAxe", ItemDrop.ItemData.ItemType.OneHandedWeapon), ("BountyLootHide", ItemDrop.ItemData.ItemType.Material) })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    ItemDrop item = prefab.AddComponent<ItemDrop>();
                    (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_itemType) = ("$item_" + name, type);
                    items.m_items.Add(prefab);
                }
                world.SetActive(true);
                // No local player is set during the kills; the saved one is put back at the end.
                Player.m_localPlayer = null;
                // Rarity { 1f } gives the axe a single rarity weight, and every axe asserted below
                // is enchanted; the hide has no rarity and stays plain.
                LootDrop axe = new LootDrop { Item = "BountyLootAxe", Rarity = new[] { 1f } }, hide = new LootDrop { Item = "BountyLootHide" };
                LootRoller.LootTables["BountyLootTroll"] = new() { LootTable.Simple("BountyLootTroll", new[] { new[] { 1f, 1f } }, new[] { axe }) };
                LootRoller.LootTables["BountyLootBoar"] = new() { LootTable.Simple("BountyLootBoar", new[] { new[] { 1f, 1f } }, new[] { hide, axe }) };
                // A ragdoll prefab named after the troll serves as the corpse that corpse kills
                // spawn through their death effect.
                GameObject body = WakingScene.Prefab<ZNetView>(prefabs, "BountyLootTroll_ragdoll").gameObject;
                body.AddComponent<Ragdoll>();
                // A kill by a blow; a creature that leaves a corpse drops its loot when the corpse's time is up.
                List<(string Name, bool Magic)> Kill(string name, bool target, bool corpse = false)
                {
                    // The ZNetView exists from creation, so GetZDO yields a ZDO that can be marked
                    // before the Character is added.
                    GameObject creature = new GameObject(name, typeof(ZNetView));
                    ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
                    zdos.Add(zdo);
                    // Only bounty kills carry the bounty id key, and its value only serves as a
                    // marker here.
                    if (target) zdo.Set(BountyCreature.IdKey, "BountyLootHunt");
                    Character character = creature.AddComponent<Character>();
                    creature.AddComponent<CharacterDrop>();
                    if (corpse) character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
                    character.Damage(new HitData { m_damage = { m_slash = 20f } });
                    // One frame runs the death; then ten seconds pass, so a corpse's time runs out
                    // and it drops its loot.
                    Frames.Step();
                    Frames.Step(10f);
                    // Only instantiated drops end in (Clone), which leaves the prefab templates
                    // out of the count.
                    List<ItemDrop> drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name.EndsWith("(Clone)")).ToList();
                    // Sorting by name gives a fixed order for the assertions, so the axe comes
                    // before the hide.
                    List<(string, bool)> found = drops.Select(drop => (drop.name, drop.m_itemData.IsMagic())).OrderBy(drop => drop.name).ToList();
                    // The drops are destroyed before returning, so the next kill counts only its
                    // own loot.
                    drops.ForEach(drop => Object.Destroy(drop.gameObject));
                    return found;
                }
                // An enchanted drop of a bounty target comes with one extra copy, also when its corpse drops it.
                Assert.Equal(new[] { ("BountyLootAxe(Clone)", true), ("BountyLootAxe(Clone)", true) }, Kill("BountyLootTroll", true));
                // The same troll without the bounty mark drops a single axe.
                Assert.Equal(new[] { ("BountyLootAxe(Clone)", true) }, Kill("BountyLootTroll", false));
                Assert.Equal(new[] { ("BountyLootAxe(Clone)", true), ("BountyLootAxe(Clone)", true) }, Kill("BountyLootTroll", true, true));
                Assert.Equal(new[] { ("BountyLootAxe(Clone)", true) }, Kill("BountyLootTroll", false, true));
                // A target whose roll gave only a hide gets an enchanted item from its equipment rows.
                Assert.Equal(new[] { ("BountyLootAxe(Clone)", true), ("BountyLootHide(Clone)", false) }, Kill("BountyLootBoar", true));
                // Without the bounty mark, the boar's hide-only roll gets nothing added.
                Assert.Equal(new[] { ("BountyLootHide(Clone)", false) }, Kill("BountyLootBoar", false));
            }
            finally
            {
                // Static tables outlive the test, so both entries are removed.
                LootRoller.LootTables.Remove("BountyLootTroll");
                LootRoller.LootTables.Remove("BountyLootBoar");
                zdos.ForEach(zdo => ZDOExtraData.Release(zdo.m_uid));
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (db, scene, objects, local);
            }
        }
    }
}
