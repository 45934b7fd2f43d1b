/*
 * Tests the peer-to-peer confirmation of ranged hits. In the first test, this peer shoots a deer
 * whose ZDO belongs to peer Owner. Bow skill is held back until an ELPF_RangedHitResult answer
 * arrives on the owner's line: it is paid when the answer says the deer lived and withheld when it
 * says the deer died. The test then checks that Projectile.IsValidTarget rejects a zero-health
 * creature and a rock whose ZDO was destroyed. In the second test, this peer owns rocks hit by
 * peer 2 and answers its ELPF_RangedHitQuery with four flags, read back from what KeptLine
 * recorded. Both tests restore the ZNet, ZRoutedRpc and ZDOMan globals, including the private
 * static session ID.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RangedHitConfirmationTests
    {
        /// <summary>
        /// Peer ID given to the deer's remote owner and used as the sender of its answers.
        /// </summary>
        private const long Owner = 424242L;

        [Fact]
        public void ABowHitOnAnotherPeersCreaturePaysItsSkillOnlyWhenTheOwnerSaysItLived()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, ZNetScene scene, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer);
            // Saved so the finally block can write it back through reflection.
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("ArcherWorld");
            GameObject archer = null, deer = null;
            try
            {
                new ZDOMan(64);
                // Kept in a local so the owner's peer can be added to it.
                ZRoutedRpc routed = new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                ZNet.instance = world.AddComponent<ZNet>();
                archer = new GameObject("Archer", typeof(ZNetView), typeof(Skills));
                deer = new GameObject("ArcherDeer", typeof(ZNetView), typeof(CapsuleCollider));
                // The owner's peer gets m_uid Owner, so calls invoked on its line come from that
                // sender.
                ZNetPeer owner = new ZNetPeer(new OpenLine("owner"), false) { m_uid = Owner };
                routed.AddPeer(owner);
                Player player = Player.m_localPlayer = archer.AddComponent<Player>();
                Character target = deer.AddComponent<Character>();
                (target.m_faction, target.m_health) = (Character.Faction.AnimalsVeg, 100f);
                // Giving the deer's ZDO to Owner makes the hit land on a creature this peer does
                // not own, which is the case that waits for confirmation.
                deer.GetComponent<ZNetView>().GetZDO().SetOwner(Owner);
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                bow.m_shared.m_skillType = Skills.SkillType.Bows;
                // Sums level and accumulator, so any gain shows as a change, even one below a full
                // level.
                float Skill() => player.GetSkills().GetSkill(Skills.SkillType.Bows).m_level + player.GetSkills().GetSkill(Skills.SkillType.Bows).m_accumulator;
                void Shoot()
                {
                    Projectile arrow = new GameObject("ArcherArrow").AddComponent<Projectile>();
                    // The arrow is set up with the bow as its item and 10 pierce damage, then
                    // struck against the deer's collider through OnHit.
                    arrow.Setup(player, Vector3.forward, 0f, new HitData { m_damage = { m_pierce = 10f }, m_skill = Skills.SkillType.Bows }, bow, null);
                    arrow.OnHit(deer.GetComponent<Collider>(), deer.transform.position, false, Vector3.up);
                    Object.Destroy(arrow.gameObject);
                }
                // Builds an ELPF_RangedHitResult answer: the request number and the sender's
                // session, then four flags. It serializes the answer as routed data and invokes
                // RoutedRPC on the owner's ZRpc, as if the owner had sent it.
                void Answer(long request, bool alive)
                {
                    ZPackage answer = new ZPackage();
                    answer.Write(request);
                    answer.Write(ZDOMan.GetSessionID());
                    // Flags go in the order known, alive before, killed, dead after. With alive
                    // false, the answer reads known, not alive before, not killed, dead after.
                    foreach (bool flag in new[] { true, alive, false, !alive }) answer.Write(flag);
                    // The first shot is answered as request 1 and the second as request 2,
                    // matching the order of the shots.
                    ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData { m_msgID = request, m_senderPeerID = Owner, m_targetPeerID = ZDOMan.GetSessionID(), m_methodHash = "ELPF_RangedHitResult".GetStableHashCode() };
                    data.m_parameters.Write(answer);
                    ZPackage wire = new ZPackage();
                    data.Serialize(wire);
                    owner.m_rpc.Invoke("RoutedRPC", wire);
                }
                // The first arrow's skill waits for the owner's word, and comes once the owner says the deer lived.
                Shoot();
                // Right after the hit no skill has been raised, since the owner has not answered
                // yet.
                Assert.Equal(0f, Skill());
                Answer(1L, true);
                float paid = Skill();
                Assert.True(paid > 0f);
                // The second arrow found the deer already dead on its owner: no skill is paid.
                Shoot();
                Answer(2L, false);
                // The dead answer leaves the skill where the first shot left it.
                Assert.Equal(paid, Skill());
                // A bow no longer counts a creature at zero health as a target.
                Projectile spent = new GameObject("ArcherSpent").AddComponent<Projectile>();
                spent.Setup(player, Vector3.forward, 0f, new HitData { m_skill = Skills.SkillType.Bows }, bow, null);
                // Valid while the deer still has 100 health.
                Assert.True(spent.IsValidTarget(target));
                target.m_health = 0f;
                Assert.False(spent.IsValidTarget(target));
                // Nor a rock whose object the world has just destroyed.
                Destructible rock = new GameObject("ArcherRock", typeof(ZNetView)).AddComponent<Destructible>();
                Assert.True(spent.IsValidTarget(rock));
                // The rock's ZDO is destroyed while its GameObject stays, and that alone makes it
                // invalid.
                ZDOMan.instance.DestroyZDO(rock.GetComponent<ZNetView>().GetZDO());
                Assert.False(spent.IsValidTarget(rock));
                Object.Destroy(spent.gameObject);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, archer, deer }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer) = (net, objects, routes, scene, local);
                // The session ID is a private static field, so it is written back through
                // Harmony's Traverse.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }

        [Fact]
        public void AnOwnedRockAnswersTheShootersQueryWithWhatItsArrowDid()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, ZNetScene scene) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("RockWorld");
            GameObject rocks = new GameObject("RockPile");
            try
            {
                new ZDOMan(64);
                ZRoutedRpc routed = new ZRoutedRpc(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                // Peer 2 shot at rocks this peer owns; its calls arrive over its line, and the answers go back on it.
                KeptLine line = new KeptLine();
                ZNetPeer shooter = new ZNetPeer(line, false) { m_uid = 2L };
                routed.AddPeer(shooter);
                // Fingerprint is looked up by name through reflection, so the query carries the
                // same fingerprint the owner computes for the hit.
                var fingerprint = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("EpicLootProgressionFix.RangedHitConfirmation"), "Fingerprint");
                void Arrive(ZDOID target, string method, object parameter)
                {
                    // Wraps a call the way peer 2 would send it: routed data with the serialized
                    // parameter, wrapped in a RoutedRPC call behind that method's hash, and queued
                    // on the line. Update(0f) then makes the peer's ZRpc read it.
                    ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = 2L, m_targetPeerID = ZDOMan.GetSessionID(), m_targetZDO = target, m_methodHash = method.GetStableHashCode() };
                    ZRpc.Serialize(new[] { parameter }, ref data.m_parameters);
                    ZPackage routedCall = new ZPackage(), call = new ZPackage(), wire = new ZPackage();
                    data.Serialize(routedCall);
                    ZRpc.Serialize(new object[] { routedCall }, ref call);
                    wire.Write("RoutedRPC".GetStableHashCode());
                    wire.Write(call);
                    line.Inbox.Enqueue(wire);
                    shooter.m_rpc.Update(0f);
                }
                // Sends a query holding the request, shooter 2, the rock's ZDOID, the hit's
                // fingerprint, shooter 2 again and a zero byte, addressed to no ZDO. It then
                // unwraps the last package sent, checks the method hash, target peer 2 and the
                // echoed request and peer, and returns the four flags.
                bool[] Ask(long request, ZDOID rock, HitData hit)
                {
                    ZPackage query = new ZPackage();
                    query.Write(request);
                    query.Write(2L);
                    query.Write(rock);
                    // The ulong fingerprint is cast to long bit for bit so it can be written as a
                    // long.
                    query.Write((long)(ulong)fingerprint.Invoke(null, new object[] { hit }));
                    query.Write(2L);
                    query.Write((byte)0);
                    Arrive(ZDOID.None, "ELPF_RangedHitQuery", query);
                    ZPackage wire = line.Sent[line.Sent.Count - 1];
                    wire.SetPos(0);
                    Assert.Equal("RoutedRPC".GetStableHashCode(), wire.ReadInt());
                    ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
                    // The two ReadPackage calls undo the call-package and routed-data wrapping
                    // that Arrive also builds.
                    data.Deserialize(wire.ReadPackage().ReadPackage());
                    Assert.Equal(("ELPF_RangedHitResult".GetStableHashCode(), 2L), (data.m_methodHash, data.m_targetPeerID));
                    ZPackage answer = data.m_parameters.ReadPackage();
                    Assert.Equal((request, 2L), (answer.ReadLong(), answer.ReadLong()));
                    return new[] { answer.ReadBool(), answer.ReadBool(), answer.ReadBool(), answer.ReadBool() };
                }
                Destructible Rock(float health)
                {
                    GameObject rock = new GameObject("Rock", typeof(ZNetView));
                    rock.transform.SetParent(rocks.transform);
                    // The rocks are owned by this session, so the damage RPC is applied here.
                    rock.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID());
                    Destructible obstacle = rock.AddComponent<Destructible>();
                    obstacle.m_health = health;
                    return obstacle;
                }
                HitData arrow = new HitData { m_damage = { m_pierce = 10f }, m_skill = Skills.SkillType.Bows, m_ranged = true };
                Destructible boulder = Rock(100f), pebble = Rock(5f);
                ZDOID boulderId = boulder.GetComponent<ZNetView>().GetZDO().m_uid, pebbleId = pebble.GetComponent<ZNetView>().GetZDO().m_uid;
                // Known, alive before, killed, dead after: the boulder stands, the pebble breaks.
                Arrive(boulderId, "RPC_Damage", arrow);
                // 100 − 10 pierce leaves 90.
                Assert.Equal(90f, boulder.m_health);
                // Boulder: known, alive before, not killed, not dead after.
                Assert.Equal(new[] { true, true, false, false }, Ask(1L, boulderId, arrow));
                Arrive(pebbleId, "RPC_Damage", arrow);
                // The pebble has 5 health and takes 10, so it breaks and every flag is true.
                Assert.Equal(new[] { true, true, true, true }, Ask(2L, pebbleId, arrow));
                // A query with no matching hit here is answered unknown.
                Assert.Equal(new[] { false, false, false, false }, Ask(3L, boulderId, new HitData { m_damage = { m_pierce = 7f }, m_skill = Skills.SkillType.Bows, m_ranged = true }));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, rocks }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance) = (net, objects, routes, scene);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }

        /// <summary>
        /// Socket stub that always reports itself connected. Send appends to Sent and Recv dequeues
        /// from Inbox.
        /// </summary>
        private sealed class KeptLine : ISocket
        {
            internal readonly System.Collections.Generic.List<ZPackage> Sent = new System.Collections.Generic.List<ZPackage>();
            internal readonly System.Collections.Generic.Queue<ZPackage> Inbox = new System.Collections.Generic.Queue<ZPackage>();
            public bool IsConnected() => true;
            public void Flush() { }
            public string GetHostName() => "shooter";
            public int GetSendQueueSize() => 0;
            public bool Send(ZPackage pkg) { Sent.Add(pkg); return true; }
            /// <summary>
            /// Returns null once the inbox is empty.
            /// </summary>
            public ZPackage Recv() => Inbox.Count > 0 ? Inbox.Dequeue() : null;
        }
    }
}
