using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AutoPickupReachTests
    {
        // Two frames of auto pickup, the player moving by `step` between them; returns how far the item ends from the player's center.
        private static float Pull(Player player, GameObject coins, float step)
        {
            (player.transform.position, coins.transform.position) = (Vector3.zero, new Vector3(0f, 1f, 1.5f));
            Frames.Step();
            player.transform.position = new Vector3(0f, 0f, step);
            Frames.Step();
            return coins.transform.position.z - step;
        }

        [Fact]
        public void ItemsKeepUpWithAPlayerWalkingAway()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("PickupWorld"), coins = null;
            Player player = new GameObject("Picker").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                player.m_inventory = new Inventory("Pack", null, 8, 4);
                coins = new GameObject("Coins", typeof(ZNetView), typeof(SphereCollider));
                coins.AddComponent<ItemDrop>().m_itemData.m_shared.m_weight = 0.1f;
                // Standing, the item comes 30% of the way in each step: 1.5, 1.05, 0.735.
                Assert.Equal(0.735f, Pull(player, coins, 0f), 3);
                // Walking 0.1 away in a step (5 m/s), the item moves 0.1 further along its pull, so it
                // ends 0.705 from the player, not 0.805.
                Assert.Equal(0.705f, Pull(player, coins, -0.1f), 3);
            }
            finally
            {
                if (coins) Object.Destroy(coins);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
