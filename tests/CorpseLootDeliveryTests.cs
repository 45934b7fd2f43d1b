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
            ZDOMan objects = ZDOMan.instance;
            GameObject world = new GameObject("CorpseDeliveryWorld");
            try
            {
                new ZDOMan(64);
                GameObject resin = new GameObject("CorpseDeliveryResin");
                resin.transform.SetParent(world.transform);
                resin.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
                CharacterDrop drops = Ui.Child<CharacterDrop>(world, "CorpseDeliveryGreydwarf");
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = resin, m_amountMin = 3, m_amountMax = 3 });
                (ZDO, Vector3[]) Die(bool owned)
                {
                    GameObject body = new GameObject("CorpseDeliveryRagdoll");
                    body.transform.SetParent(world.transform);
                    ZDO zdo = body.AddComponent<ZNetView>().GetZDO();
                    Ragdoll ragdoll = body.AddComponent<Ragdoll>();
                    ragdoll.m_lootSpawnJoint = Ui.Child<Transform>(body, "Hips").gameObject;
                    ragdoll.m_lootSpawnJoint.transform.position = new Vector3(10f, 0f, 0f);
                    ragdoll.Setup(Vector3.zero, 0f, 0f, 0f, drops);
                    if (!owned) zdo.SetOwner(ZDOMan.GetSessionID() + 1);
                    ragdoll.DestroyNow();
                    ItemDrop[] loot = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name == "CorpseDeliveryResin(Clone)").ToArray();
                    Vector3[] places = loot.Select(drop => drop.transform.position).ToArray();
                    foreach (ItemDrop drop in loot) Object.Destroy(drop.gameObject);
                    return (zdo, places);
                }
                // The owner drops the loot at the joint, once, and marks it delivered.
                (ZDO owned, Vector3[] atJoint) = Die(true);
                Assert.Single(atJoint);
                Assert.True(atJoint[0].x > 9f);
                Assert.Equal(0, owned.GetInt(ZDOVars.s_drops));
                // Another player's corpse keeps its pending loot for its owner.
                (ZDO other, _) = Die(false);
                Assert.Equal(1, other.GetInt(ZDOVars.s_drops));
            }
            finally
            {
                Object.Destroy(world);
                ZDOMan.instance = objects;
            }
        }
    }
}
