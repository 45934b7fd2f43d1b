/*
 * Checks that saving new magic onto an item publishes the local player's luck only while that item
 * is equipped: a bagged item leaves the loot factor at zero, while an equipped one publishes the
 * whole part in the ZDO and the loot roll keeps the fraction.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LuckyLootPublicationTests
    {
        [Fact]
        public void ChangingAnEquippedMagicItemPublishesTheLocalPlayersLuck()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject gameObject = new GameObject("PublicationPlayer");
            try
            {
                new ZDOMan(64);
                gameObject.transform.position = new Vector3(7000f, 0f, 0f);
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_nview = gameObject.AddComponent<ZNetView>();
                player.m_inventory = new Inventory("Inventory", null, 4, 1);
                ItemDrop.ItemData ring = new ItemDrop.ItemData();
                // The ring goes straight into the inventory's item list, without AddItem.
                player.m_inventory.GetAllItems().Add(ring);
                // An item in the bag publishes nothing when its magic changes.
                ring.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.Luck, 5f) } });
                Assert.Equal(0f, LootRoller.GetLuckFactor(gameObject.transform.position));
                // Once equipped, a change publishes the wearer's luck, with its fraction.
                ring.m_equipped = true;
                player.EquipItem(ring);
                ring.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.Luck, 7.5f) } });
                // 7.5 luck is published as 7, and the roll reads 0.075.
                Assert.Equal(7, player.m_nview.GetZDO().GetInt("el-luk"));
                Assert.Equal(0.075f, LootRoller.GetLuckFactor(gameObject.transform.position), 4);
            }
            finally
            {
                if (gameObject.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo) ZDOExtraData.Release(zdo.m_uid);
                Object.Destroy(gameObject);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
