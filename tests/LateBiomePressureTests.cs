/*
 * Checks that, while the world generator reports the Ash Lands, a creature named Charred_Melee
 * gets the configured sight range, a faster walk and run, and a longer bow reach, while a boar
 * keeps its own values and taming gives the warrior its own values back. The test swaps in its own
 * WorldGenerator and ObjectDB singletons and three config values, and the finally block puts all
 * of them back so later tests see the originals.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LateBiomePressureTests
    {
        [Fact]
        public void LateBiomeCreaturesSeeFartherRunFasterAndShootFartherUntilTamed()
        {
            // The result is discarded; only reading the property matters.
            _ = StartedPlugin.Plugin;
            (WorldGenerator world, ObjectDB objects) = (WorldGenerator.instance, ObjectDB.instance);
            (float sight, float heavy, float bowRange) = (Plugin.LateBiomeSightRange.Value, Plugin.LateBiomeHeavySpeed.Value, Plugin.CharredBowRange.Value);
            GameObject db = new GameObject("PressureItems"), bow = new GameObject("charred_bow"), target = new GameObject("PressureTarget");
            Humanoid warrior = null, boar = null;
            try
            {
                // The replacement generator carries AshLands as its biome; the original generator
                // is restored in finally.
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.AshLands };
                db.AddComponent<ObjectDB>().m_items.Add(bow);
                // Awake is called by hand after the bow is listed, so the database starts with the
                // bow already in m_items.
                db.GetComponent<ObjectDB>().Awake();
                (Plugin.LateBiomeSightRange.Value, Plugin.LateBiomeHeavySpeed.Value, Plugin.CharredBowRange.Value) = (80f, 1.5f, 40f);
                // Every creature starts at speed 2 and run speed 6, with a sword of 2 m reach and
                // a bow of 20 m reach, so the expected numbers trace as 1.5 × 2 = 3 and 1.5 × 6 =
                // 9.
                Humanoid Wake(string name)
                {
                    Humanoid creature = new GameObject(name).AddComponent<Humanoid>();
                    (creature.m_speed, creature.m_runSpeed) = (2f, 6f);
                    creature.m_inventory = new Inventory("pressure", null, 4, 2);
                    creature.m_inventory.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "sword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_aiAttackRange = 2f } });
                    creature.m_inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = bow, m_shared = { m_name = "bow", m_itemType = ItemDrop.ItemData.ItemType.Bow, m_aiAttackRange = 20f } });
                    creature.gameObject.AddComponent<MonsterAI>();
                    return creature;
                }
                (warrior, boar) = (Wake("Charred_Melee"), Wake("Boar"));
                // 30 m lies past the bow's own 20 m reach but within the configured 40 m, which is
                // the distance at which the warrior and boar checks differ.
                target.AddComponent<Character>().transform.position = new Vector3(30, 0, 0);
                string Weapon(Humanoid creature)
                {
                    creature.EquipBestWeapon(target.GetComponent<Character>(), null, null, null);
                    return creature.GetCurrentWeapon()?.m_shared.m_name;
                }
                // A Charred warrior of the Ashlands sees and runs farther, and its bow reaches the target at 30 m.
                Assert.Equal((80f, 3f, 9f), (warrior.GetComponent<MonsterAI>().m_viewRange, warrior.m_speed, warrior.m_runSpeed));
                Assert.Equal("bow", Weapon(warrior));
                // A creature not on the list keeps its ranges and speeds.
                Assert.Equal((50f, 2f), (boar.GetComponent<MonsterAI>().m_viewRange, boar.m_speed));
                Assert.Equal("sword", Weapon(boar));
                // Once tamed, the warrior gets its own ranges and speeds back.
                warrior.m_tamed = true;
                // The stats are checked only after EquipBestWeapon runs again, so the restored
                // values are expected by then.
                Assert.Equal("sword", Weapon(warrior));
                Assert.Equal((50f, 2f, 6f), (warrior.GetComponent<MonsterAI>().m_viewRange, warrior.m_speed, warrior.m_runSpeed));
            }
            finally
            {
                (Plugin.LateBiomeSightRange.Value, Plugin.LateBiomeHeavySpeed.Value, Plugin.CharredBowRange.Value) = (sight, heavy, bowRange);
                // The null-conditional skips creatures that were never built if an earlier step
                // threw, and Unity's bool conversion skips null and destroyed objects.
                foreach (GameObject gameObject in new[] { db, bow, target, warrior?.gameObject, boar?.gameObject })
                    if (gameObject) Object.Destroy(gameObject);
                (WorldGenerator.instance, ObjectDB.instance) = (world, objects);
            }
        }
    }
}
