/*
 * Checks that a client, a ZNet with m_isServer false, freezes a floating body whose network object
 * has no owner by making its Rigidbody kinematic. A fish's Rigidbody is left alone. The body is
 * released once an owner is set. Each body is built by a local helper and synced once through
 * ZSyncTransform.ClientSync. The ZNet and ZDOMan instances are restored afterward.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RemoteFloatingBodiesTests
    {
        [Fact]
        public void AClientHoldsAnOwnerlessFloatingBodyStillUntilSomeoneOwnsIt()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("FloatWorld"), barrel = null, fish = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>().m_isServer = false;
                GameObject Body(string name, bool isFish)
                {
                    GameObject body = new GameObject(name);
                    // Components are added while the object is inactive, so their Awake methods
                    // run together on activation with every component already present.
                    body.SetActive(false);
                    body.AddComponent<ZNetView>();
                    body.AddComponent<Rigidbody>();
                    body.AddComponent<Floating>();
                    if (isFish) body.AddComponent<Fish>();
                    body.AddComponent<ZSyncTransform>();
                    body.SetActive(true);
                    // Clearing the owner gives the ownerless case under test.
                    body.GetComponent<ZNetView>().GetZDO().SetOwner(0L);
                    // The assertions read the Rigidbody right after this single 0.02-second sync
                    // step.
                    body.GetComponent<ZSyncTransform>().ClientSync(0.02f);
                    return body;
                }
                barrel = Body("Barrel(Clone)", false);
                fish = Body("Fish1(Clone)", true);
                // Nobody simulates the barrel, so the client keeps it still; a fish is left alone.
                Assert.True(barrel.GetComponent<Rigidbody>().isKinematic);
                Assert.False(fish.GetComponent<Rigidbody>().isKinematic);
                // Once a peer owns the barrel it falls and floats again.
                barrel.GetComponent<ZNetView>().GetZDO().SetOwner(4711L);
                // A frame runs between setting the owner and the next sync.
                Frames.Step();
                barrel.GetComponent<ZSyncTransform>().ClientSync(0.02f);
                Assert.False(barrel.GetComponent<Rigidbody>().isKinematic);
            }
            finally
            {
                foreach (GameObject gone in new[] { world, barrel, fish })
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
