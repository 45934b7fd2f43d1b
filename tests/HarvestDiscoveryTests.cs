/*
 * Checks that UpdateKnownRecipesList learns recipes and build pieces as their materials become
 * known, across repeated passes. The ObjectDB holds two recipes whose items are named bronze and
 * iron. The player's piece table holds a bench and a disabled forge. A known material name and an
 * enabled piece decide what gets added. The expected arrays also fix the order: each pass appends
 * recipes, then pieces, after what earlier passes added.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HarvestDiscoveryTests
    {
        [Fact]
        public void RecipesAndPiecesAreLearnedAsTheirMaterialsBecomeKnown()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB items = ObjectDB.instance;
            GameObject world = new GameObject("DiscoveryWorld"), body = new GameObject("DiscoveryPlayer");
            // Indices 0 and 1 become the recipes' items, 2 and 3 the bench and forge pieces.
            GameObject[] prefabs = { new GameObject("DiscoveryBronze"), new GameObject("DiscoveryIron"), new GameObject("DiscoveryBench"), new GameObject("DiscoveryForge") };
            try
            {
                ObjectDB database = world.AddComponent<ObjectDB>();
                for (int i = 0; i < 2; i++)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.m_item = prefabs[i].AddComponent<ItemDrop>();
                    recipe.m_item.m_itemData.m_shared.m_name = i == 0 ? "$item_bronze" : "$item_iron";
                    database.m_recipes.Add(recipe);
                }
                Player player = body.AddComponent<Player>();
                player.m_buildPieces = world.AddComponent<PieceTable>();
                (prefabs[2].AddComponent<Piece>().m_name, prefabs[3].AddComponent<Piece>().m_name) = ("$piece_bench", "$piece_forge");
                prefabs[3].GetComponent<Piece>().m_enabled = false;
                player.m_buildPieces.m_pieces.AddRange(new[] { prefabs[2], prefabs[3] });
                // Knowing bronze teaches its recipe only; the enabled bench is learned, the disabled forge is not.
                player.m_knownMaterial.Add("$item_bronze");
                player.UpdateKnownRecipesList();
                Assert.Equal(new[] { "$item_bronze", "$piece_bench" }, player.m_knownRecipes);
                // Later passes skip what is known and still find what became learnable.
                player.m_knownMaterial.Add("$item_iron");
                prefabs[3].GetComponent<Piece>().m_enabled = true;
                player.UpdateKnownRecipesList();
                // The second pass adds only iron and the now-enabled forge, after the two entries
                // the first pass kept.
                Assert.Equal(new[] { "$item_bronze", "$piece_bench", "$item_iron", "$piece_forge" }, player.m_knownRecipes);
            }
            finally
            {
                foreach (GameObject gameObject in prefabs) Object.Destroy(gameObject);
                Object.Destroy(body);
                Object.Destroy(world);
                ObjectDB.instance = items;
            }
        }
    }
}
