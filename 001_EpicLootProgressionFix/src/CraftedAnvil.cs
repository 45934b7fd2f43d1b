/*
 * Hooks the inventory screen so a small anvil icon sits in the top-right corner of the recipe
 * panel for tracked recipes. Initialize finds the game's private recipe selection by reflection
 * and patches Awake to build the icon and UpdateRecipe to refresh it. Refresh does nothing until
 * Create has run, because it returns while anvil is null. Both sprites are drawn in code once and
 * kept in static fields, so later Awake calls reuse them. Refresh looks up the selected item's
 * crafting history and changes the sprite, tint and tooltip only when they differ from what is
 * shown.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>Shows an anvil on recipes that can drop an EpicLoot item or are made at a food station. The anvil is filled once the item has been crafted and outlined before that. Hovering it shows whether enchanted drops are unlocked.</summary>
internal static class CraftedAnvil
{
    /// <summary>
    /// Create uses Size for both sides of the icon and Margin as its inset from the panel's
    /// top-right corner.
    /// </summary>
    private const float Size = 26f;
    private const float Margin = 6f;
    private const string CraftedTopic = "Crafted";
    private const string CraftedText = "It can drop as enchanted loot for you.";
    private const string UncraftedTopic = "Not crafted yet";
    private const string UncraftedText = "Craft once to unlock enchanted drops.";
    private const string Feature = "Crafted-item anvil";
    /// <summary>
    /// Recipes made at any of these stations are tracked even when their item cannot be enchanted;
    /// for those the tooltip text is empty.
    /// </summary>
    private static readonly string[] FoodStations = new[] { "$piece_cauldron", "$piece_preptable", "$piece_meadcauldron" };
    private static readonly Color Ink = new(0.024f, 0.02f, 0.016f, 1f);
    private static readonly Color CraftedGray = new(0.5f, 0.5f, 0.5f, 1f);
    /// <summary>
    /// Reflection handles for InventoryGui's private selection and its Recipe property, resolved in
    /// Initialize and read on every Refresh.
    /// </summary>
    private static FieldInfo selection;
    private static PropertyInfo selectedRecipe;
    /// <summary>
    /// The sprites are static so a rebuilt inventory reuses them, while anvil and tooltip always
    /// point at the icon made by the latest Create.
    /// </summary>
    private static Sprite filled;
    private static Sprite outline;
    private static Image anvil;
    private static UITooltip tooltip;

    /// <summary>The outlined anvil. It is drawn once, on first use.</summary>
    internal static Sprite OutlineSprite => outline ??= Draw(false);

    private static bool Enchantable(Recipe recipe)
    {
        // Both checks must pass: EpicLoot must allow the item type to be magic, and the prefab
        // name must not be on the deny list.
        return EpicLoot.EpicLoot.IsAllowedMagicItemType(recipe.m_item.m_itemData) && !EpicLoot.LootDenyList.IsDenied(recipe.m_item.gameObject.name);
    }

    internal static bool Tracked(Recipe recipe)
    {
        // A null recipe or one without an item is never tracked, so Refresh can pass the selection
        // straight in.
        return recipe != null && recipe.m_item != null && (Enchantable(recipe) || recipe.m_craftingStation != null && FoodStations.Contains(recipe.m_craftingStation.m_name));
    }

    internal static void Initialize(IntegrationPatches harmony)
    {
        selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        selectedRecipe = selection?.FieldType.GetProperty("Recipe");
        // Fails at startup rather than during play when the field or its Recipe property is gone
        // or has another type; a missing field leaves selectedRecipe null and trips the same
        // check.
        if (selectedRecipe?.PropertyType != typeof(Recipe))
        {
            throw new InvalidOperationException("The game's recipe selection moved.");
        }
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"), postfix: new HarmonyMethod(typeof(CraftedAnvil), nameof(Create)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), postfix: new HarmonyMethod(typeof(CraftedAnvil), nameof(Refresh)));
    }

    private static void Create(InventoryGui __instance)
    {
        UITooltip source = __instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
        GameObject tooltipPrefab = source == null ? null : source.m_tooltipPrefab;
        // Missing controls simply remove the indicator rather than breaking crafting.
        if (tooltipPrefab == null || !tooltipPrefab.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(text => text.name == "Topic"))
        {
            DisabledFeatures.Set(Feature, "the inventory's item tooltip moved");
            return;
        }
        DisabledFeatures.Set(Feature, null);
        // filled guards both sprites, and the ??= behind OutlineSprite keeps an outline that was
        // already drawn instead of drawing it again.
        if (filled == null)
        {
            filled = Draw(true);
            outline = OutlineSprite;
        }
        GameObject root = new("CraftedAnvil", typeof(RectTransform), typeof(Image), typeof(UITooltip));
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(__instance.m_recipeName.transform.parent, false);
        // Anchors and pivot all sit at the top-right corner, so the negative anchoredPosition
        // moves the icon Margin units in from that corner.
        Vector2 corner = rect.anchorMax = rect.pivot = Vector2.one;
        rect.anchorMin = corner;
        rect.anchoredPosition = new(-Margin, -Margin);
        rect.sizeDelta = new(Size, Size);
        anvil = root.GetComponent<Image>();
        anvil.color = Ink;
        anvil.preserveAspect = true;
        tooltip = root.GetComponent<UITooltip>();
        tooltip.m_tooltipPrefab = tooltipPrefab;
        // Starts hidden; Refresh decides visibility for each selected recipe.
        root.SetActive(false);
    }

    private static void Refresh(InventoryGui __instance)
    {
        if (anvil == null)
        {
            return;
        }
        // If the selection's Recipe is null, Tracked returns false and the icon is hidden.
        Recipe recipe = (Recipe)selectedRecipe.GetValue(selection.GetValue(__instance));
        bool visible = Eligibility.CraftingMode && Tracked(recipe);
        if (anvil.gameObject.activeSelf != visible)
        {
            anvil.gameObject.SetActive(visible);
        }
        if (!visible)
        {
            return;
        }
        // Keep the anvil above the recipe panel and ingredient row even after a menu rebuilds its parent's child order.
        Transform siblings = anvil.transform;
        if (siblings.GetSiblingIndex() != siblings.parent.childCount - 1)
        {
            siblings.SetAsLastSibling();
        }
        bool unlocked = CraftingHistory.IsUnlocked(recipe.m_item.gameObject.name);
        Sprite icon = unlocked ? filled : outline;
        // A food-station recipe whose item cannot be enchanted gets empty text, so its tooltip
        // shows only the crafted or not-crafted topic.
        string text = !Enchantable(recipe) ? "" : unlocked ? CraftedText : UncraftedText;
        // Comparing sprite and text skips redundant updates on every UpdateRecipe; the color
        // depends on the same unlocked flag as the sprite, so it needs no separate check.
        if (anvil.sprite == icon && tooltip.m_text == text)
        {
            return;
        }
        anvil.sprite = icon;
        anvil.color = unlocked ? CraftedGray : Ink;
        tooltip.Set(unlocked ? CraftedTopic : UncraftedTopic, text, null, default);
    }
    /// <summary>Draws the anvil silhouette into a white texture whose alpha is the covered share of each pixel.</summary>
    /// <param name="solid">Whether the anvil is filled; otherwise only its outline is drawn.</param>
    private static Sprite Draw(bool solid)
    {
        const int size = 64;
        // Mipmaps with trilinear filtering keep the 64-pixel texture smooth when it is scaled down
        // to Size.
        Texture2D texture = new(size, size, TextureFormat.RGBA32, true) { name = solid ? "CraftedAnvil" : "UncraftedAnvil" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        // Supersampling smooths the edges of the small silhouette.
        const int samples = 4;
        Color32[] pixels = new Color32[size * size];
        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                int matched = 0;
                for (int sampleRow = 0; sampleRow < samples; sampleRow++)
                {
                    for (int sampleColumn = 0; sampleColumn < samples; sampleColumn++)
                    {
                        // Each pixel is split into a 4 by 4 grid of sample points at cell centres
                        // in 0-to-1 texture space; for column 0 and sampleColumn 0, x = (0 +
                        // 0.5/4)/64 ≈ 0.002.
                        float x = (column + (sampleColumn + 0.5f) / samples) / size;
                        float y = (row + (sampleRow + 0.5f) / samples) / size;
                        if (!Inside(x, y))
                        {
                            continue;
                        }
                        // Outlined variants skip interior samples; solid variants count everything.
                        if (solid || !Interior(x, y))
                        {
                            matched++;
                        }
                    }
                }
                // Alpha is the covered share of the 16 samples: 8 matched give 255*8/16 = 127, and
                // integer division means only full coverage reaches 255.
                pixels[row * size + column] = new Color32(255, 255, 255, (byte)(255 * matched / (samples * samples)));
            }
        }
        texture.SetPixels32(pixels);
        // Apply(true, true) rebuilds the mipmaps and makes the texture unreadable, so its pixels
        // cannot be changed afterwards.
        texture.Apply(true, true);
        return Sprite.Create(texture, new(0, 0, size, size), new(0.5f, 0.5f));
    }

    /// <summary>
    /// Tests a point in 0-to-1 texture space against the silhouette, one horizontal band at a time;
    /// y grows upward because texture row 0 is the bottom row.
    /// </summary>
    private static bool Inside(float x, float y)
    {
        // Face: wide rectangle with a curved horn on the left.
        if (y >= 0.60f && y <= 0.82f)
        {
            // The horn's lower edge runs from y = 0.75 at x = 0.04 down to 0.75 - 0.15 = 0.60 at x
            // = 0.30, where it meets the rectangle.
            return (x >= 0.30f && x <= 0.96f)
                || (x >= 0.04f && x < 0.30f && y >= 0.75f - 0.15f * Mathf.Pow((x - 0.04f) / 0.26f, 1.5f));
        }
        // Waist narrowing below the face.
        if (y >= 0.46f && y < 0.60f)
        {
            // t runs from 0 at the top of the band to 1 at its bottom; at y = 0.53, t = 0.5, so x
            // must lie between 0.445 and 0.815.
            return Between(x, (0.60f - y) / 0.14f, 0.40f, 0.49f, 0.86f, 0.77f);
        }
        // Body widening toward the base.
        if (y >= 0.28f && y < 0.46f)
        {
            // Continues the waist's edges: at y = 0.46 the bounds are 0.49 and 0.77, and they
            // widen to 0.38 and 0.88 at y = 0.28.
            return Between(x, (0.46f - y) / 0.18f, 0.49f, 0.38f, 0.77f, 0.88f);
        }
        // Base.
        return y >= 0.18f && y < 0.28f && x >= 0.34f && x <= 0.92f;
    }

    private static bool Between(float x, float t, float leftFrom, float leftTo, float rightFrom, float rightTo)
    {
        return x >= Mathf.Lerp(leftFrom, leftTo, t) && x <= Mathf.Lerp(rightFrom, rightTo, t);
    }

    /// <summary>A point belongs to the interior when points at a fixed distance from it in eight directions are all inside the silhouette.</summary>
    private static bool Interior(float x, float y)
    {
        // A sample counts as interior only when every probe 0.07 away is inside, so the outline is
        // roughly 0.07 × 64 ≈ 4.5 pixels thick.
        for (int direction = 0; direction < 8; direction++)
        {
            float angle = direction * Mathf.PI / 4f;
            if (!Inside(x + 0.07f * Mathf.Cos(angle), y + 0.07f * Mathf.Sin(angle)))
            {
                return false;
            }
        }
        return true;
    }
}
