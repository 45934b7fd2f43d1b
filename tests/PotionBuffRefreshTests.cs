/*
 * Drinks a 600-second mead from the player's inventory and checks when it may be drunk again. It
 * may not be drunk with 500 seconds left, but it may in its last tenth, where the time left is
 * added to a fresh duration. The same refresh is checked through MultiUserChest's consume
 * response. ZDOMan, ObjectDB and the local player are restored, and the player and the effect are
 * destroyed.
 */
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PotionBuffRefreshTests
    {
        [Fact]
        public void ALastingDrinkCanBeTakenAgainInItsLastTenthAndKeepsTheTimeLeft()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ObjectDB items, Player local) = (ZDOMan.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject body = new GameObject("Drinker");
            StatusEffect mead = ScriptableObject.CreateInstance<StatusEffect>();
            try
            {
                new ZDOMan(64);
                body.AddComponent<ZNetView>();
                body.AddComponent<ObjectDB>().m_StatusEffects.Add(mead);
                Player player = body.AddComponent<Player>();
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                (mead.name, mead.m_ttl) = ("SE_TastyMead", 600f);
                // A stack of 5 leaves enough drinks for the three consumes in this test.
                ItemDrop.ItemData drink = new ItemDrop.ItemData { m_stack = 5, m_shared = { m_name = "$item_tastymead", m_maxStackSize = 10, m_consumeStatusEffect = mead } };
                player.m_inventory.AddItem(drink);
                StatusEffect Active() => player.GetSEMan().GetStatusEffect(mead.NameHash());
                // The first drink, with no active effect, must succeed.
                Assert.True(player.ConsumeItem(player.m_inventory, drink));
                // With 500 of 600 seconds left it can't be drunk again; with 50 left it can, and the 50 carry over.
                Active().m_time = 100f;
                Assert.False(player.ConsumeItem(player.m_inventory, drink));
                Active().m_time = 550f;
                // m_time counts elapsed seconds: 550 of 600 leaves 50, inside the last 60.
                Assert.True(player.ConsumeItem(player.m_inventory, drink));
                // 650 = 600 fresh + 50 left over, and elapsed time starts again from 0.
                Assert.Equal((650f, 0f), (Active().m_ttl, Active().m_time));
                // Drunk out of a chest in its last tenth, it is refreshed the same way.
                Active().m_time = 620f;
                InventoryHandler.RPC_RequestItemConsumeResponse(new RequestConsumeResponse(0, true, drink));
                // At 620 of 650, 30 seconds are left, within the last 65, so the chest path gives
                // 600 + 30 = 630.
                Assert.Equal((630f, 0f), (Active().m_ttl, Active().m_time));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(mead);
                (ZDOMan.instance, ObjectDB.instance, Player.m_localPlayer) = (objects, items, local);
            }
        }
    }
}
