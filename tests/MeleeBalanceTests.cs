/*
 * Checks that melee weapons made by a recipe in the object database have their damage scaled, by
 * 1.5 at the default setting. Bows and weapons with no recipe keep their damage, and pickaxe
 * damage is never scaled. Each weapon is an ItemDrop prefab with 10 slash, 4 fire and 8 pickaxe,
 * wrapped in a recipe. Only the sword and bow recipes are registered.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MeleeBalanceTests
    {
        private static Recipe Weapon(string name, Skills.SkillType skill, ItemDrop.ItemData.ItemType type)
        {
            ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
            (drop.m_itemData.m_shared.m_skillType, drop.m_itemData.m_shared.m_itemType) = (skill, type);
            (drop.m_itemData.m_shared.m_damages.m_slash, drop.m_itemData.m_shared.m_damages.m_fire, drop.m_itemData.m_shared.m_damages.m_pickaxe) = (10f, 4f, 8f);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = drop;
            return recipe;
        }

        [Fact]
        public void RecipeMeleeWeaponsHitHarderButBowsAndUncraftedItemsDoNot()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("MeleeWorld");
            Recipe sword = Weapon("MeleeSword", Skills.SkillType.Swords, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Recipe bow = Weapon("MeleeBow", Skills.SkillType.Bows, ItemDrop.ItemData.ItemType.Bow);
            Recipe club = Weapon("MeleeClub", Skills.SkillType.Clubs, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
            try
            {
                // The object is inactive while the database is filled, so its Awake runs only on
                // reactivation, with both recipes already present.
                world.SetActive(false);
                world.AddComponent<ObjectDB>().m_recipes.AddRange(new[] { sword, bow });
                world.SetActive(true);
                HitData.DamageTypes Hit(Recipe recipe) => recipe.m_item.m_itemData.Clone().GetDamage(1, 0f);
                // At the default 1.5: slash and fire grow, pickaxe damage stays.
                Assert.Equal((15f, 6f, 8f), (Hit(sword).m_slash, Hit(sword).m_fire, Hit(sword).m_pickaxe));
                Assert.Equal(10f, Hit(bow).m_slash);
                // The club is melee but has no registered recipe, so its slash stays 10.
                Assert.Equal(10f, Hit(club).m_slash);
            }
            finally
            {
                foreach (Recipe recipe in new[] { sword, bow, club })
                    Object.Destroy(recipe.m_item.gameObject);
                Object.Destroy(world);
                // The static instance is put back because the test database may have replaced it.
                ObjectDB.instance = objects;
            }
        }
    }
}
