/*
 * Draws a rune's code on its icon wherever runes are shown: the initials of its single
 * enchantment, in the rune's rarity colour when tinted, with the stack count below it where the
 * slot's own count label is hidden. The badge is a text cloned from the font template and kept on
 * the icon; the font template is the inventory's own count label. Codes are cached by effect type
 * until the effect definitions load again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class RuneIconLabels
{
    private static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
    private static readonly Regex Initials = new Regex(@"\b\p{L}");

    /// <summary>
    /// The first inventory count label drawn; null until an inventory grid has been drawn.
    /// </summary>
    internal static TMP_Text FontTemplate { get; private set; }

    internal static void ClearCodes() => Codes.Clear();

    internal static RuneIconBadge Draw(Image icon, ItemDrop.ItemData item, TMP_Text font, TMP_Text amount = null, int? count = null,
        bool applyRuneTint = false, bool showCount = false, bool overlay = false) =>
        icon == null ? null : Draw(icon, icon.GetComponent<RuneIconBadge>(), item, font, amount, count, applyRuneTint, showCount, overlay);

    /// <summary>
    /// Returns the icon's badge, made on first use. Items other than single-enchantment runes hide
    /// it. With showCount the count (the item's stack unless given) moves from amount into the
    /// badge; overlay puts the badge over the icon's lower half instead of beside it.
    /// </summary>
    internal static RuneIconBadge Draw(Image icon, RuneIconBadge badge, ItemDrop.ItemData item, TMP_Text font, TMP_Text amount, int? count,
        bool applyRuneTint, bool showCount, bool overlay)
    {
        if (FontTemplate == null && amount != null && amount == font) FontTemplate = font;
        MagicItemEffect effect = RuneNames.Effect(item);
        string code = effect == null ? "" : Code(effect);
        if (code.Length == 0 || font == null)
        {
            if (badge != null) badge.Label.gameObject.SetActive(false);
            return badge;
        }
        if (badge == null) badge = RuneIconBadge.Add(icon, font);
        int stack = count ?? item.m_stack;
        if (showCount && amount != null) amount.enabled = false;
        badge.Show((applyRuneTint ? "<color=" + item.GetMagicItem().GetColorString() + ">" + code + "</color>" : code)
            + (showCount && stack > 1 ? "\n" + stack : ""), overlay);
        return badge;
    }

    // "Rune: +10% Physical Damage" gives "PD"; at most three letters.
    private static string Code(MagicItemEffect effect)
    {
        if (Codes.TryGetValue(effect.EffectType, out string code)) return code;
        string name = RuneNames.Name(effect);
        code = name == null ? "" : string.Concat(Initials.Matches(name.Substring("Rune: ".Length)).Cast<Match>().Take(3).Select(letter => letter.Value.ToUpperInvariant()));
        return Codes[effect.EffectType] = code;
    }
}

/// <summary>
/// The code label kept on a rune icon.
/// </summary>
internal sealed class RuneIconBadge : MonoBehaviour
{
    internal TMP_Text Label;

    internal static RuneIconBadge Add(Image icon, TMP_Text font)
    {
        RuneIconBadge badge = icon.gameObject.AddComponent<RuneIconBadge>();
        badge.Label = Instantiate(font, icon.transform);
        badge.Label.name = "valheim.epiclootprogressionfix.rune-code";
        badge.Label.raycastTarget = false;
        badge.Label.enableAutoSizing = false;
        badge.Label.fontSize = 12;
        badge.Label.color = Color.white;
        badge.Label.textWrappingMode = TextWrappingModes.NoWrap;
        badge.Label.overflowMode = TextOverflowModes.Overflow;
        return badge;
    }

    internal void Show(string text, bool overlay)
    {
        RectTransform rect = Label.rectTransform;
        rect.localScale = Vector3.one;
        // Over the icon's lower half, or in a strip to the right of the icon.
        rect.anchorMin = overlay ? Vector2.zero : new Vector2(1, 0);
        rect.anchorMax = overlay ? new Vector2(1, 0.5f) : new Vector2(1, 1);
        rect.pivot = overlay ? new Vector2(0.5f, 0) : new Vector2(0, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = overlay ? Vector2.zero : new Vector2(24, 0);
        Label.alignment = overlay ? TextAlignmentOptions.Bottom : TextAlignmentOptions.MidlineLeft;
        Label.text = text;
        Label.enabled = true;
        Label.gameObject.SetActive(true);
    }
}
