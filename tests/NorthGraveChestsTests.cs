using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NorthGraveChestsTests
    {
        [Fact]
        public void BuriedGraveChestsWearWithoutSupportButOthersKeepTheirSupport()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject[] chests = new GameObject[3];
            try
            {
                new ZDOMan(64);
                ZDO grave = ZDOMan.instance.CreateNewZDO(new Vector3(100f, 30f, 100f), "LocationProxy".GetStableHashCode());
                grave.Set(ZDOVars.s_location, "ShipSetting02".GetStableHashCode());
                WearNTear Chest(int index, Vector3 position, long creator)
                {
                    GameObject chest = chests[index] = new GameObject("TreasureChest_deepnorth_village");
                    chest.transform.position = position;
                    chest.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
                    WearNTear wear = chest.AddComponent<WearNTear>();
                    wear.UpdateWear(Time.time + 100f);
                    return wear;
                }
                // A chest buried by the grave, one far from it, and one a player built beside it.
                Assert.False(Chest(0, new Vector3(110f, 28f, 100f), 0L).m_noSupportWear);
                Assert.True(Chest(1, new Vector3(140f, 28f, 100f), 0L).m_noSupportWear);
                Assert.True(Chest(2, new Vector3(105f, 28f, 100f), 42L).m_noSupportWear);
            }
            finally
            {
                foreach (GameObject gone in chests)
                    if (gone) Object.Destroy(gone);
                ZDOMan.instance = objects;
            }
        }
    }
}
