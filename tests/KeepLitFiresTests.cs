/*
 * Checks keep-lit fires. Two fireplaces share one ZNet whose net time is set to 100 and then 106,
 * and each fire is updated at both times. The listed ground torch ends with 10 fuel, while the
 * fire pit drops to 1. The keep-lit toggle appears in hover text only once a station toggle key is
 * set, and only for the listed torch. The key is reset to None at the end.
 */
using NoSmokeStayLit.Patches;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class KeepLitFiresTests
    {
        private static (Fireplace, ZDO) Fire(GameObject world, string name)
        {
            GameObject fireObject = new GameObject(name);
            fireObject.transform.SetParent(world.transform);
            fireObject.AddComponent<ZNetView>();
            Fireplace fire = fireObject.AddComponent<Fireplace>();
            // The ZDO of the fire's view is returned so the fuel can be read straight from the
            // networked data.
            return (fire, fireObject.GetComponent<ZNetView>().GetZDO());
        }

        [Fact]
        public void ListedFiresStayFullAndShowTheToggleOnlyWithAKey()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("KeepLitWorld");
            try
            {
                new ZDOMan(64);
                ZNet clock = world.AddComponent<ZNet>();
                (Fireplace torch, ZDO torchData) = Fire(world, "piece_groundtorch(Clone)");
                (Fireplace pit, ZDO pitData) = Fire(world, "fire_pit(Clone)");
                foreach (double second in new[] { 100.0, 106.0 })
                {
                    clock.m_netTime = second;
                    torch.UpdateFireplace();
                    pit.UpdateFireplace();
                }
                // The listed torch is refilled by its owner and burns nothing; the fire pit burns 2 fuel in 6 s.
                Assert.Equal(10f, torchData.GetFloat(ZDOVars.s_fuel));
                Assert.Equal(1f, pitData.GetFloat(ZDOVars.s_fuel));
                Assert.DoesNotContain("Toggle keep lit", torch.GetHoverText());
                Configs.stationToggleKey.Value = KeyCode.B;
                Assert.Contains("Toggle keep lit", torch.GetHoverText());
                Assert.DoesNotContain("Toggle keep lit", pit.GetHoverText());
            }
            finally
            {
                Configs.stationToggleKey.Value = KeyCode.None;
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
