// Stand-in for the AzuAntiArthriticCrafting plug-in: the favorites filter row beside the recipe
// list, its favorites-only star and the icon buttons it builds.
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AzuAntiArthriticCrafting.RecipeTracking.Favoriting
{
    public static class FavoriteManager
    {
        public static bool favoritesOnly;
        public static Button favoritingTogglingButton;
        public static RectTransform _rightFilterRow;

        public static void ToggleFavoritesOnlyMode()
        {
            favoritesOnly = !favoritesOnly;
            Utilities.Utilities.OnFilterChanged();
        }

        public static void BuildRightFilterRow(InventoryGui gui)
        {
            if (_rightFilterRow != null)
                return;
            _rightFilterRow = new GameObject("RightFilterRow").AddComponent<RectTransform>();
            _rightFilterRow.SetParent(gui.transform);
            favoritingTogglingButton = CreateIconMiniButton(gui, _rightFilterRow, "FavoritesOnly", null, "Favorites only.", "Favorites", false, ToggleFavoritesOnlyMode, false);
        }

        public static Button CreateIconMiniButton(InventoryGui gui, RectTransform parent, string name, Sprite icon, string tooltip, string label, bool interactable, UnityAction onClick, bool glowOn)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            var button = go.AddComponent<Button>();
            button.interactable = interactable;
            button.onClick.AddListener(onClick);
            var glow = new GameObject("Glow");
            glow.transform.SetParent(go.transform);
            glow.SetActive(glowOn);
            return button;
        }
    }

    // The filter row is built when the inventory opens.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class InventoryGui_Show_Patch
    {
        public static void Postfix(InventoryGui __instance)
        {
            FavoriteManager.BuildRightFilterRow(__instance);
        }
    }
}
