/*
 * Checks what happens when an ObjectDB wakes. Upgrade recipes are made to need an idol item: a
 * recipe without an upgrade requirement gains a one-unit idol requirement, and an existing upgrade
 * requirement is pointed at the idol. The idol's description lists what it works on and its
 * upgrade and break chances. CopyOtherDB is expected to throw when the copied database has no
 * idol. Every object is destroyed and ObjectDB.instance restored at the end.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class RefinementIdolsTests
    {
        /// <summary>
        /// Builds a recipe for a fresh item prefab with maximum quality 4, display name shown and
        /// the given resources. The caller destroys the item's game object.
        /// </summary>
        private static Recipe Upgradable(string name, string shown, params Piece.Requirement[] resources)
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
            (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_maxQuality) = (shown, 4);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_resources) = (item, resources);
            return recipe;
        }

        [Fact]
        public void UpgradeRecipesTakeTheirIdolAndTheIdolNamesWhatItWorksOn()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            // The idol's object name Upgrader1Weapon is what the assertions look for. The object
            // other supplies the plain resource item that both recipes start with.
            GameObject world = new GameObject("IdolWorld"), copy = new GameObject("IdolCopy"), idol = new GameObject("Upgrader1Weapon"), other = new GameObject("SomeIdol");
            Piece.Requirement wood = new Piece.Requirement { m_resItem = other.AddComponent<ItemDrop>() };
            // This requirement is flagged m_upgraderResource with amount 2; the test expects the
            // amount kept while only the item changes.
            Piece.Requirement upgrade = new Piece.Requirement { m_resItem = other.GetComponent<ItemDrop>(), m_upgraderResource = true, m_amount = 2 };
            Recipe axe = Upgradable("AxeBronze", "$item_axe_bronze", wood), cultivator = Upgradable("Cultivator", "$item_cultivator", upgrade);
            try
            {
                ItemDrop.ItemData.SharedData shared = idol.AddComponent<ItemDrop>().m_itemData.m_shared;
                (shared.m_upgradeChance, shared.m_breakChance) = (0.3f, 0.6f);
                // The object stays inactive while the lists are filled, so ObjectDB's Awake, run
                // by SetActive(true), already sees the idol and both recipes.
                world.SetActive(false);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { idol, other });
                db.m_recipes.AddRange(new[] { axe, cultivator });
                world.SetActive(true);
                // The bronze axe gains a new idol requirement; the cultivator's upgrade requirement now asks for the idol.
                Assert.Equal(2, axe.m_resources.Length);
                // The added requirement is one idol, none per level, and not recovered.
                Assert.Equal(("Upgrader1Weapon", 1, 0, false), (axe.m_resources[1].m_resItem.name, axe.m_resources[1].m_amount, axe.m_resources[1].m_amountPerLevel, axe.m_resources[1].m_recover));
                Assert.Equal(("Upgrader1Weapon", 2), (upgrade.m_resItem.name, upgrade.m_amount));
                Assert.Contains("Works on: $item_axe_bronze and $item_cultivator.", shared.m_description);
                Assert.EndsWith("30% chance: quality +1. 60% chance: equipment destroyed.", shared.m_description);
                // A copied database that lacks the idol fails loudly.
                copy.SetActive(false);
                // The copy object is never activated, so this ObjectDB's Awake does not run and
                // its lists stay as filled here.
                ObjectDB without = copy.AddComponent<ObjectDB>();
                without.m_recipes.Add(axe);
                // The copied database holds the axe recipe but no idol prefab.
                Assert.Throws<InvalidOperationException>(() => db.CopyOtherDB(without));
            }
            finally
            {
                // The recipes' item prefabs came from Upgradable and are reached through their
                // recipes.
                foreach (GameObject gone in new[] { world, copy, idol, other, axe.m_item.gameObject, cultivator.m_item.gameObject })
                    Object.Destroy(gone);
                ObjectDB.instance = objects;
            }
        }
    }
}
