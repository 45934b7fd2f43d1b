/*
 * Invokes four private RuneUI actions through reflection on two items. One item is in the local
 * player's inventory and one never was. Only the second is expected to be refused, with a fixed
 * warning. The test swaps in its own loaded player and restores the previous local player
 * afterward, destroying the panel and its warning text.
 */
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RecheckRuneSelectionTests
    {
        [Fact]
        public void RuneActionsRunOnlyOnItemsStillInTheInventory()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("RunePlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
            RuneUI panel = new GameObject("RuneUI").AddComponent<RuneUI>();
            panel.Warning = new GameObject("Warning").AddComponent<TextMeshProUGUI>();
            ItemDrop.ItemData carried = new ItemDrop.ItemData(), dropped = new ItemDrop.ItemData();
            try
            {
                player.m_inventory.AddItem(carried);
                foreach (string action in new[] { "ExtractSelectedEnchantment", "ExtractSelectedSet", "EtchSelectedRune", "EtchSelectedSetRune" })
                {
                    // The warning is cleared each round so text left by an earlier action can't
                    // decide this round's checks.
                    panel.Warning.text = "";
                    AccessTools.Method(typeof(RuneUI), action).Invoke(panel, new object[] { carried }); // let through (with no rune chosen an etch has nothing to do)
                    Assert.Equal("", panel.Warning.text);
                    // The result is cast to bool, so each action must return one; false means the
                    // action was refused.
                    Assert.False((bool)AccessTools.Method(typeof(RuneUI), action).Invoke(panel, new object[] { dropped }));
                    Assert.Equal("the item left the inventory or is protected", panel.Warning.text);
                }
            }
            finally
            {
                Player.m_localPlayer = previous;
                // The warning text lives on its own game object, so it is destroyed apart from the
                // panel.
                Object.Destroy(panel.Warning.gameObject);
                Object.Destroy(panel.gameObject);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
