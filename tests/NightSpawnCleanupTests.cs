/*
 * Checks that on a dedicated server, once EnvMan's day fraction moves from night to day, ZDOMan
 * updates remove persistent creature ZDOs that are marked to despawn in daylight and are not
 * tamed. Tamed creatures and unmarked ones stay. Four greydwarf ZDOs cover these cases, and every
 * replaced global is restored afterwards.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NightSpawnCleanupTests
    {
        [Fact]
        public void SunriseOnADedicatedServerRemovesOnlyUntamedNightCreatures()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, EnvMan env) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, EnvMan.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            try
            {
                scene.m_prefabs.Add(WakingScene.Prefab<MonsterAI>(world, "NightGreydwarf").gameObject);
                scene.Awake();
                ZNet.instance = world.AddComponent<ZNet>();
                // The private m_isDedicated field is set through reflection so ZNet reports a
                // dedicated server.
                Traverse.Create(ZNet.instance).Field("m_isDedicated").SetValue(true);
                EnvMan sky = EnvMan.instance = world.AddComponent<EnvMan>();
                ZDOMan manager = new ZDOMan(64);
                ZDO Greydwarf(float x, bool despawnInDay, bool tamed)
                {
                    ZDO creature = manager.CreateNewZDO(new Vector3(x, 0f, 0f), "NightGreydwarf".GetStableHashCode());
                    creature.Persistent = true;
                    creature.Set(ZDOVars.s_despawnInDay, despawnInDay);
                    creature.Set(ZDOVars.s_tamed, tamed);
                    return creature;
                }
                // Two untamed night creatures show that removal reaches more than the first match;
                // the pet and the resident each keep one flag off.
                ZDO night = Greydwarf(10f, true, false), other = Greydwarf(12f, true, false), pet = Greydwarf(20f, true, true), resident = Greydwarf(30f, false, false);
                sky.m_smoothDayFraction = 0.9f;
                // At 0.9 it is night, so one update must leave the night creature in place.
                manager.Update(0.02f);
                Assert.NotNull(manager.GetZDO(night.m_uid));
                sky.m_smoothDayFraction = 0.5f;
                // Several updates at 0.5 let the assertions stay independent of how many passes
                // the removal needs.
                for (int frame = 0; frame < 5; frame++) manager.Update(0.02f);
                Assert.Null(manager.GetZDO(night.m_uid));
                Assert.Null(manager.GetZDO(other.m_uid));
                Assert.NotNull(manager.GetZDO(pet.m_uid));
                Assert.NotNull(manager.GetZDO(resident.m_uid));
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, EnvMan.instance) = (net, scenes, objects, env);
            }
        }
    }
}
