// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): favorite borders, favoriting clicks, tooltips and trash.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    public static partial class QSSConfig
    {
        public static class FavoriteConfig
        {
            public static ConfigEntry<Color> BorderColorFavoritedItem;
            public static ConfigEntry<Color> BorderColorFavoritedSlot;
            public static ConfigEntry<Color> BorderColorTrashFlaggedItem;
            public static ConfigEntry<bool> ResetAllFavoritingData;
        }

        public static void ResetAllFavoritingData_SettingChanged(object sender, EventArgs e)
        {
            // Setting the option clears the character's favorites once and turns it off again.
            if (Player.m_localPlayer == null || !FavoriteConfig.ResetAllFavoritingData.Value) return;
            UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID()).ResetAllFavoriting();
            FavoriteConfig.ResetAllFavoritingData.Value = false;
        }
    }

    public static class BorderRenderer
    {
        public const string BorderName = "QuickStackStoreBorderImage";

        // A border image over the cell's queued image.
        public static Image CreateBorderImage(Image baseImg)
        {
            GameObject border = new GameObject(BorderName);
            border.transform.SetParent(baseImg.transform.parent, false);
            Image image = border.AddComponent<Image>();
            image.sprite = baseImg.sprite;
            return image;
        }

        // Colours each cell's border by its slot favorite, its item favorite or its trash flag.
        public static void UpdateGui(Player player, Inventory inventory, List<InventoryElement> elements)
        {
            if (player == null || inventory == null) return;
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            int width = inventory.GetWidth();
            for (int index = 0; index < elements.Count; index++)
            {
                if (elements[index].m_queued == null) continue;
                Transform found = elements[index].m_queued.transform.parent.Find(BorderName);
                Image border = found != null ? found.GetComponent<Image>() : CreateBorderImage(elements[index].m_queued);
                Vector2i cell = new Vector2i(index % width, index / width);
                ItemDrop.ItemData item = inventory.GetItemAt(cell.x, cell.y);
                border.enabled = true;
                if (config.IsSlotFavorited(cell))
                    border.color = QSSConfig.FavoriteConfig.BorderColorFavoritedSlot.Value;
                else if (item != null && config.IsItemNameFavorited(item.m_shared))
                    border.color = QSSConfig.FavoriteConfig.BorderColorFavoritedItem.Value;
                else if (item != null && config.IsItemNameConsideredTrashFlagged(item.m_shared))
                    border.color = QSSConfig.FavoriteConfig.BorderColorTrashFlaggedItem.Value;
                else
                    border.enabled = false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        public static class InventoryGrid_UpdateGui_Patch
        {
            public static void Postfix(InventoryGrid __instance, Player player, List<InventoryElement> ___m_elements)
            {
                if (player != null && __instance.GetInventory() == player.GetInventory())
                    UpdateGui(player, __instance.GetInventory(), ___m_elements);
            }
        }
    }

    public static class TooltipRenderer
    {
        public static string GetTooltip(ItemDrop.ItemData item, string tooltip)
        {
            if (Player.m_localPlayer == null) return tooltip;
            UserConfig config = UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID());
            if (config.IsItemNameFavorited(item.m_shared)) tooltip += "\nFavorited";
            if (config.IsItemNameConsideredTrashFlagged(item.m_shared)) tooltip += "\nFlagged as trash";
            return tooltip;
        }
    }

    public static class InventoryGridButtonHandlingPatches
    {
        public static KeyCode FavoritingModifier = KeyCode.LeftAlt;

        public static bool ShouldIgnoreFavoritingClick(InventoryGrid grid)
        {
            return grid == null || Player.m_localPlayer == null || !Input.GetKey(FavoritingModifier);
        }

        // A left click favorites the item's name, any other the slot.
        public static bool HandleClickInternal(InventoryGrid grid, Vector2i buttonPos, bool isLeftClick)
        {
            UserConfig config = UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID());
            if (!isLeftClick)
            {
                config.ToggleSlotFavoriting(buttonPos);
                return true;
            }
            ItemDrop.ItemData item = grid.GetInventory().GetItemAt(buttonPos.x, buttonPos.y);
            if (item == null) return false;
            config.ToggleItemNameFavoriting(item.m_shared);
            return true;
        }

        // False when the click was taken for favoriting.
        public static bool HandleClick(InventoryGrid __instance, UIInputHandler clickHandler, bool isLeftClick)
        {
            if (ShouldIgnoreFavoritingClick(__instance)) return true;
            Vector2i position = Traverse.Create(__instance).Method("GetButtonPos", clickHandler.gameObject).GetValue<Vector2i>();
            return !HandleClickInternal(__instance, position, isLeftClick);
        }
    }

    public static class TrashModule
    {
        // Drops every trash-flagged item that isn't in a favorited slot.
        public static void QuickTrash(Player player)
        {
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            Inventory inventory = player.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                if (!config.IsSlotFavorited(item.m_gridPos) && config.IsItemNameConsideredTrashFlagged(item.m_shared))
                    inventory.RemoveItem(item);
        }

        public static class TrashItemsPatches
        {
            public static KeyCode TrashFlagKey = KeyCode.T;

            // The trash key flags or unflags the dragged item, never a favorite.
            public static void UpdateItemDrag_Postfix(InventoryGui __instance, ItemDrop.ItemData ___m_dragItem)
            {
                if (___m_dragItem == null || Player.m_localPlayer == null || !Input.GetKeyDown(TrashFlagKey)) return;
                UserConfig config = UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID());
                if (config.IsItemNameFavorited(___m_dragItem.m_shared)) return;
                bool flagged = config.IsItemNameConsideredTrashFlagged(___m_dragItem.m_shared);
                if (!flagged || config.IsItemNameLiterallyTrashFlagged(___m_dragItem.m_shared))
                    config.ToggleItemNameTrashFlagging(___m_dragItem.m_shared);
            }
        }

        public static class TrashItemPlayerPatches
        {
            public static bool ShouldAutoPickup(Player player, ItemDrop.ItemData item)
            {
                return !UserConfig.GetPlayerConfig(player.GetPlayerID()).IsItemNameConsideredTrashFlagged(item.m_shared);
            }
        }
    }
}
