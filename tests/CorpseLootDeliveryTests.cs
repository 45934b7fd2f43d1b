/*
 * Checks that the corpse of a creature drops its pending loot at the corpse's loot joint when the
 * corpse is owned locally. A corpse owned by another peer keeps its pending count instead. Die
 * kills a creature with a fixed drop of 3 resin and takes the single ragdoll's ZDO, handing it to
 * another session if asked. It then waits ten seconds and collects, then destroys, the dropped
 * resin.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CorpseLootDeliveryTests
    {
        [Fact]
        public void OwnedCorpseDropsItsLootAtTheLootJointOnce()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZNetScene scene) = (ZDOMan.instance, ZNetScene.instance);
            GameObject world = new GameObject("CorpseDeliveryWorld"), prefabs = new GameObject("CorpseDeliveryPrefabs");
            // Prefabs under this inactive parent do not run as live objects.
            prefabs.SetActive(false);
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                ItemDrop resin = WakingScene.Prefab<ItemDrop>(prefabs, "CorpseDeliveryResin");
                // A stack size of 50 lets all 3 resin fit in one drop.
                resin.m_itemData.m_shared.m_maxStackSize = 50;
                Ragdoll body = WakingScene.Prefab<ZNetView>(prefabs, "CorpseDeliveryRagdoll").gameObject.AddComponent<Ragdoll>();
                body.m_lootSpawnJoint = new GameObject("Hips");
                body.m_lootSpawnJoint.transform.SetParent(body.transform);
                // The joint sits at x = 10, so loot dropped at the joint can be told from loot
                // dropped at the origin.
                body.m_lootSpawnJoint.transform.position = new Vector3(10f, 0f, 0f);
                // A greydwarf killed by a blow leaves its corpse, which drops the loot when its time is up.
                (ZDO, Vector3[]) Die(bool owned)
                {
                    GameObject creature = new GameObject("CorpseDeliveryGreydwarf", typeof(ZNetView), typeof(CharacterDrop));
                    // Minimum and maximum are both 3, so the creature always drops exactly 3
                    // resin.
                    creature.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = resin.gameObject, m_amountMin = 3, m_amountMax = 3 });
                    Character character = creature.AddComponent<Character>();
                    // The death effect spawns the ragdoll prefab as the corpse.
                    character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body.gameObject } };
                    character.Damage(new HitData { m_damage = { m_slash = 20f } });
                    Frames.Step();
                    // Single also asserts that the previous call's corpse is already gone, with
                    // only the new one left.
                    ZDO zdo = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single().GetComponent<ZNetView>().GetZDO();
                    // A session id one above the local one makes another peer the owner.
                    if (!owned) zdo.SetOwner(ZDOMan.GetSessionID() + 1);
                    Frames.Step(10f);
                    ItemDrop[] loot = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name == "CorpseDeliveryResin(Clone)").ToArray();
                    Vector3[] places = loot.Select(drop => drop.transform.position).ToArray();
                    foreach (ItemDrop drop in loot) Object.Destroy(drop.gameObject);
                    return (zdo, places);
                }
                // The owner drops the loot at the joint, once.
                (_, Vector3[] atJoint) = Die(true);
                // All 3 resin come as one drop, and the assertion also shows the loot dropped only
                // once.
                Assert.Single(atJoint);
                // An x above 9 places the drop at the joint, not at the creature's origin.
                Assert.True(atJoint[0].x > 9f);
                // Another player's corpse keeps its pending loot for its owner.
                (ZDO other, _) = Die(false);
                // The ZDO still records 1 under s_drops, so the loot is left for its owner.
                Assert.Equal(1, other.GetInt(ZDOVars.s_drops));
            }
            finally
            {
                // Destroying the prefab parent removes the resin, ragdoll and joint prefabs with
                // it.
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ZDOMan.instance, ZNetScene.instance) = (objects, scene);
            }
        }
    }
}
