using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonDungeonTravelTests
    {
        [Fact]
        public void BatsArrivingThroughADoorKeepTheExpiryTheyCarried()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("BatWorld");
            GameObject[] bats = new GameObject[3];
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>().SetNetTime(1000);
                world.AddComponent<ZNetScene>();
                GameObject Bat(int index, string name, double expiresAt)
                {
                    GameObject bat = bats[index] = new GameObject(name);
                    bat.SetActive(false);
                    bat.AddComponent<ZNetView>();
                    bat.AddComponent<Character>();
                    TimedDestruction timer = bat.AddComponent<TimedDestruction>();
                    timer.m_timeout = 60f;
                    timer.m_triggerOnAwake = true;
                    ZDO data = ZDOMan.instance.CreateNewZDO(new Vector3(index * 5f, 30f, 0f), name.GetStableHashCode());
                    data.Set("valheim.epiclootprogressionfix.dungeon-bat-expiry", (long)(expiresAt * System.TimeSpan.TicksPerSecond));
                    ZNetView.m_initZDO = data;
                    bat.SetActive(true);
                    return bat;
                }
                // A bat with 2 s left, one whose carried expiry is later than its own timer, and another creature.
                Bat(0, "EL_TamedBat", 1002);
                Bat(1, "EL_TamedBat", 2000);
                Bat(2, "Skeleton_Friendly", 1002);
                for (int frame = 0; frame < 8; frame++) Frames.Step(0.5f);
                Assert.False(bats[0]);
                Assert.True(bats[1]);
                Assert.True(bats[2]);
            }
            finally
            {
                foreach (GameObject gone in bats)
                    if (gone) Object.Destroy(gone);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
