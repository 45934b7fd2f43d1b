/*
 * Checks that a melee swing from a player standing on a ship's deck leaves the ship undamaged. A
 * swing from a rock inside the same hull still hits the ship, and both swings hurt an enemy ahead.
 * The test builds the network managers, a ship with a hull and deck collider, a rock, an enemy and
 * the player. It then compares health before and after each swing.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShipDeckMeleeTests
    {
        [Fact]
        public void ASwingOnDeckSparesTheShipUnderfoot()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZRoutedRpc routes, ZNetScene scene) = (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance);
            // The static session ID is read before the new ZDOMan is created and written back
            // through Traverse in finally.
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            new ZRoutedRpc(false);
            GameObject world = new GameObject("DeckWorld");
            world.AddComponent<ZNetScene>();
            GameObject ship = new GameObject("DeckKarve", typeof(ZNetView), typeof(Rigidbody), typeof(Ship));
            GameObject rock = new GameObject("DeckRock"), neck = new GameObject("DeckNeck", typeof(SphereCollider));
            GameObject viking = new GameObject("DeckViking", typeof(CapsuleCollider));
            try
            {
                WearNTear hull = ship.AddComponent<WearNTear>();
                BoxCollider deck = ship.AddComponent<BoxCollider>();
                // The box spans -1 to 1 vertically and -3 to 3 along z around the ship. The
                // contact point at y -0.1 and the enemy at z 1.2 both fall inside it.
                deck.size = new Vector3(2f, 2f, 6f);
                BoxCollider stone = rock.AddComponent<BoxCollider>();
                rock.transform.position = new Vector3(0f, -1.5f, 0f);
                Character enemy = neck.AddComponent<Character>();
                (enemy.m_faction, enemy.m_health) = (Character.Faction.AnimalsVeg, 100f);
                neck.transform.position = new Vector3(0f, 0.6f, 1.2f);
                Player player = viking.AddComponent<Player>();
                // Facing forward along z aims the player toward the enemy placed at z 1.2.
                player.m_moveDir = Vector3.forward;
                ItemDrop.ItemData axe = new ItemDrop.ItemData();
                (axe.m_shared.m_damages.m_slash, axe.m_shared.m_skillType) = (20f, Skills.SkillType.Axes);
                (float ship, float enemy) Swing(Collider ground)
                {
                    ZDO data = ship.GetComponent<ZNetView>().GetZDO();
                    (float hullBefore, float enemyBefore) = (data.GetFloat(ZDOVars.s_health, hull.m_health), enemy.GetHealth());
                    // A built collision with the given collider, touching at y -0.1 with an upward
                    // normal, sets what the player stands on before the attack.
                    player.OnCollisionStay(new Collision { collider = ground, contacts = [new ContactPoint { point = new Vector3(0f, -0.1f, 0f), normal = Vector3.up, otherCollider = ground }] });
                    new Attack { m_character = player, m_weapon = axe }.DoMeleeAttack();
                    // Hull loss is read from the ZDO health float, falling back to the hull's
                    // m_health, and the value after the attack is subtracted from the value
                    // before.
                    return (hullBefore - data.GetFloat(ZDOVars.s_health, hull.m_health), enemyBefore - enemy.GetHealth());
                }
                // Standing on the deck, the swing that starts inside the hull leaves the ship whole and still cuts the enemy ahead.
                (float shipLoss, float enemyLoss) = Swing(deck);
                Assert.Equal(0f, shipLoss);
                Assert.True(enemyLoss > 0f);
                // Standing on a rock inside the same hull, the game's zero hit on the ship stays.
                (shipLoss, enemyLoss) = Swing(stone);
                Assert.True(shipLoss > 0f);
                Assert.True(enemyLoss > 0f);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, ship, rock, neck, viking }) Object.Destroy(gameObject);
                (ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance) = (objects, routes, scene);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }
    }
}
