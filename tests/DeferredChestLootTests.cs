/*
 * Checks that a container whose network object carries the EpicLoot.ChestLootPending flag gets its
 * loot rolled on its first interaction and not again, while an unflagged container stays empty.
 * The test swaps in fresh ZDOMan, ZRoutedRpc, ZNetScene and ObjectDB instances and a local player.
 * It registers a loot table under the chest's object name and builds two chests with that same
 * name, so only the flag differs between them. The finally block puts every saved global back,
 * including the static session id, and destroys what was built, so later tests see the game's
 * state as it was.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DeferredChestLootTests
    {
        [Fact]
        public void APendingChestRollsItsLootOnceWhenFirstOpened()
        {
            // Reading the shared plugin first puts it in place before any game object or call
            // below.
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB items, Player local) = (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("DeferredWorld"), prefabs = new GameObject("DeferredPrefabs");
            GameObject pending = new GameObject("DeferredLootChest"), plain = new GameObject("DeferredLootChest");
            Player player = new GameObject("DeferredPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                ObjectDB db = world.AddComponent<ObjectDB>();
                // The prefab holder is inactive, so the sword template registered with ObjectDB is
                // not itself live in the scene.
                prefabs.SetActive(false);
                GameObject sword = new GameObject("DeferredLootSword");
                sword.transform.SetParent(prefabs.transform);
                ItemDrop drop = sword.AddComponent<ItemDrop>();
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_itemType) = ("$item_deferredsword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                db.m_items.Add(sword);
                db.Awake();
                // The table is keyed by the chest's GameObject name, which is why both chests
                // share that name. It has a single drop entry, so a roll can only add the sword,
                // and Assert.Single checks that count.
                LootRoller.LootTables["DeferredLootChest"] = new() { LootTable.Simple("DeferredLootChest", new[] { new[] { 1f, 1f } }, new[] { new LootDrop { Item = "DeferredLootSword" } }) };
                Player.m_localPlayer = player;
                // ZNetView is added first so the chest has network data to hold the pending flag
                // before Container is attached.
                Container Chest(GameObject chest, bool flagged)
                {
                    chest.AddComponent<ZNetView>().GetZDO().Set("EpicLoot.ChestLootPending", flagged);
                    chest.AddComponent<Piece>();
                    return chest.AddComponent<Container>();
                }
                Container pendingChest = Chest(pending, true), plainChest = Chest(plain, false);
                // The first open rolls the chest's table into it; a second open rolls nothing more.
                Assert.True(pendingChest.Interact(player, false, false));
                Assert.Single(pendingChest.GetInventory().GetAllItems());
                // The flag is cleared on the object's data once the roll happens, which is why the
                // second open still shows one item.
                Assert.False(pending.GetComponent<ZNetView>().GetZDO().GetBool("EpicLoot.ChestLootPending"));
                Assert.True(pendingChest.Interact(player, false, false));
                Assert.Single(pendingChest.GetInventory().GetAllItems());
                // A chest with no pending roll stays empty.
                Assert.True(plainChest.Interact(player, false, false));
                Assert.Empty(plainChest.GetInventory().GetAllItems());
            }
            finally
            {
                // Removing the entry keeps this test-only table out of other tests' loot rolls.
                LootRoller.LootTables.Remove("DeferredLootChest");
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Player.m_localPlayer) = (scene, objects, routes, items, local);
                // The session id was saved before the ZDOMan was created and is set back on its
                // static field through Harmony's Traverse.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, prefabs, pending, plain, player.gameObject })
                    Object.Destroy(gone);
                // Drops spawned from the template are clones whose names begin with the template's
                // name, so they are found by that prefix.
                foreach (ItemDrop left in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (left.name.StartsWith("DeferredLootSword")) Object.Destroy(left.gameObject);
            }
        }
    }
}
