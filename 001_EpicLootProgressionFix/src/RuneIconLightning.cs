/*
 * Replaces rune icons with PNG files kept beside the plugin, caching each result by the original
 * sprite.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
internal static class RuneIconLightning
{
    /// <summary>
    /// Failed loads map to the original sprite, so each file is tried only once.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> Icons = new Dictionary<Sprite, Sprite>();

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        // A Null graphics device has no GPU for textures, so the original icon is kept.
        if (!RuneStacks.IsRune(__instance) || __result == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        if (Icons.TryGetValue(__result, out Sprite icon)) __result = icon;
        else __result = Icons[__result] = Load(__result) ?? __result;
    }

    private static Sprite Load(Sprite original)
    {
        // A sprite named Foo_Bar loads rune-icons/foo-bar.png.
        string name = original.name.ToLowerInvariant().Replace('_', '-');
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "rune-icons", name + ".png");
        Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + "-40-percent-lightning", filterMode = original.texture.filterMode, wrapMode = TextureWrapMode.Clamp };
        if (!File.Exists(path) || !icon.LoadImage(File.ReadAllBytes(path), true))
        {
            Object.Destroy(icon);
            Debug.LogWarning("Progression Fix: no readable rune icon at " + path + "; keeping EpicLoot's icon.");
            return null;
        }
        // The pivot is converted from pixels to fractions: (32,32) in a 64x64 rect gives
        // (0.5,0.5), so a larger image keeps the same relative pivot.
        Sprite sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height), original.pixelsPerUnit, 0, SpriteMeshType.FullRect, original.border);
        sprite.name = icon.name;
        return sprite;
    }
}
