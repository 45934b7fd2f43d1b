/*
 * Checks that the moose saddle recipe loses its gold requirement once one object database copies
 * another, while a lox saddle recipe built the same way keeps it. Both recipes need five gold, ten
 * leather scraps and an empty requirement slot. The copied database's requirements are written as
 * name plus amount, joined by commas, with "-" for the empty slot.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MooseSaddleRecipeTests
    {
        [Fact]
        public void MooseSaddleNeedsNoGold()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB previous = ObjectDB.instance;
            GameObject prefabs = new GameObject("SaddlePrefabs"), source = new GameObject("SaddleSourceDB"), loaded = new GameObject("SaddleLoadedDB");
            // Items are made under this inactive holder, so their ItemDrop components don't wake.
            prefabs.SetActive(false);
            try
            {
                ItemDrop Item(string name)
                {
                    GameObject item = new GameObject(name);
                    item.transform.SetParent(prefabs.transform);
                    return item.AddComponent<ItemDrop>();
                }
                ItemDrop gold = Item("Gold"), leather = Item("LeatherScraps");
                Recipe Saddle(string name)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.m_item = Item(name);
                    recipe.m_resources = new[]
                    {
                        new Piece.Requirement { m_resItem = gold, m_amount = 5 },
                        new Piece.Requirement { m_resItem = leather, m_amount = 10 },
                        new Piece.Requirement { m_resItem = null },
                    };
                    return recipe;
                }
                ObjectDB game = source.AddComponent<ObjectDB>();
                game.m_recipes.AddRange(new[] { Saddle("SaddleMoose"), Saddle("SaddleLox") });
                ObjectDB db = loaded.AddComponent<ObjectDB>();
                // Only this copy is read by the assertions, so the gold must be gone from its
                // recipes once CopyOtherDB returns.
                db.CopyOtherDB(game);
                string Needs(string name) => string.Join(",", db.m_recipes.Single(recipe => recipe.m_item.name == name).m_resources.Select(need => need.m_resItem ? need.m_resItem.name + need.m_amount : "-"));
                // Gold is dropped, while the leather and the empty slot stay in their order.
                Assert.Equal("LeatherScraps10,-", Needs("SaddleMoose"));
                Assert.Equal("Gold5,LeatherScraps10,-", Needs("SaddleLox"));
            }
            finally
            {
                // Puts ObjectDB.instance back, whatever the two new databases left in it.
                ObjectDB.instance = previous;
                foreach (GameObject gameObject in new[] { prefabs, source, loaded }) Object.Destroy(gameObject);
            }
        }
    }
}
