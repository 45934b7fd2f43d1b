/*
 * Checks who gains BloodMagic skill when a Staff_shield breaks. If the shield's attacker is the
 * local Player, that player gains the skill. If the attacker is a plain Character, nobody does. If
 * the caster is owned by a connected peer, the host sends an RPC to that peer carrying the
 * caster's ZDOID instead of training locally. The world holds a ZDOMan, a ZNet, a ZNetScene with a
 * Boar prefab and an ObjectDB with the shield. Shields are pushed past their 50-point absorb
 * before a SEMan update.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionCasterExperienceTests
    {
        [Fact]
        public void ABrokenShieldTrainsItsCasterNotTheShieldedOne()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZNetScene scene, ObjectDB db, Player local) =
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("ShieldWorld"), prefabs = new GameObject("ShieldPrefabs");
            var made = new List<GameObject> { world, prefabs };
            try
            {
                // Created before any object with a ZNetView. The previous ZDOMan instance is saved
                // above and restored in the finally block.
                new ZDOMan(64);
                // Both roots stay inactive until the prefab list and status effects are filled, so
                // their components wake with those lists already set.
                world.SetActive(false);
                prefabs.SetActive(false);
                ZNet host = world.AddComponent<ZNet>();
                GameObject boarPrefab = new GameObject("Boar");
                // Parenting under the inactive root keeps the Boar prefab itself from waking.
                boarPrefab.transform.SetParent(prefabs.transform);
                boarPrefab.AddComponent<Character>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(boarPrefab);
                SE_Shield staffShield = ScriptableObject.CreateInstance<SE_Shield>();
                (staffShield.name, staffShield.m_ttl, staffShield.m_absorbDamage, staffShield.m_levelUpSkillOnBreak) = ("Staff_shield", 60f, 50f, Skills.SkillType.BloodMagic);
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(staffShield);
                world.SetActive(true);
                // Each body gets a ZNetView and Skills before its Character and is recorded in
                // made so the finally block destroys it.
                T Spawn<T>(string name) where T : Character
                {
                    GameObject body = new GameObject(name);
                    made.Add(body);
                    body.AddComponent<ZNetView>();
                    body.AddComponent<Skills>();
                    return body.AddComponent<T>();
                }
                Player caster = Spawn<Player>("Player"), ally = Spawn<Player>("Player"), remote = Spawn<Player>("Player");
                Player.m_localPlayer = caster;
                // Sums level and accumulator, so any progress counts, even progress short of a
                // full level.
                float Trained(Player player) { Skills.Skill skill = player.GetSkills().GetSkill(Skills.SkillType.BloodMagic); return skill.m_level + skill.m_accumulator; }
                // Adds the shield from the ObjectDB by name hash and records the given character
                // as its attacker.
                SE_Shield Shield(Character target, Character by)
                {
                    SE_Shield shield = (SE_Shield)target.GetSEMan().AddStatusEffect(staffShield.NameHash());
                    shield.SetAttacker(by);
                    return shield;
                }

                // The host's player shields an ally; when it breaks, the caster learns, not the ally.
                Shield(ally, caster).m_damage = 80f;
                ally.GetSEMan().Update(0.1f);
                Assert.Empty(ally.GetSEMan().GetStatusEffects());
                Assert.True(Trained(caster) > 0f);
                Assert.Equal(0f, Trained(ally));
                // Taken over by a creature's cast, the shield trains nobody when it breaks.
                float once = Trained(caster);
                SE_Shield recast = Shield(ally, caster);
                // The attacker is replaced with a Boar-named Character that isn't a Player.
                recast.SetAttacker(Spawn<Character>("Boar"));
                recast.m_damage = 80f;
                ally.GetSEMan().Update(0.1f);
                Assert.Equal(once, Trained(caster));
                Assert.Equal(0f, Trained(ally));

                // A client's player shields a boar the host owns: the break is delivered to that client.
                remote.GetComponent<ZNetView>().GetZDO().SetOwner(7L);
                ZNetPeer peer = new ZNetPeer(new OpenLine("client"), false) { m_uid = 7L, m_characterID = remote.GetZDOID() };
                host.OnNewConnection(peer);
                var delivered = new List<ZDOID>();
                // The handler reads a long first and then the ZDOID, collecting each delivered
                // caster.
                peer.m_rpc.Register<ZPackage>("valheim.epiclootprogressionfix.protection-experience-delivery",
                    (rpc, package) => { package.ReadLong(); delivered.Add(package.ReadZDOID()); });
                Character boar = Spawn<Character>("Boar");
                SE_Shield boarShield = Shield(boar, remote);
                // Unbroken, it delivers nothing.
                boar.GetSEMan().Update(0.1f);
                Assert.Empty(delivered);
                boarShield.m_damage = 80f;
                boar.GetSEMan().Update(0.1f);
                Assert.Equal(new[] { remote.GetZDOID() }, delivered);
                // The break goes to the client, so the host's copy of the remote player gains
                // nothing.
                Assert.Equal(0f, Trained(remote));
            }
            finally
            {
                // ZNet is shut down before the objects are destroyed and the statics restored.
                if (ZNet.instance != null) ZNet.instance.Shutdown();
                foreach (GameObject gone in made) Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer) = (net, objects, scene, db, local);
            }
        }
    }
}
