using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RangedHitConfirmationTests
    {
        private const long Owner = 424242L;

        [Fact]
        public void ABowHitOnAnotherPeersCreaturePaysItsSkillOnlyWhenTheOwnerSaysItLived()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, ZNetScene scene, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("ArcherWorld");
            GameObject archer = null, deer = null;
            try
            {
                new ZDOMan(64);
                ZRoutedRpc routed = new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                ZNet.instance = world.AddComponent<ZNet>();
                archer = new GameObject("Archer", typeof(ZNetView), typeof(Skills));
                deer = new GameObject("ArcherDeer", typeof(ZNetView), typeof(CapsuleCollider));
                ZNetPeer owner = new ZNetPeer(new OpenLine("owner"), false) { m_uid = Owner };
                routed.AddPeer(owner);
                Player player = Player.m_localPlayer = archer.AddComponent<Player>();
                Character target = deer.AddComponent<Character>();
                (target.m_faction, target.m_health) = (Character.Faction.AnimalsVeg, 100f);
                deer.GetComponent<ZNetView>().GetZDO().SetOwner(Owner);
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                bow.m_shared.m_skillType = Skills.SkillType.Bows;
                float Skill() => player.GetSkills().GetSkill(Skills.SkillType.Bows).m_level + player.GetSkills().GetSkill(Skills.SkillType.Bows).m_accumulator;
                void Shoot()
                {
                    Projectile arrow = new GameObject("ArcherArrow").AddComponent<Projectile>();
                    arrow.Setup(player, Vector3.forward, 0f, new HitData { m_damage = { m_pierce = 10f }, m_skill = Skills.SkillType.Bows }, bow, null);
                    arrow.OnHit(deer.GetComponent<Collider>(), deer.transform.position, false, Vector3.up);
                    Object.Destroy(arrow.gameObject);
                }
                void Answer(long request, bool alive)
                {
                    ZPackage answer = new ZPackage();
                    answer.Write(request);
                    answer.Write(ZDOMan.GetSessionID());
                    foreach (bool flag in new[] { true, alive, false, !alive }) answer.Write(flag);
                    ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData { m_msgID = request, m_senderPeerID = Owner, m_targetPeerID = ZDOMan.GetSessionID(), m_methodHash = "ELPF_RangedHitResult".GetStableHashCode() };
                    data.m_parameters.Write(answer);
                    ZPackage wire = new ZPackage();
                    data.Serialize(wire);
                    owner.m_rpc.Invoke("RoutedRPC", wire);
                }
                // The first arrow's skill waits for the owner's word, and comes once the owner says the deer lived.
                Shoot();
                Assert.Equal(0f, Skill());
                Answer(1L, true);
                float paid = Skill();
                Assert.True(paid > 0f);
                // The second arrow found the deer already dead on its owner: no skill is paid.
                Shoot();
                Answer(2L, false);
                Assert.Equal(paid, Skill());
                // A bow no longer counts a creature at zero health as a target.
                Projectile spent = new GameObject("ArcherSpent").AddComponent<Projectile>();
                spent.Setup(player, Vector3.forward, 0f, new HitData { m_skill = Skills.SkillType.Bows }, bow, null);
                Assert.True(spent.IsValidTarget(target));
                target.m_health = 0f;
                Assert.False(spent.IsValidTarget(target));
                // Nor a rock whose object the world has just destroyed.
                Destructible rock = new GameObject("ArcherRock", typeof(ZNetView)).AddComponent<Destructible>();
                Assert.True(spent.IsValidTarget(rock));
                ZDOMan.instance.DestroyZDO(rock.GetComponent<ZNetView>().GetZDO());
                Assert.False(spent.IsValidTarget(rock));
                Object.Destroy(spent.gameObject);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, archer, deer }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer) = (net, objects, routes, scene, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }
    }
}
