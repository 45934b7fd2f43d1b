/*
 * Checks a creature's drop list while a player carrying LuckyLoot stands nearby. Moulds and keys
 * keep their amounts, coins are multiplied, and two drop entries for the same mould prefab yield a
 * single mould. The same list is then generated with the player far away, where nothing is
 * multiplied.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MouldLuckyLootTests
    {
        [Fact]
        public void LuckyLootLeavesMouldsAndKeysAloneAndACreatureDropsOneOfEachMould()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject world = new GameObject("MouldTestWorld");
            GameObject mould = new GameObject("MoldAxe"), key = new GameObject("CryptKey"), coins = new GameObject("MouldTestCoins");
            GameObject creature = new GameObject("MouldTestCreature"), lucky = new GameObject("MouldTestPlayer");
            try
            {
                // A world whose scene the death's boss check looks the creature up in.
                world.AddComponent<ZNetScene>();
                // Both stand on the same spot, so the player counts as nearby.
                creature.transform.position = lucky.transform.position = new Vector3(5000f, 0f, 5000f);
                EquipmentEffectCache.Store(lucky.AddComponent<Player>(), MagicEffectType.LuckyLoot, 2f);
                CharacterDrop drops = creature.AddComponent<CharacterDrop>();
                drops.m_character = creature.AddComponent<Character>();
                // The mould is listed twice, with amounts 2 and 1, next to one key and two coins.
                foreach ((GameObject prefab, int amount) in new[] { (mould, 2), (key, 1), (coins, 2), (mould, 1) })
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = amount, m_amountMax = amount });
                // Formats each generated drop as "prefab amount", in list order.
                string Drops() => string.Join(", ", drops.GenerateDropList().Select(drop => drop.Key.name + " " + drop.Value));
                // A lucky player nearby triples the coins only; the two mould entries give one mould.
                Assert.Equal("MoldAxe 1, CryptKey 1, MouldTestCoins 6", Drops());
                // Without luck nearby nothing is multiplied, and still one mould drops.
                lucky.transform.position = Vector3.zero;
                // With the player at the origin, about 7000 units away, the coins stay at 2 and
                // the mould still drops once.
                Assert.Equal("MoldAxe 1, CryptKey 1, MouldTestCoins 2", Drops());
            }
            finally
            {
                Object.Destroy(world);
                ZNetScene.instance = scene;
                foreach (GameObject gameObject in new[] { mould, key, coins, creature, lucky })
                    Object.Destroy(gameObject);
            }
        }
    }
}
