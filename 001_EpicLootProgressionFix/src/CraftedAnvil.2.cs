/*
 * Shows a small anvil at the top-right of the crafting panel's recipe header and keeps it in step
 * with the selected recipe. Initialize resolves the selected-recipe field by reflection and
 * patches InventoryGui: Create builds the hidden icon after Awake, and Refresh runs after every
 * UpdateRecipe. Refresh shows the icon only for recipes whose item can become magic loot in
 * crafting mode. It then picks a filled or outlined anvil sprite and tooltip from CraftingHistory.
 * Both sprites are drawn once by sampling a hand-built anvil shape and are shared by every panel
 * instance.
 */
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>A small anvil indicator in the crafting panel showing whether the selected item was crafted.</summary>
internal static class CraftedAnvil
{
    private const float Size = 26f;
    private const float Margin = 6f;
    private const string CraftedTopic = "Crafted";
    private const string CraftedText = "This item counts as crafted by you, so it can drop as enchanted loot for you.";
    private const string UncraftedTopic = "Not crafted yet";

    private const string UncraftedText =
        "You haven't crafted this item yet, so it can't drop as enchanted loot for you. Craft it once to unlock it; " +
        "picking it up, buying or upgrading it doesn't count.";

    private static readonly Color Ink = new(0.024f, 0.020f, 0.016f, 1f);
    private static readonly Color CraftedGray = new(0.5f, 0.5f, 0.5f);
    /// <summary>
    /// The private selection object on InventoryGui; selectedRecipe reads its Recipe. Both are set
    /// once in Initialize and used in Refresh.
    /// </summary>
    private static System.Reflection.FieldInfo selection;
    private static System.Reflection.PropertyInfo selectedRecipe;
    private static ManualLogSource logger;
    private static Sprite filled;
    private static Sprite outline;
    private static Image anvil;
    private static UITooltip tooltip;
    internal static Sprite OutlineSprite => outline ??= Draw(false);

    /// <summary>
    /// Resolves and type-checks the reflected selection before patching, so a mismatch throws here
    /// instead of failing later inside the UI update.
    /// </summary>
    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        logger = log;
        selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        selectedRecipe = selection?.FieldType.GetProperty("Recipe");
        if (selectedRecipe?.PropertyType != typeof(Recipe))
        {
            throw new InvalidOperationException("The game's recipe selection moved.");
        }

        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Awake)),
            postfix: new HarmonyMethod(typeof(CraftedAnvil), nameof(Create)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)),
            postfix: new HarmonyMethod(typeof(CraftedAnvil), nameof(Refresh)));
    }

    /// <summary>
    /// Borrows the tooltip prefab from an inventory grid element so the anvil's tooltip looks like
    /// item tooltips. That prefab needs a child text named "Topic"; without it no anvil is built,
    /// anvil stays null, and Refresh does nothing.
    /// </summary>
    private static void Create(InventoryGui __instance)
    {
        UITooltip prefab = __instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
        GameObject tooltipPrefab = prefab == null ? null : prefab.m_tooltipPrefab;
        if (tooltipPrefab == null || !tooltipPrefab.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(text => text.name == "Topic"))
        {
            logger.LogError("The inventory's item tooltip moved; the crafted-item anvil is unavailable.");
            return;
        }

        // The sprites are built only on the first Create and reused when the panel is created
        // again.
        if (filled == null)
        {
            filled = Draw(true);
            outline = OutlineSprite;
        }

        GameObject gameObject = new("CraftedAnvil", typeof(RectTransform), typeof(Image), typeof(UITooltip));
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.SetParent(__instance.m_recipeName.transform.parent, false);
        // Anchor and pivot sit at the parent's top-right corner, and the negative offset moves the
        // icon 6 units inward on both axes.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.anchoredPosition = new Vector2(-Margin, -Margin);
        rect.sizeDelta = new Vector2(Size, Size);
        anvil = gameObject.GetComponent<Image>();
        anvil.color = Ink;
        anvil.preserveAspect = true;
        tooltip = gameObject.GetComponent<UITooltip>();
        tooltip.m_tooltipPrefab = tooltipPrefab;
        // Starts hidden; Refresh decides visibility once a recipe is selected.
        gameObject.SetActive(false);
    }

    private static void Refresh(InventoryGui __instance)
    {
        if (anvil == null)
        {
            return;
        }

        // An empty selection, or one without a recipe, gives a null item and hides the icon.
        ItemDrop item = ((Recipe)selectedRecipe.GetValue(selection.GetValue(__instance)))?.m_item;
        bool magicCraft = item != null && Eligibility.CraftingMode && EpicLoot.EpicLoot.IsAllowedMagicItemType(item.m_itemData) &&
                          !LootDenyList.IsDenied(item.gameObject.name);
        // Only changes active state on a transition, because this runs on every recipe update.
        if (anvil.gameObject.activeSelf != magicCraft)
        {
            anvil.gameObject.SetActive(magicCraft);
        }

        if (!magicCraft)
        {
            return;
        }

        Transform self = anvil.transform;
        // Later siblings draw on top in Unity UI, so the anvil is moved last in case other header
        // elements were added after it.
        if (self.GetSiblingIndex() != self.parent.childCount - 1)
        {
            self.SetAsLastSibling();
        }

        bool unlocked = CraftingHistory.IsUnlocked(item.gameObject.name);
        Sprite sprite = unlocked ? filled : outline;
        // The sprite identifies the current state, so an unchanged sprite means the tint and
        // tooltip are already correct.
        if (anvil.sprite == sprite)
        {
            return;
        }

        anvil.sprite = sprite;
        anvil.color = unlocked ? CraftedGray : Ink;
        tooltip.Set(unlocked ? CraftedTopic : UncraftedTopic, unlocked ? CraftedText : UncraftedText, null, default);
    }

    /// <summary>
    /// Draws a 64×64 anvil with 4×4 supersampling per pixel in 0..1 shape coordinates; texture row
    /// 0 is the bottom. Alpha is 255·hits/16: 16 hits give 255 and 8 give 127. The solid sprite
    /// counts every sample inside the shape, while the outline keeps only samples within 0.07 of
    /// its edge.
    /// </summary>
    private static Sprite Draw(bool solid)
    {
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, true)
        {
            name = solid ? "CraftedAnvil" : "UncraftedAnvil",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
        };

        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                int coverage = 0;
                for (int sy = 0; sy < 4; sy++)
                {
                    for (int sx = 0; sx < 4; sx++)
                    {
                        float px = (x + (sx + 0.5f) / 4f) / 64f;
                        float py = (y + (sy + 0.5f) / 4f) / 64f;
                        if (!Inside(px, py))
                        {
                            continue;
                        }

                        // The outline sprite keeps only the samples near the edge.
                        if (solid || !Interior(px, py))
                        {
                            coverage++;
                        }
                    }
                }

                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255 * coverage / 16));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Anvil silhouette as horizontal bands, y rising upward: face with a curved horn, tapering
    /// waist, flaring base and flat foot. The horn's lower edge goes from y 0.75 at x 0.04 to 0.60
    /// at x 0.30.
    /// </summary>
    private static bool Inside(float x, float y)
    {
        if (y is >= 0.60f and <= 0.82f)
        {
            return x is >= 0.30f and <= 0.96f || x is >= 0.04f and < 0.30f && y >= 0.75f - 0.15f * Mathf.Pow((x - 0.04f) / 0.26f, 1.5f);
        }

        if (y is >= 0.46f and < 0.60f)
        {
            // The waist narrows from 0.40–0.86 at y 0.60 to 0.49–0.77 at y 0.46.
            return Between(x, (0.60f - y) / 0.14f, 0.40f, 0.49f, 0.86f, 0.77f);
        }

        if (y is >= 0.28f and < 0.46f)
        {
            // The base widens from 0.49–0.77 at y 0.46 to 0.38–0.88 at y 0.28.
            return Between(x, (0.46f - y) / 0.18f, 0.49f, 0.38f, 0.77f, 0.88f);
        }

        return y is >= 0.18f and < 0.28f && x is >= 0.34f and <= 0.92f;
    }

    private static bool Between(float x, float t, float leftFrom, float leftTo, float rightFrom, float rightTo)
    {
        return x >= Mathf.Lerp(leftFrom, leftTo, t) && x <= Mathf.Lerp(rightFrom, rightTo, t);
    }

    /// <summary>
    /// A point is interior when all eight neighbours at radius 0.07, about 4.5 pixels, spaced every
    /// 45°, are still inside the shape.
    /// </summary>
    private static bool Interior(float x, float y)
    {
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            if (!Inside(x + 0.07f * Mathf.Cos(angle), y + 0.07f * Mathf.Sin(angle)))
            {
                return false;
            }
        }

        return true;
    }
}
