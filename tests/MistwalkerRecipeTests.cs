/*
 * Checks that when an object database starts up, the Mistwalker recipe's crafting requirement
 * moves from the wisp to a dragon tear and keeps its amount of 3. The upgrade-only wisp
 * requirement stays as it was. The test then shows that copying from a database that has no dragon
 * tear throws InvalidOperationException.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class MistwalkerRecipeTests
    {
        [Fact]
        public void MistwalkerAsksForADragonTearInsteadOfAWispToCraft()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("MistwalkerWorld"), copy = new GameObject("MistwalkerCopy");
            GameObject tear = new GameObject("DragonTear", typeof(ItemDrop)), wisp = new GameObject("Wisp", typeof(ItemDrop)), sword = new GameObject("SwordMistwalker", typeof(ItemDrop));
            try
            {
                Piece.Requirement crafted = new Piece.Requirement { m_resItem = wisp.GetComponent<ItemDrop>(), m_amount = 3 };
                Piece.Requirement upgrade = new Piece.Requirement { m_resItem = wisp.GetComponent<ItemDrop>(), m_upgraderResource = true };
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                (recipe.m_item, recipe.m_resources) = (sword.GetComponent<ItemDrop>(), new[] { crafted, upgrade });
                // The object stays inactive while the items and recipe are added, so Awake sees
                // them all when the object is reactivated.
                world.SetActive(false);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { tear, wisp, sword });
                db.m_recipes.Add(recipe);
                world.SetActive(true);
                Assert.Equal(("DragonTear", 3), (crafted.m_resItem.name, crafted.m_amount));
                Assert.Equal("Wisp", upgrade.m_resItem.name);
                // A database copied from one that has no dragon tear can't build the recipe.
                crafted.m_resItem = wisp.GetComponent<ItemDrop>();
                // The copy's object stays inactive, so its own Awake never runs on this partial
                // database.
                copy.SetActive(false);
                ObjectDB other = copy.AddComponent<ObjectDB>();
                other.m_items.Add(sword);
                other.m_recipes.Add(recipe);
                Assert.Throws<InvalidOperationException>(() => db.CopyOtherDB(other));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, copy, tear, wisp, sword })
                    Object.Destroy(gone);
                // The static instance is restored because the test database may have replaced it.
                ObjectDB.instance = objects;
            }
        }
    }
}
