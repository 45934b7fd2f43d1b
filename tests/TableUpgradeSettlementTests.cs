/*
 * Drives EnchantingTable.RequestTableUpgrade for Disenchant level 1, with a cost of 3 dust,
 * against player 7 who holds 10 dust. Reply invokes the private RPC_TableUpgradeResponse by
 * reflection, as if an answer arrived. In the first case the request expires while its player is
 * present, so the callback gets false, and a late success deducts the cost once. In the second
 * case the local player is swapped out, so the request keeps waiting and its reply reaches the
 * callback only when the player is back. Costs and the local player are restored in the finally
 * block.
 */
using System.Collections.Generic;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TableUpgradeSettlementTests
    {
        [Fact]
        public void ALateSuccessfulReplyTakesTheCostAndAnAbsentPlayersRequestWaits()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject me = new GameObject("SettlementPlayer"), other = new GameObject("SettlementOther"), bench = new GameObject("SettlementTable");
            // Costs are keyed by feature and level; this entry is removed again in finally.
            EnchantingTableUpgrades.Costs[(EnchantingFeature.Disenchant, 1)] = new List<InventoryItemListElement>
                { new() { Item = new ItemDrop.ItemData { m_stack = 3, m_shared = { m_name = "$item_dust" } } } };
            try
            {
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                player.m_playerID = 7;
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                // A stack limit of 50 keeps all 10 dust in one stack.
                player.m_inventory.AddItem(new ItemDrop.ItemData { m_stack = 10, m_shared = { m_name = "$item_dust", m_maxStackSize = 50 } });
                EnchantingTable table = bench.AddComponent<EnchantingTable>();
                List<bool> answers = new();
                void Reply(bool success) =>
                    AccessTools.Method(typeof(EnchantingTable), "RPC_TableUpgradeResponse").Invoke(table, new object[] { 0L, ZDOID.None, (int)EnchantingFeature.Disenchant, 1, success });
                // The request runs out unanswered while the player is here; its late success takes the cost once.
                table.RequestTableUpgrade(EnchantingFeature.Disenchant, 1, answers.Add);
                // 25 s is past the request's timeout, and the explicit Update runs the expiry
                // check.
                Frames.Step(25f);
                table.Update();
                Assert.Equal(new[] { false }, answers);
                Reply(true);
                Reply(true);
                // Both late successes settle one request, so only one cost comes off: 10 - 3 = 7.
                Assert.Equal(7, player.m_inventory.CountItems("$item_dust"));
                // A request whose player left keeps waiting, and its reply is held back.
                table.RequestTableUpgrade(EnchantingFeature.Disenchant, 1, answers.Add);
                // A different character becomes the local player while the second request is still
                // open.
                Player.m_localPlayer = other.AddComponent<Player>();
                Frames.Step(25f);
                table.Update();
                Reply(true);
                // The reply made while the other player is local adds nothing to the answers.
                Assert.Single(answers);
                Player.m_localPlayer = player;
                Reply(true);
                // Once player 7 is local again, the held request receives the success.
                Assert.Equal(new[] { false, true }, answers);
            }
            finally
            {
                EnchantingTableUpgrades.Costs.Remove((EnchantingFeature.Disenchant, 1));
                foreach (GameObject gameObject in new[] { me, other, bench }) Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
