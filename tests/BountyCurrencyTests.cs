/*
 * Kills three networked creatures with one blow and sums the coins, iron tokens and gold tokens
 * each leaves behind. A troll whose ZDO holds a bounty ID and base64 data for a Swamp bounty pays
 * 70 coins, 2 iron and 1 gold. A Nemesis miniboss pays 120, 3 and 1 by the Mountain biome the
 * world generator is set to, and an unmarked boar pays nothing. The test builds its own ZDOMan,
 * scene, world generator and ObjectDB holding the three currency items, and restores the saved
 * globals at the end.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountyCurrencyTests
    {
        [Fact]
        public void SlainBountyTargetOrNemesisMinibossPaysItsBiomesCoinsAndTokens()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, ZNetScene scene, ZDOMan objects, WorldGenerator generator) = (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, WorldGenerator.instance);
            GameObject prefabs = new GameObject("BountyPayPrefabs"), world = new GameObject("BountyPayWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Mountain };
                world.AddComponent<ZNetScene>();
                ObjectDB items = world.AddComponent<ObjectDB>();
                foreach (string name in new[] { "Coins", "IronBountyToken", "GoldBountyToken" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    ItemDrop item = prefab.AddComponent<ItemDrop>();
                    (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_maxStackSize) = ("$item_" + name, 999);
                    items.m_items.Add(prefab);
                }
                world.SetActive(true);
                // The bounty's serialized data, which includes the Swamp biome and ends with the
                // troll's name, is stored on the troll's ZDO as base64.
                ZPackage bounty = new ZPackage();
                bounty.Write("BountyPayHunt");
                bounty.Write(7L);
                bounty.Write(0);
                bounty.Write((int)Heightmap.Biome.Swamp);
                bounty.Write(Vector3.zero);
                bounty.Write("BountyPayTroll");
                // A kill by a blow, and what it paid.
                (int, int, int) Kill(string name, System.Action<ZDO> mark)
                {
                    // The CharacterDrop has no drops of its own, so anything paid comes from the
                    // bounty or Nemesis mark; the ZDO is marked before the Character is added so
                    // the marks are in place when it wakes.
                    GameObject body = new GameObject(name, typeof(ZNetView), typeof(CharacterDrop));
                    mark(body.GetComponent<ZNetView>().GetZDO());
                    body.AddComponent<Character>().Damage(new HitData { m_damage = { m_slash = 20f } });
                    Frames.Step();
                    ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name.EndsWith("(Clone)")).ToArray();
                    // Stacks are summed per item, so a payout split over several drops still adds
                    // up.
                    int Paid(string item) => drops.Where(drop => drop.m_itemData.m_shared.m_name == "$item_" + item).Sum(drop => drop.m_itemData.m_stack);
                    // Drops are destroyed after counting so the next kill counts only its own.
                    foreach (ItemDrop drop in drops) Object.Destroy(drop.gameObject);
                    return (Paid("Coins"), Paid("IronBountyToken"), Paid("GoldBountyToken"));
                }
                Assert.Equal((70, 2, 1), Kill("BountyPayTroll", zdo => { zdo.Set(BountyCreature.IdKey, "BountyPayHunt"); zdo.Set(BountyCreature.DataKey, bounty.GetBase64()); }));
                // A Nemesis miniboss pays by the biome it stands in.
                Assert.Equal((120, 3, 1), Kill("BountyPayDraugr", zdo => zdo.Set(global::StarLevelSystem.common.DataObjects.SLS_NEMESIS_BOSS, true)));
                Assert.Equal((0, 0, 0), Kill("BountyPayBoar", zdo => { }));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance, WorldGenerator.instance) = (db, scene, objects, generator);
            }
        }
    }
}
