/*
 * Checks Player.FindHoverObject for a tamed animal big enough to hold the camera. A lox with a
 * wide capsule on the character layer stands 4 m ahead, and Hover moves a camera object facing +z
 * and returns what the player reports hovering. Adding EnemyHud replaces the global
 * EnemyHud.instance, so the old one is saved and restored.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureHoverTests
    {
        [Fact]
        public void TamedAnimalsAreHoveredFromInsideTheirBodyOrAlongTheView()
        {
            _ = StartedPlugin.Plugin;
            EnemyHud bars = EnemyHud.instance;
            GameObject hud = new GameObject("HoverHud"), eye = new GameObject("HoverCamera", typeof(Camera));
            GameObject body = new GameObject("HoverPlayer"), lox = new GameObject("Lox", typeof(CapsuleCollider));
            try
            {
                hud.AddComponent<EnemyHud>().m_maxShowDistance = 30f;
                lox.layer = LayerMask.NameToLayer("character");
                CapsuleCollider capsule = lox.GetComponent<CapsuleCollider>();
                (capsule.radius, capsule.height, capsule.center) = (1.5f, 4f, new Vector3(0f, 1.5f, 0f));
                Character animal = lox.AddComponent<Character>();
                lox.AddComponent<Tameable>();
                animal.m_tamed = true;
                lox.transform.position = new Vector3(0f, 0f, 4f);
                Player player = body.AddComponent<Player>();
                // The mask includes the character layer the lox was put on.
                player.m_interactMask = LayerMask.GetMask("Default", "character");
                (GameObject, Character) Hover(Vector3 camera)
                {
                    // At z 3.5 and y 1.5 the camera lies within the capsule, which spans z 2.5 to
                    // 5.5 and y -0.5 to 3.5 around the lox at z 4.
                    eye.transform.position = camera;
                    // Identity rotation aims the view along +z, toward the lox.
                    eye.transform.rotation = Quaternion.identity;
                    player.FindHoverObject(out GameObject hover, out Character creature);
                    return (hover, creature);
                }
                // With the camera inside the lox's body, the lox is hovered and in reach.
                Assert.Equal((lox, animal), Hover(new Vector3(0f, 1.5f, 3.5f)));
                // From behind the player, the tamed lox ahead is hovered along the view.
                Assert.Equal((lox, animal), Hover(new Vector3(0f, 1.5f, -1f)));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hud, eye, body, lox }) Object.Destroy(gameObject);
                EnemyHud.instance = bars;
            }
        }
    }
}
