/*
 * Checks how NorthGraveChests treats deep-north treasure chests near ShipSetting grave locations.
 * The first test compares the support-wear flag of chests by distance from a grave and by creator.
 * The other two tests build prefabs under an inactive holder and a world whose ZNet, ZNetScene,
 * ObjectDB and ZoneSystem are filled before activation. Each drops loot on a chest slot and loads
 * the grave through its LocationProxy. One expects the chest under the spill to be rebuilt with
 * that loot; the other expects nothing to change while another peer owns the spilled item. Every
 * test restores the globals it replaced.
 */
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NorthGraveChestsTests
    {
        [Fact]
        public void BuriedGraveChestsWearWithoutSupportButOthersKeepTheirSupport()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject[] chests = new GameObject[3];
            try
            {
                new ZDOMan(64);
                // A LocationProxy ZDO tagged with the ShipSetting02 location hash stands for the
                // grave; the chests below are placed relative to its position (100, 30, 100).
                ZDO grave = ZDOMan.instance.CreateNewZDO(new Vector3(100f, 30f, 100f), "LocationProxy".GetStableHashCode());
                grave.Set(ZDOVars.s_location, "ShipSetting02".GetStableHashCode());
                // Creates a named chest at a position, stores the creator in its ZDO, adds
                // WearNTear and runs one wear update with a time 100 s ahead, then returns it so
                // the flag can be read.
                WearNTear Chest(int index, Vector3 position, long creator)
                {
                    GameObject chest = chests[index] = new GameObject("TreasureChest_deepnorth_village");
                    chest.transform.position = position;
                    chest.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
                    WearNTear wear = chest.AddComponent<WearNTear>();
                    wear.UpdateWear(Time.time + 100f);
                    return wear;
                }
                // A chest buried by the grave, one far from it, and one a player built beside it.
                Assert.False(Chest(0, new Vector3(110f, 28f, 100f), 0L).m_noSupportWear);
                // Same height but 40 m from the grave on x, so the flag stays set.
                Assert.True(Chest(1, new Vector3(140f, 28f, 100f), 0L).m_noSupportWear);
                // Only 5 m away, nearer than the first chest, but creator 42 keeps the flag set,
                // so a player-built chest is not treated as part of the grave.
                Assert.True(Chest(2, new Vector3(105f, 28f, 100f), 42L).m_noSupportWear);
            }
            finally
            {
                // A slot can still be null if creating an earlier chest threw, hence the check.
                foreach (GameObject gone in chests)
                    if (gone) Object.Destroy(gone);
                ZDOMan.instance = objects;
            }
        }

        [Fact]
        public void ALoadedGraveRefillsTheChestWhoseSpillLiesOnItsSlotOnly()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZoneSystem zones, ObjectDB items) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, ObjectDB.instance);
            GameObject holder = new GameObject("GravePrefabs"), world = new GameObject("GraveWorld"), ground = new GameObject("GraveGround");
            GameObject proxy = null;
            List<GameObject> drops = new List<GameObject>();
            try
            {
                // Inactive parents keep Unity from running Awake on the prefab objects below, so
                // their ZNetViews stay plain prefabs instead of live networked objects.
                holder.SetActive(false);
                GameObject Prefab(string name, Transform parent, Vector3 at, params System.Type[] parts)
                {
                    GameObject made = new GameObject(name);
                    made.transform.SetParent(parent);
                    made.transform.localPosition = at;
                    foreach (System.Type part in parts) made.AddComponent(part);
                    return made;
                }
                GameObject grave = Prefab("ShipSetting02", holder.transform, Vector3.zero);
                // Three chest slots: one with its spill on it, one whose chest still stands, one with nothing left.
                foreach (Vector3 slot in new[] { new Vector3(4f, 0f, 0f), new Vector3(-4f, 0f, 0f), new Vector3(0f, 0f, 9f) })
                    Prefab("TreasureChest_deepnorth_village", grave.transform, slot, typeof(ZNetView));
                GameObject chest = Prefab("TreasureChest_deepnorth_village", holder.transform, Vector3.zero, typeof(ZNetView), typeof(Container));
                GameObject proxyPrefab = Prefab("LocationProxy", holder.transform, Vector3.zero, typeof(ZNetView), typeof(LocationProxy));
                // Builds an item prefab whose ItemData points back at itself as drop prefab, with
                // the given stack, a cap of 50 and its prefab name as the item name, so chest
                // contents can later be read back by name.
                GameObject Item(string name, int stack)
                {
                    GameObject item = Prefab(name, holder.transform, Vector3.zero, typeof(ZNetView));
                    ItemDrop drop = item.AddComponent<ItemDrop>();
                    drop.m_itemData.m_dropPrefab = item;
                    drop.m_itemData.m_stack = stack;
                    drop.m_itemData.m_shared.m_maxStackSize = 50;
                    drop.m_itemData.m_shared.m_name = name;
                    return item;
                }
                GameObject[] loot = { Item("Wood", 3), Item("Torch", 1), Item("Coins", 25) };
                // Components are added while the world is inactive, so their Awake runs on
                // activation with prefabs, items and the grave location already filled in.
                world.SetActive(false);
                world.AddComponent<ZNet>().m_netTime = 500.0;
                world.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { chest, proxyPrefab });
                world.AddComponent<ObjectDB>().m_items.AddRange(loot);
                world.AddComponent<ZoneSystem>().m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "ShipSetting02", m_prefab = new SoftReference<GameObject>(grave) });
                // Created before activation, so this ZDOMan is the instance in place when the
                // world's components wake.
                new ZDOMan(64);
                world.SetActive(true);
                Vector3 center = new Vector3(200f, 0f, 200f);
                ground.transform.position = center;
                // A 64-wide heightmap centred on the grave gives the area ground.
                ground.AddComponent<Heightmap>().m_width = 64;
                foreach (GameObject item in loot)
                    drops.Add(ItemDrop.DropItem(item.GetComponent<ItemDrop>().m_itemData, 0, center + new Vector3(4.5f, 0f, 0.5f), Quaternion.identity).gameObject);
                ZDO[] spilled = drops.Select(drop => drop.GetComponent<ZNetView>().GetZDO()).ToArray();
                // This ZDO is the chest still standing on the -4 x slot, so that slot needs no
                // rebuild.
                ZDOMan.instance.CreateNewZDO(center + new Vector3(-4f, -2f, 0f), NorthGraveChests.ChestPrefab);
                ZDO location = ZDOMan.instance.CreateNewZDO(center, "LocationProxy".GetStableHashCode());
                location.Set(ZDOVars.s_location, "ShipSetting02".GetStableHashCode());
                location.Set(ZDOVars.s_seed, 7);
                // A visiting load of the grave rebuilds only the chest whose items were spilled.
                proxy = ZNetScene.instance.CreateObject(location);
                List<ZDO> near = new List<ZDO>();
                // Collects the ZDOs in the centre's zone so the chests there can be counted.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, true), near, null);
                ZDO[] chests = near.Where(data => data.IsValid() && data.GetPrefab() == NorthGraveChests.ChestPrefab).ToArray();
                // Two chests: the one standing at -4 x and one rebuilt at +4 x; the empty +9 z
                // slot gets none.
                Assert.Equal(2, chests.Length);
                // Only the rebuilt chest carries a stored item package, and it must sit on the +4
                // x slot.
                ZDO restored = Assert.Single(chests, data => data.GetByteArray(ZDOVars.s_items) != null);
                Assert.Equal(center.x + 4f, restored.GetPosition().x, 2);
                // A 3 by 2 inventory loads that package; it must hold Torch then Coins, with no
                // Wood.
                Inventory inside = new Inventory("Chest", null, 3, 2);
                inside.Load(new ZPackage(restored.GetByteArray(ZDOVars.s_items)));
                Assert.Equal(new[] { "Torch", "Coins" }, inside.GetAllItems().Select(item => item.m_shared.m_name));
                // The location is marked with RecoveryKey once its chest has been refilled.
                Assert.True(location.GetBool(NorthGraveChests.RecoveryKey));
                // The spilled loot moved into the chest; the wood, a burnt chest's remains, stays.
                Assert.Equal(new[] { true, false, false }, spilled.Select(data => data.IsValid()));
            }
            finally
            {
                foreach (GameObject gone in drops.Append(proxy).Append(ground).Append(world).Append(holder))
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, ObjectDB.instance) = (net, scene, objects, zones, items);
            }
        }

        [Fact]
        public void AGraveWhoseSpillAnotherPeerOwnsStaysUnrecoveredForALaterLoad()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZoneSystem zones, ObjectDB items) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, ObjectDB.instance);
            GameObject holder = new GameObject("OwnedGravePrefabs"), world = new GameObject("OwnedGraveWorld"), ground = new GameObject("OwnedGraveGround");
            GameObject proxy = null, spill = null;
            try
            {
                holder.SetActive(false);
                // The single chest slot sits at the grave's own origin, so it lies at the centre
                // once the grave loads.
                GameObject grave = new GameObject("ShipSetting03"), slot = new GameObject("TreasureChest_deepnorth_village"), chest = new GameObject("TreasureChest_deepnorth_village");
                GameObject proxyPrefab = new GameObject("LocationProxy"), coins = new GameObject("Coins");
                foreach (GameObject part in new[] { grave, chest, proxyPrefab, coins }) part.transform.SetParent(holder.transform);
                slot.transform.SetParent(grave.transform);
                foreach (GameObject viewed in new[] { slot, chest, proxyPrefab, coins }) viewed.AddComponent<ZNetView>();
                chest.AddComponent<Container>();
                proxyPrefab.AddComponent<LocationProxy>();
                ItemDrop coin = coins.AddComponent<ItemDrop>();
                (coin.m_itemData.m_dropPrefab, coin.m_itemData.m_shared.m_name) = (coins, "Coins");
                world.SetActive(false);
                world.AddComponent<ZNet>().m_netTime = 500.0;
                world.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { chest, proxyPrefab });
                world.AddComponent<ObjectDB>().m_items.Add(coins);
                world.AddComponent<ZoneSystem>().m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "ShipSetting03", m_prefab = new SoftReference<GameObject>(grave) });
                new ZDOMan(64);
                world.SetActive(true);
                Vector3 center = new Vector3(300f, 0f, 300f);
                ground.transform.position = center;
                ground.AddComponent<Heightmap>().m_width = 64;
                // The peer whose client loaded the grave owns the item lying on the chest's slot.
                spill = ItemDrop.DropItem(coin.m_itemData, 0, center, Quaternion.identity).gameObject;
                // Owner 99 differs from the local peer's id.
                spill.GetComponent<ZNetView>().GetZDO().SetOwner(99);
                ZDO location = ZDOMan.instance.CreateNewZDO(center, "LocationProxy".GetStableHashCode());
                location.Set(ZDOVars.s_location, "ShipSetting03".GetStableHashCode());
                proxy = ZNetScene.instance.CreateObject(location);
                // The location stays unmarked and the coin's ZDO stays valid, so a later load can
                // still recover it.
                Assert.False(location.GetBool(NorthGraveChests.RecoveryKey));
                Assert.True(spill.GetComponent<ZNetView>().GetZDO().IsValid());
            }
            finally
            {
                // The world's ZNet replaced the saved instance when it woke; it is shut down only
                // in that case, before the objects are destroyed.
                if (ZNet.instance != net) ZNet.instance.Shutdown();
                foreach (GameObject gone in new[] { spill, proxy, ground, world, holder })
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, ObjectDB.instance) = (net, scene, objects, zones, items);
            }
        }
    }
}
