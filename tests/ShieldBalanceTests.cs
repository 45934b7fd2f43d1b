/*
 * Checks that activating an ObjectDB rescales block power, deflection force and parry bonus for
 * shields from enabled recipes, while disabled recipes stay untouched. It also checks that a
 * changed block multiplier rescales from native values and that new players take the stagger share
 * setting as their stagger factor.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShieldBalanceTests
    {
        /// <summary>
        /// Builds an enabled or disabled recipe for a shield item with the given block power and
        /// parry bonus, and a deflection force of 20.
        /// </summary>
        private static Recipe Shield(string name, float block, float parry, bool enabled = true)
        {
            ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            (shared.m_itemType, shared.m_blockPower, shared.m_deflectionForce, shared.m_timedBlockBonus) = (ItemDrop.ItemData.ItemType.Shield, block, 20f, parry);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_enabled) = (drop, enabled);
            return recipe;
        }

        [Fact]
        public void CraftableShieldsAreScaledFromTheirNativeStatsAndPlayersGetTheStaggerShare()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, float armor) = (ObjectDB.instance, Plugin.ShieldBlockArmorMultiplier.Value);
            GameObject world = new GameObject("ShieldWorld"), body = new GameObject("ShieldPlayer");
            Recipe round = Shield("ShieldRound", 10f, 1.5f), buckler = Shield("ShieldBuckler", 8f, 2.5f), tower = Shield("ShieldTower", 30f, 1f), hidden = Shield("ShieldHidden", 10f, 1.5f, false);
            try
            {
                // Starting inactive lets the ObjectDB component wake only after its recipe list is
                // filled.
                world.SetActive(false);
                world.AddComponent<ObjectDB>().m_recipes.AddRange(new[] { round, buckler, tower, hidden });
                world.SetActive(true);
                ItemDrop.ItemData.SharedData Stats(Recipe recipe) => recipe.m_item.m_itemData.m_shared;
                // The round shield goes from 10 block, 20 deflection and 1.5 parry to 12.5, 25 and
                // 2. The buckler's parry goes from 2.5 to 3.5, and the tower's parry of 1 stays at
                // 1.
                Assert.Equal((12.5f, 25f, 2f), (Stats(round).m_blockPower, Stats(round).m_deflectionForce, Stats(round).m_timedBlockBonus));
                Assert.Equal((10f, 3.5f), (Stats(buckler).m_blockPower, Stats(buckler).m_timedBlockBonus));
                Assert.Equal(1f, Stats(tower).m_timedBlockBonus);
                Assert.Equal((10f, 1.5f), (Stats(hidden).m_blockPower, Stats(hidden).m_timedBlockBonus));
                // A changed setting is applied from the native values, not on top of the last scaling.
                Plugin.ShieldBlockArmorMultiplier.Value = 2f;
                // With the multiplier at 2, the round shield's native 10 block becomes 20, not
                // twice the already scaled 12.5.
                Assert.Equal(20f, Stats(round).m_blockPower);
                Assert.Equal(Plugin.StaggerHealthShare.Value, body.AddComponent<Player>().m_staggerDamageFactor);
            }
            finally
            {
                Plugin.ShieldBlockArmorMultiplier.Value = armor;
                foreach (Recipe recipe in new[] { round, buckler, tower, hidden })
                    Object.Destroy(recipe.m_item.gameObject);
                Object.Destroy(world);
                Object.Destroy(body);
                ObjectDB.instance = objects;
            }
        }
    }
}
