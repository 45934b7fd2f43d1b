/*
 * Checks the favorites-only star on the inventory screen, whose Glow child should be lit exactly
 * while FavoriteManager.favoritesOnly is on. Showing an InventoryGui brings up the button, and
 * clicks and ToggleFavoritesOnlyMode alike are expected to flip the mode and the glow together.
 */
using AzuAntiArthriticCrafting.RecipeTracking.Favoriting;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingFavoritesIndicatorTests
    {
        [Fact]
        public void TheStarGlowsWhileOnlyFavoritesAreListed()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui previous, bool only) = (InventoryGui.instance, FavoriteManager.favoritesOnly);
            GameObject screen = new GameObject("FavoritesScreen");
            try
            {
                screen.AddComponent<Animator>();
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                // The mode is set off before Show, so the glow's first state follows from a known
                // value.
                FavoriteManager.favoritesOnly = false;
                gui.Show(null);
                Button star = FavoriteManager.favoritingTogglingButton;
                // The glow is a child named Glow under the star button.
                GameObject glow = star.transform.Find("Glow").gameObject;
                // The row comes up usable and dark; each click turns the glow on, then off.
                Assert.Equal((true, false), (star.interactable, glow.activeSelf));
                star.onClick.Invoke();
                Assert.Equal((true, true), (FavoriteManager.favoritesOnly, glow.activeSelf));
                star.onClick.Invoke();
                Assert.Equal((false, false), (FavoriteManager.favoritesOnly, glow.activeSelf));
                // The keyboard shortcut toggles the same way.
                FavoriteManager.ToggleFavoritesOnlyMode();
                Assert.True(glow.activeSelf);
            }
            finally
            {
                // The saved static mode is put back so it does not carry into other tests.
                Object.Destroy(screen);
                (InventoryGui.instance, FavoriteManager.favoritesOnly) = (previous, only);
            }
        }
    }
}
