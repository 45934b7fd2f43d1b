/*
 * Drives HotkeyBar.UpdateIcons through reflection against a bow and two wood-arrow stacks, then
 * checks the AmmoCount badge under each hotkey element. The bow's badge shows the sum of every
 * stack with its ammo type, and the arrow element's badge stays hidden. A second refresh after
 * removing arrows counts again. The slot prefab needs only the icon and amount children the bar
 * fills in. The local player is swapped for the test and restored at the end.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AmmoCountBadgeTests
    {
        /// <summary>
        /// Every item gets ammo type $ammo_arrows, so the bow and both arrow stacks share one ammo
        /// type. The maximum stack of 100 lets the 100-arrow stack be whole.
        /// </summary>
        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, string name, int stack)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_itemType, item.m_shared.m_name, item.m_shared.m_ammoType, item.m_shared.m_maxStackSize) = (type, name, "$ammo_arrows", 100);
            return item;
        }

        [Fact]
        public void BadgeCountsEveryArrowStackAndShowsOnlyOnWeapons()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject world = new GameObject("AmmoWorld"), slot = new GameObject("AmmoSlot", typeof(RectTransform));
            try
            {
                Ui.Child<Image>(slot, "icon");
                Ui.Child<TextMeshProUGUI>(slot, "amount");
                HotkeyBar bar = world.AddComponent<HotkeyBar>();
                bar.m_elementPrefab = slot;
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                Inventory inventory = player.m_inventory = new Inventory("Inventory", null, 8, 4);
                inventory.AddItem(Item(ItemDrop.ItemData.ItemType.Bow, "$item_bow", 1), new Vector2i(0, 0));
                inventory.AddItem(Item(ItemDrop.ItemData.ItemType.Ammo, "$item_arrow_wood", 37), new Vector2i(1, 0));
                inventory.AddItem(Item(ItemDrop.ItemData.ItemType.Ammo, "$item_arrow_wood", 100), new Vector2i(4, 2));
                // UpdateIcons is not public, so Harmony's AccessTools fetches it and it is invoked
                // with the player as its only argument.
                MethodInfo update = AccessTools.Method(typeof(HotkeyBar), "UpdateIcons");
                update.Invoke(bar, new object[] { player });
                Transform bow = bar.transform.GetChild(0).Find("AmmoCount"), arrows = bar.transform.GetChild(1).Find("AmmoCount");
                Assert.True(bow.gameObject.activeSelf);
                // 37 + 100 = 137: the stack at (4, 2), away from the hotkey row, is counted along
                // with the one beside the bow.
                Assert.Equal("137", bow.Find("Text").GetComponent<TMP_Text>().text);
                Assert.Equal(Vector3.one, bow.localScale);
                // The arrows themselves get no badge.
                Assert.False(arrows.gameObject.activeSelf);
                // Shooting changes the inventory, so the next refresh counts again.
                inventory.RemoveItem("$item_arrow_wood", 30);
                update.Invoke(bar, new object[] { player });
                // 137 − 30 = 107, so the badge is recomputed from the inventory and not kept from
                // the first refresh.
                Assert.Equal("107", bow.Find("Text").GetComponent<TMP_Text>().text);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(slot);
                Player.m_localPlayer = local;
            }
        }
    }
}
