/*
 * Checks that OnCollisionStay judges ground contact by the creature's capsule scaled with its
 * transform. Touch rescales the troll, clears m_groundContact, feeds a hand-built Collision with
 * one upward contact at a given height, and reports whether ground contact was set.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureGroundContactTests
    {
        [Fact]
        public void ScaledCreaturesTouchGroundAtTheirScaledCapsule()
        {
            _ = StartedPlugin.Plugin;
            GameObject troll = new GameObject("Troll", typeof(CapsuleCollider)), ground = new GameObject("Ground", typeof(BoxCollider));
            try
            {
                CapsuleCollider capsule = troll.GetComponent<CapsuleCollider>();
                (capsule.radius, capsule.height, capsule.center) = (0.5f, 2f, new Vector3(0f, 1.2f, 0f));
                Character character = troll.AddComponent<Character>();
                bool Touch(float scale, float contactHeight)
                {
                    troll.transform.localScale = Vector3.one * scale;
                    // The flag is cleared before each call, so a true result can only come from
                    // this collision.
                    character.m_groundContact = false;
                    Collision collision = new Collision { collider = ground.GetComponent<BoxCollider>() };
                    collision.contacts = new[] { new ContactPoint { point = new Vector3(0f, contactHeight, 0f), normal = Vector3.up } };
                    character.OnCollisionStay(collision);
                    return character.m_groundContact;
                }
                // A troll twice its prefab's size touches ground up to 1.4 above its feet.
                Assert.True(Touch(2f, 1f));
                Assert.False(Touch(2f, 1.5f));
                // At its own size only the half-metre radius counts.
                Assert.True(Touch(1f, 0.4f));
                // At scale 1 the mark is 0.7, so 0.4 counts and 1 does not.
                Assert.False(Touch(1f, 1f));
            }
            finally
            {
                Object.Destroy(troll);
                Object.Destroy(ground);
            }
        }
    }
}
