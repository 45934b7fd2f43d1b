/*
 * Presses QuickCart's attach key while the player's build piece table is set. The Vagon whose
 * collider lies in the camera's line of sight must attach, then detach on a second press. It must
 * stay detached when the camera faces away. Each press queues the key in Input.Pressed and steps
 * one frame.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickCartKeyTests
    {
        [Fact]
        public void TheCartKeyTakesTheCartUnderTheReticleEvenWithABuildTool()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, GameCamera camera, Player local) = (ZDOMan.instance, GameCamera.instance, Player.m_localPlayer);
            GameObject body = new GameObject("CartPuller"), eye = new GameObject("CartCamera"), cartObject = new GameObject("ReticleCart");
            try
            {
                new ZDOMan(64);
                body.AddComponent<Rigidbody>();
                Player player = body.AddComponent<Player>();
                (player.m_interactMask, player.m_buildPieces, Player.m_localPlayer) = (-1, body.AddComponent<PieceTable>(), player);
                GameCamera.instance = eye.AddComponent<GameCamera>();
                // The camera sits at 1.6 m looking along +Z. The cart is 1.5 m ahead with its box
                // centre lifted 1.6 m, so the view ray meets it.
                eye.transform.position = new Vector3(0f, 1.6f, 0f);
                cartObject.transform.position = new Vector3(0f, 0f, 1.5f);
                cartObject.AddComponent<ZNetView>();
                cartObject.AddComponent<BoxCollider>().center = new Vector3(0f, 1.6f, 0f);
                Vagon cart = cartObject.AddComponent<Vagon>();
                void Press()
                {
                    Input.Pressed.Add(QuickCart.QuickCart.AttachToggleKey.Value);
                    Frames.Step();
                }
                // With the hammer out, the key hitches the cart under the reticle, then unhitches it.
                Press();
                Assert.True(cart.IsAttached(player));
                Press();
                Assert.False(cart.IsAttached(player));
                // Looking away, the cart two steps off is left alone.
                eye.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                Press();
                Assert.False(cart.IsAttached(player));
            }
            finally
            {
                // The queue is cleared so keys pressed here don't carry into other tests.
                Input.Pressed.Clear();
                foreach (GameObject gone in new[] { body, eye, cartObject })
                    Object.Destroy(gone);
                (ZDOMan.instance, GameCamera.instance, Player.m_localPlayer) = (objects, camera, local);
            }
        }
    }
}
