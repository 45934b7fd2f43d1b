/*
 * Follows a single Enchant level 1 upgrade request through expiry and late replies, with ZNet
 * cleared and a cost of 2 "$table_cost" against an owner holding 5. While another character or no
 * character is local, the overdue request's timer restarts and replies are skipped. After the
 * owner returns, it expires 20 s later. Two late successes take the cost once, and a late failure
 * takes none. A level applied before expiry also makes a late success free. Costs, the level
 * entry, ZNet and the local player are restored in the finally block.
 */
using System.Collections.Generic;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TableUpgradeTests
    {
        [Fact]
        public void OverdueRequestsWaitForTheirPlayerAndALateSuccessTakesTheCostOnce()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Player local) = (ZNet.instance, Player.m_localPlayer);
            Player owner = new GameObject("TableOwner").AddComponent<Player>(), other = new GameObject("TableOther").AddComponent<Player>();
            (owner.m_playerID, other.m_playerID, owner.m_inventory) = (71, 72, new Inventory("Inventory", null, 8, 4));
            EnchantingTable table = new GameObject("Table").AddComponent<EnchantingTable>();
            ItemDrop.ItemData dust = new ItemDrop.ItemData { m_stack = 5, m_shared = { m_name = "$table_cost" } };
            // This key addresses the table's level store entry for an empty ZDOID and Enchant, set
            // in the last case and removed in finally.
            var key = (ZDOID.None, EnchantingFeature.Enchant);
            List<bool> replies = new();
            void Reply(bool success) => AccessTools.Method(typeof(EnchantingTable), "RPC_TableUpgradeResponse")
                .Invoke(table, new object[] { 0L, ZDOID.None, (int)EnchantingFeature.Enchant, 1, success });
            try
            {
                (ZNet.instance, Player.m_localPlayer) = (null, owner);
                owner.m_inventory.AddItem(dust);
                EnchantingTableUpgrades.Costs[(EnchantingFeature.Enchant, 1)] = new() { new InventoryItemListElement { Item = new ItemDrop.ItemData { m_stack = 2, m_shared = { m_name = "$table_cost" } } } };
                table.RequestTableUpgrade(EnchantingFeature.Enchant, 1, replies.Add);

                // Another character plays, then none: the overdue request's timer restarts and its reply is skipped.
                Player.m_localPlayer = other;
                Frames.Step(25f);
                // The reply then arrives with no local player at all.
                Player.m_localPlayer = null;
                Reply(true);
                Assert.Empty(replies);

                // Its player is back: it expires 20 s after the restart; a late success takes the cost once, a late failure none.
                Player.m_localPlayer = owner;
                // 15 s after the restart is short of the 20 s expiry, so no answer comes yet.
                Frames.Step(15f);
                Assert.Empty(replies);
                // Another 10 s makes 25 s, past the 20 s expiry, so false is reported.
                Frames.Step(10f);
                Reply(true);
                // Two late successes charge once: 5 - 2 = 3.
                Reply(true);
                table.RequestTableUpgrade(EnchantingFeature.Enchant, 1, replies.Add);
                Frames.Step(25f);
                Reply(false);
                // After a late failure, a following success on the same request takes nothing
                // either.
                Reply(true);
                // The two false answers are the two expiries.
                Assert.Equal(new[] { false, false }, replies);
                Assert.Equal(3, dust.m_stack);

                // The level was applied before expiry: a late success takes nothing.
                table.RequestTableUpgrade(EnchantingFeature.Enchant, 1, replies.Add);
                // Setting level 1 here stands for the upgrade having been applied before expiry.
                EnchantingTable._levels[key] = 1;
                Frames.Step(25f);
                Reply(true);
                Assert.Equal(3, dust.m_stack);
            }
            finally
            {
                (ZNet.instance, Player.m_localPlayer) = (net, local);
                EnchantingTableUpgrades.Costs.Remove((EnchantingFeature.Enchant, 1));
                EnchantingTable._levels.Remove(key);
                foreach (Object gone in new Object[] { table.gameObject, owner.gameObject, other.gameObject })
                    Object.Destroy(gone);
            }
        }
    }
}
