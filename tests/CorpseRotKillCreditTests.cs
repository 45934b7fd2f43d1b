using System.Collections.Generic;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CorpseRotKillCreditTests
    {
        [Fact]
        public void APlayersPoisonKillBurstsCorpseRotOnTheCreaturesAround()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan zdos, ZNetScene scene, ObjectDB db, Player local) =
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RotWorld");
            List<GameObject> made = new List<GameObject>();
            try
            {
                new ZDOMan(64);
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.AddComponent<ObjectDB>();
                world.SetActive(true);
                SE_Poison poison = ScriptableObject.CreateInstance<SE_Poison>();
                (poison.name, poison.m_ttl) = ("Poison", 10f);
                ObjectDB.instance.m_StatusEffects.Add(poison);
                GameObject body = new GameObject("RotPlayer", typeof(ZNetView));
                made.Add(body);
                Player player = body.AddComponent<Player>();
                (player.m_playerID, player.m_inventory, Player.m_localPlayer) = (4242L, new Inventory("Inventory", null, 4, 1), player);
                ItemDrop.ItemData ring = new ItemDrop.ItemData { m_equipped = true };
                ring.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.CorpseRot, 3f) } });
                player.m_inventory.GetAllItems().Add(ring);
                Character Creature(float health, Vector3 at)
                {
                    GameObject gameObject = new GameObject("RotBoar", typeof(ZNetView));
                    made.Add(gameObject);
                    gameObject.transform.position = at;
                    Character creature = gameObject.AddComponent<Character>();
                    creature.SetHealth(health);
                    return creature;
                }
                // A poisoned creature dies of its poison ticks; the one beside it shows the burst.
                float Neighbour(Character attacker, Vector3 at)
                {
                    Character victim = Creature(12f, at), neighbour = Creature(100f, at + Vector3.right);
                    HitData hit = new HitData { m_damage = { m_poison = 10f } };
                    hit.SetAttacker(attacker);
                    victim.Damage(hit);
                    for (int tick = 0; tick < 3; tick++) victim.GetSEMan().Update(1f);
                    Frames.Step();
                    Assert.True(victim.IsDead());
                    return neighbour.GetHealth();
                }
                // The player's poison credits the kill: 3 × 20 poison within 2 m of the corpse.
                Assert.Equal(40f, Neighbour(player, new Vector3(700f, 0f, 0f)));
                // Poison with no attacker credits nobody, so nothing bursts.
                Assert.Equal(100f, Neighbour(null, new Vector3(720f, 0f, 0f)));
            }
            finally
            {
                foreach (GameObject gameObject in made) Object.Destroy(gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, Player.m_localPlayer) = (net, zdos, scene, db, local);
            }
        }
    }
}
