/*
 * Checks that, on a hosted world, the same player can take a Dyrnwyn tip fragment only once, even
 * after the character comes back from an older save. Two inactive roots are built. One holds
 * prefabs: pickable fragments, a champion with a hilt-fragment drop and its spawner, and the other
 * prefabs that patches check when the scene wakes. The other root is the world, a server whose
 * world UID comes from the clock. Player 4711 picks up a tip. Its custom data and inventory are
 * then reset, and a second tip pickup must give nothing. The finally block restores the eight
 * saved statics and deletes the record kept for that world UID.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class DyrnwynFragmentTests
    {
        // A prefab as the game holds it: under an inactive root, so it never wakes.
        private static T Prefab<T>(GameObject root, string name) where T : Component
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            return prefab.AddComponent<T>();
        }

        [Fact]
        public void HostTakesEachFragmentOncePerAccount()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance);
            (ObjectDB db, ZoneSystem zones, Game game, Player local) = (ObjectDB.instance, ZoneSystem.instance, Game.instance, Player.m_localPlayer);
            GameObject prefabs = new GameObject("DyrnwynPrefabs"), world = new GameObject("DyrnwynWorld");
            // The prefab root never wakes, and the world root must not wake until every prefab is
            // registered.
            prefabs.SetActive(false);
            world.SetActive(false);
            Player player = new GameObject("DyrnwynPlayer").AddComponent<Player>();
            // Clock ticks give a world UID that a leftover record is unlikely to share; the
            // finally block deletes the record by the same UID.
            long worldId = DateTime.UtcNow.Ticks;
            try
            {
                // A hosted world: this peer is the server and plays its own character.
                new ZDOMan(64);
                // Passing true sets up routed calls on the server side, matching the hosted world.
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>().m_worldUID = worldId;
                (ZNetScene prefabList, ObjectDB items) = (world.AddComponent<ZNetScene>(), world.AddComponent<ObjectDB>());
                world.AddComponent<ZoneSystem>();
                world.AddComponent<Game>();
                ZNetView tipPickup = null;
                foreach (string fragment in new[] { "DyrnwynTipFragment", "DyrnwynBladeFragment" })
                {
                    ItemDrop item = Prefab<ItemDrop>(prefabs, fragment);
                    item.m_itemData.m_shared.m_name = "$item_" + fragment;
                    items.m_items.Add(item.gameObject);
                    ZNetView pickup = Prefab<ZNetView>(prefabs, "Pickable_" + fragment);
                    pickup.gameObject.AddComponent<Pickable>().m_itemPrefab = item.gameObject;
                    prefabList.m_prefabs.Add(pickup.gameObject);
                    // The ??= keeps only the first pickup, so tipPickup is the tip fragment's
                    // pickup and the blade's pickup is only registered.
                    tipPickup ??= pickup;
                }
                CharacterDrop champion = Prefab<CharacterDrop>(prefabs, "DyrnwynChampion");
                // The hilt fragment comes from the champion's drop table, reached through its
                // spawner, and not from a pickable.
                champion.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab<ItemDrop>(prefabs, "DyrnwynHiltFragment").gameObject });
                CreatureSpawner spawner = Prefab<CreatureSpawner>(prefabs, "Spawner_DyrnwynChampion");
                spawner.m_creaturePrefab = champion.gameObject;
                prefabList.m_prefabs.AddRange(new[] { champion.gameObject, spawner.gameObject });
                // The other prefabs that patches check when the scene wakes, ahead of the fragment sources.
                SpawnAbility summon = Prefab<SpawnAbility>(prefabs, "staff_redtroll_spawn");
                (summon.m_spawnPrefab, summon.m_setMaxInstancesFromWeaponLevel) = (new[] { Prefab<Transform>(prefabs, "Troll_Summoned").gameObject }, true);
                summon.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings());
                ItemDrop staff = Prefab<ItemDrop>(prefabs, "StaffRedTroll");
                staff.m_itemData.m_shared.m_attack.m_attackProjectile = summon.gameObject;
                Tameable skeleton = Prefab<Tameable>(prefabs, "Skeleton_Friendly");
                skeleton.m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
                prefabList.m_prefabs.AddRange(new[] { staff.gameObject, skeleton.gameObject, Prefab<WearNTear>(prefabs, "crystal_wall_1x1").gameObject });
                // Waking the world runs the components' setup and the patches' checks, with every
                // prefab already listed.
                world.SetActive(true);
                (player.m_playerID, player.m_inventory, Player.m_localPlayer) = (4711L, new Inventory("Inventory", null, 8, 4), player);

                // An awake copy of the tip pickup is spawned at x 3, and the player interacts with
                // it; exactly one tip fragment must land in the inventory.
                Object.Instantiate(tipPickup, new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Pickable>().Interact(player, false, false);
                Assert.Equal(1, player.m_inventory.CountItems("$item_DyrnwynTipFragment"));
                // The character comes back from a save made before the pickup: the server's record still refuses another tip.
                (player.m_customData, player.m_inventory) = (new(), new Inventory("Inventory", null, 8, 4));
                // A new copy is spawned, so the refusal can only come from the stored record, not
                // from a pickable that was already picked.
                Object.Instantiate(tipPickup, new Vector3(-3f, 0f, 0f), Quaternion.identity).GetComponent<Pickable>().Interact(player, false, false);
                Assert.Equal(0, player.m_inventory.CountItems("$item_DyrnwynTipFragment"));
            }
            finally
            {
                // Spawned pickups sit outside both roots, so they are found by name prefix and
                // destroyed separately.
                foreach (Pickable pickup in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                    if (pickup.name.StartsWith("Pickable_Dyrnwyn")) Object.Destroy(pickup.gameObject);
                foreach (GameObject gameObject in new[] { player.gameObject, world, prefabs })
                    Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance) = (net, scene, objects, routes);
                (ObjectDB.instance, ZoneSystem.instance, Game.instance, Player.m_localPlayer) = (db, zones, game, local);
                // The record sits under the legacy save path in a dyrnwyn-fragments folder, named
                // by world UID; deleting it keeps later runs from seeing this pickup.
                string records = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "dyrnwyn-fragments", worldId + ".json");
                if (File.Exists(records)) File.Delete(records);
            }
        }
    }
}
