/*
 * Tests item-activity recording for the local player in a client world. It deletes any saved state
 * files for the world id, builds a client ZNet with one connected peer, creates the local player
 * and another Humanoid, and steps one frame so the plug-in opens the record. It then reads the
 * private outbox of ItemActivityChannel by reflection and compares pending records, other than
 * session-start, as "action item count" strings. The player's pickup is recorded, the stranger's
 * is not, and an item added straight to the inventory appears as unknown. Swapped globals are
 * restored and the state files removed afterwards.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ItemActivityTests
    {
        [Fact]
        public void TheLocalPlayersPickupsAndUnexplainedGainsAreRecorded()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("ActivityWorld"), hero = null, stranger = null;
            // This is used both as the world's id and as the prefix of its state files, which
            // Forget matches as the id followed by a dash.
            long worldId = 48151623L;
            string state = Path.Combine(Paths.BepInExRootPath, "item-activity-state");
            void Forget()
            {
                if (Directory.Exists(state))
                    foreach (string file in Directory.GetFiles(state, worldId + "-*")) File.Delete(file);
            }
            try
            {
                // A backlog left by an earlier run would be loaded as this character's.
                Forget();
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                ZNet client = world.AddComponent<ZNet>();
                (client.m_isServer, client.m_worldUID) = (false, worldId);
                client.OnNewConnection(new ZNetPeer(new OpenLine("server"), true) { m_uid = 1L });
                hero = new GameObject("ActivityHero", typeof(ZNetView));
                Player player = Player.m_localPlayer = hero.AddComponent<Player>();
                (player.m_playerID, player.m_inventory) = (4242L, new Inventory("Inventory", null, 8, 4));
                stranger = new GameObject("ActivityStranger", typeof(ZNetView));
                Humanoid other = stranger.AddComponent<Humanoid>();
                other.m_inventory = new Inventory("Inventory", null, 8, 4);
                // The plug-in's tick opens this character's record for the world.
                Frames.Step();
                ItemActivityOutbox Outbox() => (ItemActivityOutbox)AccessTools.Field(typeof(ItemActivityChannel), "outbox").GetValue(null);
                // Session-start entries are skipped, so only item records such as "pickup
                // $item_wood 3" are compared.
                string[] Recorded() => Outbox().Pending.Where(record => record.Action != "session-start").Select(record => record.Action + " " + record.Item + " " + record.Count).ToArray();
                void PickUp(Humanoid picker, string name, int stack)
                {
                    GameObject pile = new GameObject("ActivityPile", typeof(ZNetView));
                    ItemDrop drop = pile.AddComponent<ItemDrop>();
                    (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.m_shared.m_maxStackSize) = (name, stack, 50);
                    picker.Pickup(pile, false, false);
                    // The pile is destroyed right after the pickup, so no drop is left in the
                    // scene.
                    Object.Destroy(pile);
                }
                PickUp(player, "$item_wood", 3);
                Assert.Equal(new[] { "pickup $item_wood 3" }, Recorded());
                // Another character's pickup is not the local player's activity.
                PickUp(other, "$item_stone", 2);
                Assert.Single(Recorded());
                // A gain outside any tracked action is still recorded, as unknown.
                ItemDrop.ItemData resin = new ItemDrop.ItemData { m_stack = 4 };
                (resin.m_shared.m_name, resin.m_shared.m_maxStackSize) = ("$item_resin", 50);
                player.GetInventory().AddItem(resin);
                Assert.Equal(new[] { "pickup $item_wood 3", "unknown $item_resin 4" }, Recorded());
            }
            finally
            {
                // The Unity bool check skips an object that is still null because setup stopped
                // early, or one already destroyed.
                foreach (GameObject gameObject in new[] { hero, stranger, world }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (net, scenes, objects, local);
                Forget();
            }
        }
    }
}
