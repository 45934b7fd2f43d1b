using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountyCurrencyTests
    {
        [Fact]
        public void SlainBountyTargetPaysItsBiomesCoinsAndTokensOnce()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, ZNetScene scene, ZDOMan objects) = (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject prefabs = new GameObject("BountyPayPrefabs"), world = new GameObject("BountyPayWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            GameObject troll = new GameObject("BountyPayTroll"), boar = new GameObject("BountyPayBoar");
            try
            {
                new ZDOMan(64);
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
                ZPackage bounty = new ZPackage();
                bounty.Write("BountyPayHunt");
                bounty.Write(7L);
                bounty.Write(0);
                bounty.Write((int)Heightmap.Biome.Swamp);
                bounty.Write(Vector3.zero);
                bounty.Write("BountyPayTroll");
                CharacterDrop Creature(GameObject body)
                {
                    body.AddComponent<ZNetView>();
                    Character character = body.AddComponent<Character>();
                    CharacterDrop drop = body.AddComponent<CharacterDrop>();
                    drop.m_character = character;
                    character.m_dead = true;
                    return drop;
                }
                CharacterDrop target = Creature(troll), other = Creature(boar);
                ZDO zdo = troll.GetComponent<ZNetView>().GetZDO();
                zdo.Set(BountyCreature.IdKey, "BountyPayHunt");
                zdo.Set(BountyCreature.DataKey, bounty.GetBase64());
                int Paid(string name) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.m_itemData.m_shared.m_name == "$item_" + name && drop.name.EndsWith("(Clone)")).Sum(drop => drop.m_itemData.m_stack);
                target.OnDeath();
                target.OnDeath();
                other.OnDeath();
                Assert.Equal((70, 2, 1), (Paid("Coins"), Paid("IronBountyToken"), Paid("GoldBountyToken")));
            }
            finally
            {
                foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (drop.name.EndsWith("(Clone)") && drop.m_itemData.m_shared.m_name.Contains("Bounty") || drop.name == "Coins(Clone)") Object.Destroy(drop.gameObject);
                foreach (GameObject gameObject in new[] { troll, boar, world, prefabs }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZNetScene.instance, ZDOMan.instance) = (db, scene, objects);
            }
        }
    }
}
