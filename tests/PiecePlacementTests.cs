/*
 * Places a cart and a wood wall through Player.PlacePiece while the local player's Crafting skill
 * is 50, then reads each placed clone's health. The cart is expected at 300 and the wall at 100.
 * The ZNetScene, ZDOMan and local player are saved and restored, and every clone is destroyed.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PiecePlacementTests
    {
        [Fact]
        public void PlacedCartGainsHealthFromItsBuildersCrafting()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, Player local) = (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("PlacementWorld"), body = new GameObject("PlacementPlayer");
            GameObject cart = new GameObject("Cart", typeof(ZNetView), typeof(Piece), typeof(Vagon), typeof(WearNTear));
            GameObject wall = new GameObject("wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                // The player also becomes Player.m_localPlayer, and its Skills component is given
                // Crafting 50 next.
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_skills = body.AddComponent<Skills>()).GetSkill(Skills.SkillType.Crafting).m_level = 50f;
                // Returns the health of the placed copy, found among all WearNTear objects by the
                // prefab's name plus "(Clone)".
                float Place(GameObject prefab)
                {
                    Assert.True(player.PlacePiece(prefab.GetComponent<Piece>(), Vector3.zero, Quaternion.identity, false));
                    WearNTear placed = null;
                    foreach (WearNTear piece in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                        if (piece.name == prefab.name + "(Clone)") placed = piece;
                    return placed.m_health;
                }
                // Crafting 50 and the default bonus of 4 give three times the health.
                Assert.Equal(300f, Place(cart), 3);
                // Other pieces keep theirs.
                Assert.Equal(100f, Place(wall), 3);
            }
            finally
            {
                // Clones are picked out by their suffix, so whatever placements happened are
                // removed before the templates themselves.
                foreach (WearNTear piece in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                    if (piece.name.EndsWith("(Clone)")) Object.Destroy(piece.gameObject);
                foreach (GameObject gameObject in new[] { world, body, cart, wall }) Object.Destroy(gameObject);
                (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (scene, objects, local);
            }
        }
    }
}
