/*
 * Checks bulk fuelling of smelters. Without wood the press does nothing; with the modifier held,
 * wood from the bag fills the clicked smelter up to its maximum and the rest goes to a smelter 2
 * away. The host world comes from BulkCookingTests.Host, and the network singletons and session ID
 * are restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BulkProcessingTests
    {
        [Fact]
        public void HoldingTheModifierFillsNearbySmeltersWithFuelFromTheBag()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            // Both smelters share one name and sit 2 apart on x.
            GameObject world = new GameObject("ProcessWorld"), wood = new GameObject("Wood"), body = new GameObject("smelter"), other = new GameObject("smelter");
            try
            {
                Player player = BulkCookingTests.Host(world);
                ItemDrop fuel = wood.AddComponent<ItemDrop>();
                fuel.m_itemData.m_shared.m_name = "$item_wood";
                fuel.m_itemData.m_dropPrefab = wood;
                Smelter Build(GameObject piece, float x)
                {
                    piece.transform.position = new Vector3(x, 0, 0);
                    piece.AddComponent<ZNetView>();
                    piece.AddComponent<SphereCollider>();
                    // Components wake only when the object is activated, so the fuel item and
                    // limit are set before Awake.
                    piece.SetActive(false);
                    Smelter built = piece.AddComponent<Smelter>();
                    (built.m_fuelItem, built.m_maxFuel) = (fuel, 2f);
                    piece.SetActive(true);
                    return built;
                }
                Smelter smelter = Build(body, 0), near = Build(other, 2);
                // With no wood in the bag the press is taken and the smelter gets nothing.
                Assert.False(smelter.OnAddFuel(null, player, null));
                // No fuel value was written, so it reads 0.
                Assert.Equal(0f, body.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
                ItemDrop.ItemData stack = fuel.m_itemData.Clone();
                stack.m_stack = 3;
                player.GetInventory().AddItem(stack);
                // Holding the modifier, three pieces fill the clicked smelter and then the one beside it.
                Input.Held.Add(KeyCode.LeftShift);
                Assert.True(smelter.OnAddFuel(null, player, null));
                for (int frame = 0; frame < 3; frame++) Frames.Step(0.1f);
                // Three wood: two fill the clicked smelter to its maximum of 2, and the third goes
                // to the one beside it.
                Assert.Equal((2f, 1f), (body.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel), other.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel)));
                Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                Input.Held.Clear();
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, wood, body, other })
                    Object.Destroy(gone);
            }
        }
    }
}
