/*
 * Two tests build a minimal Valheim world by hand and check which kill earns EpicLoot's CorpseRot
 * effect. The first gives the local player an equipped ring carrying CorpseRot. It lets a
 * low-health creature die of poison or burn ticks, then reads the health of a creature placed
 * beside it to see whether the burst fired. The second acts as a server with two connected
 * visitors and records which connection receives the corpse-rot delivery RPC when a boar dies.
 * Each test saves the global singletons it replaces and puts them back in its finally block.
 */
using System.Collections.Generic;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CorpseRotKillCreditTests
    {
        [Fact]
        public void APlayersPoisonOrFireKillBurstsCorpseRotOnTheCreaturesAround()
        {
            // The property is read only for its side effect; the value is discarded.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan zdos, ZNetScene scene, ObjectDB db, Player local) =
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RotWorld");
            // Every object the test creates goes into made, so the finally block destroys them all
            // even when an assertion fails.
            List<GameObject> made = new List<GameObject>();
            try
            {
                // Built for its side effect; the saved ZDOMan.instance is put back in finally.
                new ZDOMan(64);
                // Components added to an inactive object do not run Awake until it is activated,
                // so ZNet, ZNetScene and ObjectDB all exist before any of them starts up.
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.AddComponent<ObjectDB>();
                world.SetActive(true);
                // Both effects are registered by name with a 10 s lifetime, longer than the three
                // one-second ticks Neighbour applies, so neither runs out while the victim dies.
                SE_Poison poison = ScriptableObject.CreateInstance<SE_Poison>();
                SE_Burning burning = ScriptableObject.CreateInstance<SE_Burning>();
                (poison.name, poison.m_ttl, burning.name, burning.m_ttl) = ("Poison", 10f, "Burning", 10f);
                ObjectDB.instance.m_StatusEffects.AddRange(new StatusEffect[] { poison, burning });
                GameObject body = new GameObject("RotPlayer", typeof(ZNetView));
                made.Add(body);
                Player player = body.AddComponent<Player>();
                (player.m_playerID, player.m_inventory, Player.m_localPlayer) = (4242L, new Inventory("Inventory", null, 4, 1), player);
                ItemDrop.ItemData ring = new ItemDrop.ItemData { m_equipped = true };
                // The effect value of 3 matches the 3 × 20 of lost health the first assertion
                // expects.
                ring.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.CorpseRot, 3f) } });
                player.m_inventory.GetAllItems().Add(ring);
                // Each creature gets its own networked object at the given spot and health.
                // Scenarios sit 20 m apart on the x axis, so one burst cannot reach another
                // scenario's creatures.
                Character Creature(float health, Vector3 at)
                {
                    GameObject gameObject = new GameObject("RotBoar", typeof(ZNetView));
                    made.Add(gameObject);
                    gameObject.transform.position = at;
                    Character creature = gameObject.AddComponent<Character>();
                    creature.SetHealth(health);
                    return creature;
                }
                // SetAttacker is called even with null, so the no-attacker hits take the same path
                // as the player's.
                HitData Hit(Character attacker, float poison, float fire)
                {
                    HitData hit = new HitData { m_damage = { m_poison = poison, m_fire = fire } };
                    hit.SetAttacker(attacker);
                    return hit;
                }
                // A creature dies of its poison or burn ticks; the one beside it shows the burst.
                float Neighbour(Vector3 at, params HitData[] hits)
                {
                    // The victim's 12 health is low enough for its ticks to finish it, while the
                    // neighbour, 1 m to the right, starts at 100 so any burst shows as lost
                    // health.
                    Character victim = Creature(12f, at), neighbour = Creature(100f, at + Vector3.right);
                    foreach (HitData hit in hits) victim.Damage(hit);
                    // Three one-second status-effect updates let the poison or burn tick the
                    // victim to death before the frame is stepped.
                    for (int tick = 0; tick < 3; tick++) victim.GetSEMan().Update(1f);
                    // Stepping a frame lets anything that reacts to the death run before health is
                    // read.
                    Frames.Step();
                    // Checking the death first keeps an untouched neighbour from passing the
                    // no-credit case for the wrong reason.
                    Assert.True(victim.IsDead());
                    return neighbour.GetHealth();
                }
                // The player's poison credits the kill: 3 × 20 poison within 2 m of the corpse.
                Assert.Equal(40f, Neighbour(new Vector3(700f, 0f, 0f), Hit(player, 10f, 0f)));
                // Poison with no attacker credits nobody, so nothing bursts.
                Assert.Equal(100f, Neighbour(new Vector3(720f, 0f, 0f), Hit(null, 10f, 0f)));
                // The player's fire, fed by fire with no attacker, still credits the player.
                Assert.Equal(40f, Neighbour(new Vector3(740f, 0f, 0f), Hit(player, 0f, 5f), Hit(null, 0f, 5f)));
            }
            finally
            {
                foreach (GameObject gameObject in made) Object.Destroy(gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer) = (net, zdos, scene, db, local);
            }
        }

        [Fact]
        public void TheServerRelaysAKillOnlyToTheCreditedPlayersConnection()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan zdos, ZNetScene scene, Player local) = (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Player.m_localPlayer);
            // An inactive holder keeps every object parented under it inactive as well.
            GameObject world = new GameObject("RelayWorld"), prefabs = new GameObject("RelayPrefabs");
            prefabs.SetActive(false);
            List<GameObject> made = new List<GameObject>();
            try
            {
                new ZDOMan(64);
                // With no local player, no kill can be credited to a player on this machine, only
                // to a remote visitor.
                Player.m_localPlayer = null;
                world.SetActive(false);
                world.AddComponent<ZNet>();
                // The registered prefab shares its RelayBoar name with the boars Kill creates.
                world.AddComponent<ZNetScene>().m_prefabs.Add(WakingScene.Prefab<Character>(prefabs, "RelayBoar").gameObject);
                world.SetActive(true);
                // Two players on their own machines, each behind a connection to this server.
                List<ZDOID> delivered = new List<ZDOID>();
                Player Visitor(long id, long session)
                {
                    GameObject body = new GameObject("RelayVisitor", typeof(ZNetView));
                    made.Add(body);
                    Player player = body.AddComponent<Player>();
                    player.m_playerID = id;
                    // The player id is also written to the body's ZDO, where code that only sees
                    // the network object can read it.
                    player.m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
                    // Each visitor gets its own connection with a distinct session uid, and
                    // m_characterID ties that connection to the visitor's body.
                    ZNetPeer peer = new ZNetPeer(new OpenLine("visitor" + id), false) { m_uid = session, m_characterID = player.GetZDOID() };
                    ZNet.instance.OnNewConnection(peer);
                    // Both handlers feed the same delivered list, so a repeated delivery, or one
                    // to both connections, would show as an extra entry.
                    peer.m_rpc.Register<ZPackage>("valheim.epiclootprogressionfix.corpse-rot-delivery", (rpc, package) => delivered.Add(package.ReadZDOID()));
                    return player;
                }
                Player hunter = Visitor(501L, 9001L);
                Visitor(502L, 9002L);
                // Hits a fresh boar for 20 slash from the given attacker and steps a frame. The
                // boar's ZDOID is read before the hit, while it is alive, so a delivery can be
                // matched to it.
                ZDOID Kill(Character attacker)
                {
                    GameObject body = new GameObject("RelayBoar", typeof(ZNetView));
                    made.Add(body);
                    Character boar = body.AddComponent<Character>();
                    ZDOID id = boar.GetZDOID();
                    HitData hit = new HitData { m_damage = { m_slash = 20f } };
                    hit.SetAttacker(attacker);
                    boar.Damage(hit);
                    Frames.Step();
                    return id;
                }
                // The boar this server owns dies to the hunter: only the hunter's connection hears of it, once.
                ZDOID first = Kill(hunter);
                // Exactly one entry holding this boar's id means one delivery for this kill.
                Assert.Equal(new[] { first }, delivered);
                // A boar that dies to another creature is credited to nobody.
                GameObject wolf = new GameObject("RelayWolf");
                made.Add(wolf);
                // The wolf is a plain Character, not a Player, so the list must stay as it was.
                Kill(wolf.AddComponent<Character>());
                Assert.Equal(new[] { first }, delivered);
            }
            finally
            {
                // The Unity null check skips Shutdown when no ZNet is alive; it runs before the
                // world holding it is destroyed.
                if (ZNet.instance) ZNet.instance.Shutdown();
                foreach (GameObject gameObject in made) Object.Destroy(gameObject);
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Player.m_localPlayer) = (net, zdos, scene, local);
            }
        }
    }
}
