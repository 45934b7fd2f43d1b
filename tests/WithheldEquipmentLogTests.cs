using System.IO;
using EpicLoot;
using EpicLoot.GatedItemType;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WithheldEquipmentLogTests
    {
        private static string Spawn(string item, string withheld)
        {
            StringWriter log = new StringWriter();
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                EquipmentRoll.Withheld = withheld;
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
            (ObjectDB objects, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("LootWorld");
            try
            {
                world.AddComponent<ObjectDB>();
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_playerName = "Sigrid";
                GatedItemTypeHelper.AllItemsWithDetails["WithheldSwordTest"] = new GatedItemDetails { Type = "Swords" };

                string withheld = Spawn("WithheldSwordTest", "WithheldSwordTest");
                Assert.Contains("[Info", withheld);
                Assert.Contains("Withheld WithheldSwordTest from Troll's loot: Sigrid's crafting history has no Swords", withheld);
                Assert.DoesNotContain("[Error", withheld);
                Assert.Null(EquipmentRoll.Withheld);
                // An item missing for another reason is still an error.
                Assert.Contains("[Error", Spawn("MissingShieldTest", null));
            }
            finally
            {
                EquipmentRoll.Withheld = null;
                GatedItemTypeHelper.AllItemsWithDetails.Remove("WithheldSwordTest");
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
