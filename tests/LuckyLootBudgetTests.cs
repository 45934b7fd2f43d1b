/*
 * Checks that LuckyLoot multiplies a creature's drops but caps the extra units added per death
 * with a budget shared by all its drops, and that each GenerateDropList call starts a fresh
 * budget. A lucky player stands at the creature's spot with LuckyLoot 2 cached, and Drops renders
 * the generated list as name and amount text.
 */
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LuckyLootBudgetTests
    {
        [Fact]
        public void LuckyLootAddsAtMostOneBudgetOfUnitsPerDeathAcrossItsDrops()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject world = new GameObject("BudgetTestWorld");
            GameObject coins = new GameObject("BudgetTestCoins"), wood = new GameObject("BudgetTestWood");
            GameObject creature = new GameObject("BudgetTestCreature"), lucky = new GameObject("BudgetTestPlayer");
            try
            {
                // A world whose scene the death's boss check looks the creature up in.
                world.AddComponent<ZNetScene>();
                // Player and creature share one spot, so the player counts as nearby.
                creature.transform.position = lucky.transform.position = new Vector3(-5000f, 0f, 5000f);
                // LuckyLoot 2 gives the tripling seen below: 4 would become 12 and 1 becomes 3.
                EquipmentEffectCache.Store(lucky.AddComponent<Player>(), MagicEffectType.LuckyLoot, 2f);
                CharacterDrop drops = creature.AddComponent<CharacterDrop>();
                drops.m_character = creature.AddComponent<Character>();
                string Drops() => string.Join(", ", drops.GenerateDropList().Select(drop => drop.Key.name + " " + drop.Value));
                // Tripled, 4 coins gain 8 units; the 4 wood get only the 2 left of the 10-unit budget.
                foreach (GameObject prefab in new[] { coins, wood })
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = 4, m_amountMax = 4 });
                // Coins use 8 of the 10 budget units, and wood gets the remaining 2, so 4 + 2 = 6.
                Assert.Equal("BudgetTestCoins 12, BudgetTestWood 6", Drops());
                // Each death has its own budget: one small drop is fully tripled.
                drops.m_drops.RemoveAt(0);
                // A single wood needs only 2 extra units to triple, well within a fresh budget of
                // 10.
                drops.m_drops[0].m_amountMin = drops.m_drops[0].m_amountMax = 1;
                Assert.Equal("BudgetTestWood 3", Drops());
            }
            finally
            {
                Object.Destroy(world);
                ZNetScene.instance = scene;
                foreach (GameObject gameObject in new[] { coins, wood, creature, lucky })
                    Object.Destroy(gameObject);
            }
        }
    }
}
