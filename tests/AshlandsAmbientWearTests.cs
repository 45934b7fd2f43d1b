/*
 * Checks two things about ash wear on buildings. First, Game.m_ashDamage follows the
 * AshlandsBuildingWear setting: 0.5 at first, and 1.5 after the value changes on an already
 * running Game. Second, one WearNTear update lowers the health of an open wall but not that of a
 * wall under a roof or of a cart. Worn places a piece, adds a network view and WearNTear, and
 * returns the health stored in its ZDO. The setting and the replaced singletons are restored
 * afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AshlandsAmbientWearTests
    {
        [Fact]
        public void AshWearFollowsTheSettingAndSparesCartsAndRoofedPieces()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Game game, float wear) = (ZDOMan.instance, Game.instance, Plugin.AshlandsBuildingWear.Value);
            GameObject world = new GameObject("AshWorld"), roof = new GameObject("AshRoof");
            GameObject open = new GameObject("AshWall"), covered = new GameObject("AshWall"), cart = new GameObject("AshCart");
            try
            {
                // The game's ash damage is the configured rate, now and after a change.
                Game running = world.AddComponent<Game>();
                Assert.Equal(0.5f, running.m_ashDamage);
                Plugin.AshlandsBuildingWear.Value = 1.5f;
                Assert.Equal(1.5f, running.m_ashDamage);

                new ZDOMan(64);
                // The roof is a thin box on the piece layer, 3 m above x = 20 where the covered
                // wall stands. The open wall at the origin and the cart at x = 40 have nothing
                // over them.
                roof.layer = LayerMask.NameToLayer("piece");
                roof.transform.position = new Vector3(20f, 3f, 0f);
                roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
                float Worn(GameObject piece, Vector3 position, bool isCart = false)
                {
                    piece.transform.position = position;
                    ZNetView view = piece.AddComponent<ZNetView>();
                    if (isCart) piece.AddComponent<Vagon>();
                    piece.AddComponent<WearNTear>().UpdateWear(0f);
                    // Health is read from the ZDO after a single UpdateWear(0f). A value below 100
                    // means this one update wore the piece.
                    return view.GetZDO().GetFloat(ZDOVars.s_health);
                }
                Assert.True(Worn(open, Vector3.zero) < 100f);
                Assert.Equal(100f, Worn(covered, new Vector3(20f, 0f, 0f)));
                Assert.Equal(100f, Worn(cart, new Vector3(40f, 0f, 0f), isCart: true));
            }
            finally
            {
                Plugin.AshlandsBuildingWear.Value = wear;
                foreach (GameObject gone in new[] { world, roof, open, covered, cart })
                    Object.Destroy(gone);
                (ZDOMan.instance, Game.instance) = (objects, game);
            }
        }
    }
}
