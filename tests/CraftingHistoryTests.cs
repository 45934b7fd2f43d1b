/*
 * Checks the one-time crafting migration run when Game.SpawnPlayer spawns the local player. A
 * character that already knows the iron sword's item name is expected to have SwordIron counted as
 * crafted, with the name stored under the migration key in its custom data. A character built from
 * a ServerCharacters template gets neither. The game, database, local player and template flag are
 * restored afterwards.
 */
using ServerCharacters;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingHistoryTests
    {
        [Fact]
        public void AnExistingCharacterIsCreditedWithKnownItemsAndATemplateCharacterWithNone()
        {
            _ = StartedPlugin.Plugin;
            (Game, ObjectDB, Player) previous = (Game.instance, ObjectDB.instance, Player.m_localPlayer);
            bool template = ClientSide.acquireCharacterFromTemplate;
            GameObject world = new GameObject("HistoryWorld"), body = new GameObject("HistoryPlayer");
            // The custom-data key under which the migration stores the item names it credited.
            const string key = "valheim.epiclootprogressionfix.crafting-migration";
            try
            {
                // The world stays inactive until the sword, its recipe, ObjectDB and Game are set
                // up, so their Awake runs with everything present.
                world.SetActive(false);
                GameObject sword = new GameObject("SwordIron");
                sword.transform.SetParent(world.transform);
                ItemDrop drop = sword.AddComponent<ItemDrop>();
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_itemType) = ("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                (recipe.m_item, recipe.m_amount) = (drop, 1);
                ObjectDB objects = world.AddComponent<ObjectDB>();
                objects.m_items.Add(sword);
                objects.m_recipes.Add(recipe);
                Game game = world.AddComponent<Game>();
                // The profile's player id 42 matches the player created below.
                game.m_playerProfile = new PlayerProfile("smith") { m_playerID = 42, m_playerData = new byte[] { 1 } };
                world.SetActive(true);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_playerID = 42;
                // Knowing the sword's item name is the only tie between this character and the
                // sword.
                player.m_knownMaterial.Add("$item_sword_iron");
                // A character that played before knows the sword, so it counts as crafted.
                game.SpawnPlayer(Vector3.zero);
                // Unlocks are checked by prefab name, while the stored credit uses the item's
                // shared name.
                Assert.True(CraftingHistory.IsUnlocked("SwordIron"));
                Assert.Contains("$item_sword_iron", player.m_customData[key]);
                // A character that ServerCharacters makes from its template starts with no credits.
                player.m_customData.Remove(key);
                ClientSide.acquireCharacterFromTemplate = true;
                game.SpawnPlayer(Vector3.zero);
                Assert.False(CraftingHistory.IsUnlocked("SwordIron"));
                Assert.DoesNotContain("$item_sword_iron", player.m_customData[key]);
            }
            finally
            {
                // The static template flag is reset so spawns in other tests are not treated as
                // template characters.
                ClientSide.acquireCharacterFromTemplate = template;
                (Game.instance, ObjectDB.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
            }
        }
    }
}
