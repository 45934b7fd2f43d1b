/*
 * Checks how LootRoller.SpawnNormalItem reports a drop it does not spawn. With crafting-history
 * gating, an item gated to a type missing from the local player's history is logged as information
 * naming the item, monster, player and type. An item with no details at all is still logged as an
 * error. Spawn captures console output around a single call, and the test restores ObjectDB, the
 * local player, the gating mode and the added item detail.
 */
using System.IO;
using EpicLoot;
using EpicLoot.GatedItemType;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WithheldEquipmentLogTests
    {
        private static string Spawn(string item)
        {
            StringWriter log = new StringWriter();
            TextWriter previous = System.Console.Out;
            // Output goes into the writer only for this call, and finally puts the console back
            // even if the spawn throws.
            System.Console.SetOut(log);
            try
            {
                // The monster name is passed with its (Clone) suffix, while the expected message
                // below shows it as plain Troll.
                LootRoller.SpawnNormalItem(new LootDrop { Item = item }, "Troll(Clone)", Vector3.zero, 0, new LootRoller.LootOutput(null, new()));
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return log.ToString();
        }

        [Fact]
        public void LootWithheldByCraftingHistoryIsLoggedAsInformationNotAsAnError()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, Player local, GatedItemTypeMode mode) = (ObjectDB.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode);
            GameObject world = new GameObject("LootWorld");
            try
            {
                world.AddComponent<ObjectDB>();
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_playerName = "Sigrid";
                // Registers the test item under the Swords type, which Sigrid's crafting history
                // lacks, so the gate withholds it.
                GatedItemTypeHelper.AllItemsWithDetails["WithheldSwordTest"] = new GatedItemDetails { Type = "Swords" };

                string withheld = Spawn("WithheldSwordTest");
                Assert.Contains("[Info", withheld);
                Assert.Contains("Withheld WithheldSwordTest from Troll's loot: Sigrid's crafting history has no Swords", withheld);
                Assert.DoesNotContain("[Error", withheld);
                // After the spawn, EquipmentRoll.Withheld is null again. The finally block still
                // clears it in case an earlier assertion failed.
                Assert.Null(EquipmentRoll.Withheld);
                // An item missing for another reason is still an error.
                Assert.Contains("[Error", Spawn("MissingShieldTest"));
            }
            finally
            {
                EquipmentRoll.Withheld = null;
                GatedItemTypeHelper.AllItemsWithDetails.Remove("WithheldSwordTest");
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode) = (objects, local, mode);
            }
        }
    }
}
