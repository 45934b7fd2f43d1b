/*
 * Checks how arrows that hit a Destructible owned by another peer are queued. The first arrow hits
 * and asks the owner, and later arrows are disabled and pinned at the hit point until an
 * ELPF_RangedHitResult answer arrives. If the object is destroyed, the held arrow is let go
 * without a hit. Stone makes a collider whose network object peer 2 owns, Shoot fires a bow arrow
 * that hits at once, and Answer forges the owner's reply as a routed RPC arriving on peer 2's
 * connection. A stone this peer owns skips the wait. Globals and the session id are saved first
 * and restored at the end.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DestructibleProjectilesTests
    {
        [Fact]
        public void ArrowsOnAnotherPeersObjectWaitForTheFirstHitsResult()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, ZNetScene scene, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            ZRoutedRpc rpc = new ZRoutedRpc(false);
            GameObject world = new GameObject("ArrowWorld");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            Player archer = new GameObject("ArrowArcher").AddComponent<Player>();
            GameObject stones = new GameObject("ArrowStones");
            try
            {
                Player.m_localPlayer = archer;
                // Peer 2 owns the stones; its answers arrive over its connection.
                ZNetPeer owner = new ZNetPeer(new OpenLine("owner"), false) { m_uid = 2L };
                rpc.AddPeer(owner);
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                bow.m_shared.m_skillType = Skills.SkillType.Bows;
                // This counts the forged answers, so replies carry request numbers 1, 2 and so on
                // in order.
                int requests = 0;
                Destructible Stone(Vector3 at)
                {
                    GameObject stone = new GameObject("ArrowStone", typeof(ZNetView), typeof(SphereCollider));
                    stone.transform.SetParent(stones.transform);
                    stone.transform.position = at;
                    stone.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
                    return stone.AddComponent<Destructible>();
                }
                Projectile Shoot(Destructible stone)
                {
                    Projectile arrow = new GameObject("ArrowShot").AddComponent<Projectile>();
                    arrow.transform.SetParent(stones.transform);
                    arrow.Setup(archer, Vector3.forward, 0f, new HitData { m_skill = Skills.SkillType.Bows, m_damage = { m_pierce = 10f } }, bow, null);
                    arrow.OnHit(stone.GetComponent<Collider>(), stone.transform.position, false, Vector3.back);
                    return arrow;
                }
                void Answer(bool destroyed)
                {
                    ZPackage result = new ZPackage();
                    result.Write((long)++requests);
                    result.Write(ZDOMan.GetSessionID());
                    // Four flags follow the session id. They are true, true, false, false for a
                    // standing rock and true, false, true, true for a destroyed one.
                    foreach (bool flag in new[] { true, !destroyed, destroyed, destroyed }) result.Write(flag);
                    // With peer 2 as sender and this peer's session as target, the reply appears
                    // to come from the stones' owner.
                    ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = 2L, m_targetPeerID = ZDOMan.GetSessionID(), m_methodHash = "ELPF_RangedHitResult".GetStableHashCode() };
                    ZRpc.Serialize(new object[] { result }, ref data.m_parameters);
                    ZPackage routed = new ZPackage();
                    data.Serialize(routed);
                    // Invoking RoutedRPC on the owner's connection delivers the package as if it
                    // had been read from that peer.
                    owner.m_rpc.Invoke("RoutedRPC", routed);
                }

                // The first arrow strikes and asks the owner; the second is held, frozen where it struck.
                Destructible rock = Stone(new Vector3(5f, 0f, 0f));
                Projectile first = Shoot(rock), second = Shoot(rock);
                Assert.True(first.m_didHit && first.enabled);
                Assert.True(second.m_didHit);
                Assert.False(second.enabled);
                Assert.Equal(rock.transform.position, second.transform.position);
                // The owner reports the rock still standing: the held arrow strikes in turn, and a third now waits behind it.
                Answer(false);
                Assert.True(second.m_didHit && second.enabled);
                Projectile third = Shoot(rock);
                Assert.False(third.enabled);
                // The rock's object is destroyed on its owner: the held arrow is only let go.
                ZDOMan.instance.HandleDestroyedZDO(rock.GetComponent<ZNetView>().GetZDO().m_uid);
                // A released arrow has no hit recorded and is enabled again to fly on.
                Assert.False(third.m_didHit);
                Assert.True(third.enabled);
                // A stone this peer owns takes every arrow at once.
                Destructible own = Stone(new Vector3(-5f, 0f, 0f));
                // The stone starts at 100 health and takes two arrows of 10 pierce each. The
                // expected 80 shows that both hits landed at once and neither was held.
                own.m_health = 100f;
                // Making this peer the owner lets the second arrow strike immediately instead of
                // waiting for an answer.
                own.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID());
                Shoot(own);
                Projectile next = Shoot(own);
                Assert.True(next.enabled);
                Assert.Equal(80f, own.m_health);
            }
            finally
            {
                Player.m_localPlayer = local;
                foreach (GameObject gameObject in new[] { world, archer.gameObject, stones }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance) = (net, objects, routes, scene);
                // The session id goes back on its static field, matching what was read before the
                // ZDOMan was replaced.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }
    }
}
