/*
 * Checks mist clearing on weapons attached through VisEquipment's private AttachItem. The
 * Mistwalker's own wisp gets a force-field end range of 10 at quality 1, plus 2.5 for each level
 * above. A listed staff that has no wisp is given one, and an unlisted sword gets none. ObjectDB
 * is filled with the three item prefabs so AttachItem can resolve them by name hash.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WeaponMistRangeTests
    {
        /// <summary>
        /// Calls AttachItem by reflection with the item's stable name hash, 0, the equipment's own
        /// transform and the given quality, and returns the attached object.
        /// </summary>
        private static GameObject Attach(VisEquipment equipment, string item, int quality) =>
            (GameObject)AccessTools.Method(typeof(VisEquipment), "AttachItem")
                .Invoke(equipment, new object[] { item.GetStableHashCode(), 0, equipment.transform, true, false, quality });

        [Fact]
        public void HeldWeaponsClearMistByBetterWispsRangeAndQuality()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB items = ObjectDB.instance;
            GameObject world = new GameObject("MistWorld");
            try
            {
                ObjectDB db = world.AddComponent<ObjectDB>();
                ItemDrop mistwalker = WakingScene.Prefab<ItemDrop>(world, "SwordMistwalker");
                Demister wisp = Ui.Child<Demister>(mistwalker.gameObject, "Wisp");
                wisp.m_forceField = wisp.gameObject.AddComponent<ParticleSystemForceField>();
                db.m_items.AddRange(new[] { mistwalker.gameObject, WakingScene.Prefab<ItemDrop>(world, "StaffFireball").gameObject, WakingScene.Prefab<ItemDrop>(world, "SwordIron").gameObject });
                // ObjectDB's Awake already ran on AddComponent while m_items was empty, since the
                // world is active. Running it again takes in the three items.
                db.Awake();
                VisEquipment equipment = world.AddComponent<VisEquipment>();
                // Base 10 and 2.5 a level: quality 3 clears 15 m, quality 1 clears 10 m.
                Assert.Equal(15f, Attach(equipment, "SwordMistwalker", 3).GetComponentInChildren<Demister>().m_forceField.endRange);
                Assert.Equal(10f, Attach(equipment, "SwordMistwalker", 1).GetComponentInChildren<Demister>().m_forceField.endRange);
                // A listed staff gets a wisp of its own; an unlisted sword gets none.
                Demister added = Attach(equipment, "StaffFireball", 2).GetComponentInChildren<Demister>();
                // The added wisp carries its force field on its own object. Quality 2 gives 10 +
                // 2.5 = 12.5, the same scale as the Mistwalker.
                Assert.Equal(12.5f, added.GetComponent<ParticleSystemForceField>().endRange);
                Assert.Null(Attach(equipment, "SwordIron", 2).GetComponentInChildren<Demister>());
            }
            finally
            {
                Object.Destroy(world);
                ObjectDB.instance = items;
            }
        }
    }
}
