/*
 * Checks that a tamed creature's attack leaves a player-built piece and an object named IceShore
 * whole. A wild creature's attack deals its full 20 blunt to both, and a piece with no creator
 * still takes the tamed creature's bite. Hit reads ZDO health, defaulting to 100, applies 20 blunt
 * from the attacker and returns the drop. ZDOMan, ZRoutedRpc, ZNetScene and the session id are
 * replaced and then put back.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FriendlyBuildingDamageTests
    {
        [Fact]
        public void TamedCreaturesLeavePlayerBuildingsAndBuildableIceWhole()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZRoutedRpc routes, ZNetScene scene) = (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance);
            // Saved so the finally block can write it back through Harmony's Traverse, which
            // reaches the private static field.
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            new ZRoutedRpc(false);
            GameObject world = new GameObject("FriendlyWorld");
            world.AddComponent<ZNetScene>();
            GameObject wall = new GameObject("FriendlyWall", typeof(ZNetView)), ice = new GameObject("IceShore", typeof(ZNetView)), rock = new GameObject("FriendlyRock", typeof(ZNetView));
            Character wolf = new GameObject("FriendlyWolf", typeof(ZNetView)).AddComponent<Character>();
            Character boar = new GameObject("FriendlyBoar", typeof(ZNetView)).AddComponent<Character>();
            try
            {
                // The creator id marks the wall as built by a player; the rock's Piece gets none.
                wall.AddComponent<Piece>().SetCreator(5L);
                rock.AddComponent<Piece>();
                // The ice gets a WearNTear but no Piece, so what shields it from the wolf cannot
                // be a creator id.
                foreach (GameObject target in new[] { wall, ice, rock }) target.AddComponent<WearNTear>();
                wolf.m_tamed = true;
                float Hit(GameObject target, Character attacker)
                {
                    ZDO data = target.GetComponent<ZNetView>().GetZDO();
                    float before = data.GetFloat(ZDOVars.s_health, 100f);
                    HitData hit = new HitData { m_damage = { m_blunt = 20f } };
                    hit.SetAttacker(attacker);
                    target.GetComponent<WearNTear>().Damage(hit);
                    return before - data.GetFloat(ZDOVars.s_health, 100f);
                }
                // A tamed wolf's bite leaves the player's wall and the buildable ice whole; a wild boar's breaks them.
                Assert.Equal(0f, Hit(wall, wolf));
                Assert.Equal(0f, Hit(ice, wolf));
                // Compared to three decimal places; the boar's 20 blunt lands in full.
                Assert.Equal(20f, Hit(wall, boar), 3);
                Assert.Equal(20f, Hit(ice, boar), 3);
                // A piece nobody built takes the wolf's bite as usual.
                Assert.Equal(20f, Hit(rock, wolf), 3);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, wall, ice, rock, wolf.gameObject, boar.gameObject }) Object.Destroy(gameObject);
                (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance) = (objects, routes, scene);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }
    }
}
