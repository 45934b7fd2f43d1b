/*
 * Swaps the icon of rune items for a PNG from a "rune-icons" folder beside the plugin assembly,
 * named from the source sprite. The postfix runs at lowest priority, and each source sprite is
 * resolved once: later calls reuse the stored result, and a failed load stores the original so the
 * file isn't probed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

// Runes are shown with a pre-rendered icon from the "rune-icons" folder next to the plugin.
// The replacement is display-only and cached per source sprite.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
internal static class RuneIconLightning
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        // A null graphics device, as in batch-mode runs, cannot upload textures, so the icon is
        // left unchanged.
        if (!RuneStacks.IsRune(__instance) || __result == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;

        if (Icons.TryGetValue(__result, out Sprite icon))
        {
            __result = icon;
            return;
        }

        icon = Load(__result) ?? __result;
        Icons.Add(__result, icon);
        __result = icon;
    }

    private static Sprite Load(Sprite original)
    {
        // A sprite named "Rune_Fire" looks for "rune-fire.png".
        var code = original.name.ToLowerInvariant().Replace('_', '-');
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "rune-icons", code + ".png");
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = code + "-40-percent-lightning", filterMode = original.texture.filterMode, wrapMode = TextureWrapMode.Clamp };
        if (!File.Exists(path) || !texture.LoadImage(File.ReadAllBytes(path), true))
        {
            Object.Destroy(texture);
            Debug.LogWarning("Progression Fix: no readable rune icon at " + path + "; keeping EpicLoot's icon.");
            return null;
        }
        // Sprite.Create expects a normalized pivot, so a pixel pivot of (32,32) on a 64×64 rect
        // becomes (0.5,0.5).
        var pivot = new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height);
        var copy = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), pivot, original.pixelsPerUnit, 0, SpriteMeshType.FullRect, original.border);
        copy.name = texture.name;
        return copy;
    }

    private static readonly Dictionary<Sprite, Sprite> Icons = new();
}
