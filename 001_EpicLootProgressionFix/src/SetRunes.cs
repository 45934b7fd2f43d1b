/*
 * Replaces EpicLoot's set item marker with a rune drawn for the item's set. Postfixes on the
 * inventory slot background and on the icon marker both call Show, which gets its sprite from For.
 * For caches one sprite per set ID and tint string, drawing it once from the set's stroke path, or
 * from the unknown-set path, in the configured set color.
 */
using EpicLoot;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class SetRunes
{
    // The unknown-set rune is only a visible fallback while data finishes loading or a set ID is unmatched.
    private const string UnknownSet = "M4.5,1 L4.5,13 M1,7 L8,7";
    /// <summary>
    /// Runes use a 9 by 14 unit grid. Stroke and Edge are the half-widths of the tinted core and of
    /// the dark outline beyond it. Margin pads each side, and Pixels is texture pixels per unit.
    /// </summary>
    private const float Stroke = .9f, Edge = .7f, Margin = 1.7f, Pixels = 6, GridWidth = 9, GridHeight = 14;
    /// <summary>
    /// Fractions of the slot: the rune is 14/38 of its height and sits 1.5/38 in from the corner.
    /// </summary>
    private const float SlotRuneHeight = GridHeight / 38;
    private const float SlotGap = 1.5f / 38;
    private const float IconRuneHeight = .55f;
    private const float IconGap = 0;
    /// <summary>
    /// Each command is a letter and an x,y pair in grid units, with y running down from the top. L
    /// draws a line from the current point, and any other letter only moves it.
    /// </summary>
    private static readonly Dictionary<string, string> Strokes = new()
    {
        ["Sif"] = "M4.5,1.5 L1,5 L4.5,8.5 M4.5,5.5 L8,9 L4.5,12.5",
        ["Heimdall"] = "M1,0 L1,14 M8,0 L8,14 M1,5 L8,9",
        ["Heidr"] = "M3,0 L3,14 M3,0 L8,4 M3,4.5 L8,8.5",
        ["Hel"] = "M4.5,0 L4.5,14 M4.5,0 L8,3.5 M4.5,14 L1,10.5",
        ["HelCourt"] = "M4.5,0 L8,4.5 L1,11.5 L1,14 M4.5,0 L1,4.5 L8,11.5 L8,14",
        ["Huldra"] = "M2,0 L2,14 M2,0 L6,4 L8.5,1 M2,14 L6,10 L8.5,13",
        ["Hrungnir"] = "M4.5,0 L4.5,14 M1,5 L8,9",
        ["Egil"] = "M1,14 L1,0 L4.5,4.5 L8,0 L8,14",
        ["Einherjar"] = "M4.5,14 L4.5,0 M0.5,4.5 L4.5,0 L8.5,4.5",
        ["Elivagar"] = "M4.5,0 L4.5,14",
        ["Thor"] = "M2.5,0 L2.5,14 M2.5,3.5 L7.5,7 L2.5,10.5",
        ["Loki"] = "M2.5,14 L2.5,0 L8,4.5",
        ["Freyja"] = "M3,0 L3,14 M3,5 L8,1 M3,9.5 L8,5.5",
        ["Fylgja"] = "M4.5,14 L4.5,0 M4.5,6 L0.5,1 M4.5,6 L8.5,1",
        ["Surtr"] = "M7.5,2 L2,7 L7.5,12",
        ["Svalinn"] = "M7,0.5 L2,5 L7,9 L2,13.5",
        ["GiantsBlood"] = "M2,14 L2,0 L7,3.5 L2,7",
        ["Jormungandr"] = "M4.5,2.5 L8.5,7 L4.5,11.5 L0.5,7 L4.5,2.5",
        ["Ragnar"] = "M2,14 L2,0 L7.5,3.5 L2,7 L7.5,14",
        ["Gullveig"] = "M1,1 L8,13 M8,1 L1,13",
        ["Mimir"] = "M1,14 L1,0 L8,6.5 M8,14 L8,0 L1,6.5",
        ["Bolthorn"] = "M2,0 L2,14 M2,0 L7.5,3.5 L2,7 L7.5,10.5 L2,14",
        ["DvergerArsenal"] = "M1,1 L1,13 L8,1 L8,13 L1,1",
        ["Ullr"] = "M2,14 L2,0 L7.5,4.5 L7.5,14",
    };
    private static readonly Color EdgeColor = new(.24f, .24f, .24f);
    /// <summary>
    /// Keyed by set ID and tint string, so a changed set color draws new sprites.
    /// </summary>
    private static readonly Dictionary<(string set, string tint), Sprite?> Sprites = new();

    private static Sprite For(ItemDrop.ItemData? item)
    {
        string set = item?.GetMagicItem()?.SetID ?? "", tint = EpicLoot.EpicLoot.GetSetItemColor();
        var key = (set, tint);
        if (Sprites.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // An unparsable tint falls back to white, but the sprite is still cached under that tint
        // string.
        Color color = ColorUtility.TryParseHtmlString(tint, out var parsed) ? parsed : Color.white;
        return Sprites[key] = Draw("SetRune" + set, Strokes.TryGetValue(set, out var value) ? value : UnknownSet, color);
    }

    // Replace the marker's sprite with the set's rune and fit it into the slot's corner.
    private static void Show(Image marker, ItemDrop.ItemData? item, float runeHeight, float gap)
    {
        var sprite = For(item);
        marker.color = Color.white;
        // When the sprite is already in place, only the color is reset, so the layout below runs
        // once per sprite change.
        if (marker.sprite == sprite) {
            return;
        }

        marker.sprite = sprite;
        marker.preserveAspect = true;
        // One grid unit is runeHeight/GridHeight of the slot. The grid sits at the bottom-right
        // corner, gap in from each edge, and the margin lets the outline overhang. For slots, unit
        // = (14/38)/14 = 1/38, so the rune spans 9/38 by 14/38.
        float unit = runeHeight / GridHeight;
        var rect = marker.rectTransform;
        rect.anchorMin = new Vector2(1 - gap - (GridWidth + Margin) * unit, gap - Margin * unit);
        rect.anchorMax = new Vector2(1 - gap + Margin * unit, gap + (GridHeight + Margin) * unit);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        rect.pivot = new Vector2(.5f, .5f);
    }

    private static Sprite Draw(string name, string strokes, Color tint)
    {
        var segments = new List<(Vector2 from, Vector2 to)>();
        Vector2 at = Vector2.zero;
        foreach (var command in strokes.Split(' '))
        {
            string[] value = command[1..].Split(',');
            var to = new Vector2(float.Parse(value[0], CultureInfo.InvariantCulture), float.Parse(value[1], CultureInfo.InvariantCulture));
            if (command[0] == 'L')
            {
                segments.Add((at, to));
            }

            at = to;
        }

        // Covers the grid plus both margins: (9 + 3.4) × 6 = 74.4 rounds up to 75, and 17.4 × 6 =
        // 104.4 rounds up to 105 pixels.
        int width = Mathf.CeilToInt((GridWidth + Margin * 2) * Pixels), height = Mathf.CeilToInt((GridHeight + Margin * 2) * Pixels);
        var atlas = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = name };
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.filterMode = FilterMode.Trilinear;
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++)
            {
                // Pixel centers are mapped back to grid units. Texture rows count up from the
                // bottom, so grid y is flipped to run downward from the top.
                var point = new Vector2((x + .5f) / Pixels - Margin, (GridHeight + Margin) - (y + .5f) / Pixels);
                float distance = float.MaxValue;
                foreach (var (from, to) in segments) {
                    distance = Mathf.Min(distance, Distance(point, from, to));
                }

                // Each ramp is one pixel wide. A pixel within Stroke of the nearest segment takes
                // the tint, one within Stroke plus Edge takes the dark edge color, and anything
                // farther is transparent.
                float core = Mathf.Clamp01((Stroke - distance) * Pixels + .5f), edge = Mathf.Clamp01((Stroke + Edge - distance) * Pixels + .5f);
                var color = Color.Lerp(EdgeColor, tint, core);
                color.a = edge;
                pixels[y * width + x] = color;
            }
        }

        atlas.SetPixels(pixels);
        // Rebuilds the mipmaps and drops the CPU-side pixel copy.
        atlas.Apply(true, true);
        Sprite sprite = Sprite.Create(atlas, new Rect(0, 0, width, height), new Vector2(.5f, .5f));
        sprite.name = name;
        return sprite;
    }

    private static float Distance(Vector2 point, Vector2 from, Vector2 to)
    {
        var along = to - from;
        float fraction = Mathf.Clamp01(Vector2.Dot(point - from, along) / along.sqrMagnitude);
        return Vector2.Distance(point, from + along * fraction);
    }

    [HarmonyPatch(typeof(API), nameof(API.ApplyMagicItemBackground))]
    private static class Slots
    {
        private static void Postfix(GameObject slotRoot, ItemDrop.ItemData? item, bool inventoryGrid)
        {
            if (!inventoryGrid || item == null || !slotRoot) {
                return;
            }

            Transform marker = slotRoot.transform.Find("setItem");
            Image? image = marker ? marker.GetComponent<Image>() : null;
            // The marker is reshaped only where EpicLoot enabled it, so items it does not mark
            // keep their marker hidden.
            if (image != null && image!.enabled) {
                Show(image, item, SlotRuneHeight, SlotGap);
            }
        }
    }

    [HarmonyPatch(typeof(ItemBackgroundHelper), nameof(ItemBackgroundHelper.UpdateIconSetMarker))]
    private static class Icons
    {
        private static void Postfix(Image icon, ItemDrop.ItemData? item)
        {
            if (!icon || item == null) {
                return;
            }

            // On icons the rune takes 0.55 of the icon's height and sits flush in the corner.
            Transform marker = icon.transform.Find("EL_SetItemMarker");
            if (marker && marker.gameObject.activeSelf) {
                Show(marker.GetComponent<Image>(), item, IconRuneHeight, IconGap);
            }
        }
    }
}
