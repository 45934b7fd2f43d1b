/*
 * Checks that changes to a creature's star-level stats and level pass through a server-side check.
 * A world object is given a ZNet and a ZNetScene holding a registered prefab, and the creature's
 * base-health modifier is read back from its cache after each attempt. A change sent through
 * CreatureStatOverrides applies only when its value is accepted, and a relayed level change sets
 * the level. The plain SLS_SetStat call to every peer and a stat change from a new non-admin peer
 * both leave health as it was. Every replaced global is restored in the finally block.
 */
using StarLevelSystem;
using StarLevelSystem.modules.CreatureSetup;
using UnityEngine;
using Xunit;
using Attribute = StarLevelSystem.common.DataObjects.CreatureBaseAttribute;
using Cache = StarLevelSystem.Data.CompositeLazyCache;

namespace EpicLootProgressionFix.Tests
{
    public class StarLevelAuthorityTests
    {
        [Fact]
        public void CreatureChangesGoThroughTheServersCheck()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance);
            GameObject world = new GameObject("AuthorityWorld"), creature = null;
            // The world stays inactive until both network components and the prefab are added, so
            // they start with everything in place.
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                ZNet server = world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(WakingScene.Prefab<Character>(world, "AuthorityTroll").gameObject);
                world.SetActive(true);
                creature = new GameObject("AuthorityTroll");
                creature.AddComponent<ZNetView>();
                Character troll = creature.AddComponent<Character>();
                // Reads the creature's base-health modifier from its cache entry after each
                // attempt.
                float BaseHealth() => Cache.GetAndSetLocalCache(troll).CreatureBaseValueModifiers[Attribute.BaseHealth];
                // The server's own change passes its check and is applied.
                CreatureStatOverrides.Send(troll, StatGroup.Base, (int)Attribute.BaseHealth, false, 2f);
                // The accepted value of 2 becomes the creature's base health.
                Assert.Equal(2f, BaseHealth());
                // A value that the plug-in's own check refuses is dropped.
                CreatureStatOverrides.Send(troll, StatGroup.Base, (int)Attribute.BaseHealth, false, -3f);
                // The refused value of -3 leaves the earlier 2 in place.
                Assert.Equal(2f, BaseHealth());
                // A relayed level change reaches the owner.
                ZPackage level = new ZPackage();
                level.Write(3);
                // The package holds only the new level, 3, for the SetLevel operation.
                APIOwnerRelay.Send(creature.GetComponent<ZNetView>(), 0, APIOwnerRelay.Op.SetLevel, level);
                Assert.Equal(3, troll.GetLevel());
                // The plug-in's direct call to every peer no longer applies anything.
                ZPackage direct = new ZPackage();
                // Written in the same order as Send's arguments: stat group, attribute, flag,
                // value; here the value is 5.
                direct.Write((int)StatGroup.Base);
                direct.Write((int)Attribute.BaseHealth);
                direct.Write(false);
                direct.Write(5f);
                creature.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "SLS_SetStat", direct);
                // Still 2, not the 5 this call carried.
                Assert.Equal(2f, BaseHealth());
                // A joined player who is no admin may not command a creature's stats.
                ZNetPeer peer = new ZNetPeer(new OpenLine("client"), false) { m_uid = 77L };
                // Registering the peer with the server lets its RPC reach the server's handler
                // below.
                server.OnNewConnection(peer);
                // The envelope carries the creature's ZDO id, a flag, then the stat package
                // rewound to its start.
                ZPackage envelope = new ZPackage();
                envelope.Write(creature.GetComponent<ZNetView>().GetZDO().m_uid);
                envelope.Write(true);
                direct.SetPos(0);
                envelope.Write(direct);
                peer.m_rpc.Invoke("valheim.epiclootprogressionfix.creature-change", envelope);
                // The non-admin's request to set 5 leaves health at 2.
                Assert.Equal(2f, BaseHealth());
            }
            finally
            {
                if (creature)
                {
                    // The static cache would otherwise keep an entry for the destroyed creature.
                    Cache.Entries.Remove(creature.GetComponent<Character>());
                    Object.Destroy(creature);
                }
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance) = (net, scene, objects, routes);
            }
        }
    }
}
