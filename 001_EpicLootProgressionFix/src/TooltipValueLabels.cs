/*
 * Rewrites the finished item tooltip after other patches have added their text. It renames the
 * total label, then finds the first damage or armour line, picks a caption from the item's type,
 * and inserts the caption as a grey line above that line.
 */
using System.Text.RegularExpressions;
using EpicLoot;
using HarmonyLib;
using static ItemDrop;
using static ItemDrop.ItemData;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip),
    new[] { typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class TooltipValueLabels
{
    // Matches the line break before the first damage or armour token, so Match.Index points just
    // before that line; the optional \r covers CRLF text.
    private static readonly Regex FirstValue = new("\\r?\\n\\$(?:" +
        "inventory_(?:damage|blunt|slash|pierce|fire|frost|lightning|poison|spirit)|" +
        "item_(?:armor|blockarmor)):", RegexOptions.Compiled);

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemData item, ref string __result)
    {
        if (item == null || item.IsUnidentified() || string.IsNullOrEmpty(__result)) return;
        __result = __result.Replace("$item_total:", "Equipped total:");

        var first = FirstValue.Match(__result);
        if (!first.Success) return;
        string text;
        var type = item.m_shared.m_itemType;
        if (type == ItemType.Ammo)
            text = "Ammunition values without a weapon";
        else if (type == ItemType.AmmoNonEquipable)
            text = "Ammunition item values";
        else if (type == ItemType.Shield)
            text = "Defence if equipped with your current gear";
        else if (item.IsWeapon())
            text = string.IsNullOrEmpty(item.m_shared.m_ammoType)
                ? "Weapon values if equipped; before attack modifiers"
                : "Weapon contribution before ammunition and attack modifiers";
        else if (type is ItemType.Chest or ItemType.Legs or ItemType.Helmet or ItemType.Shoulder
            && first.Value.EndsWith("$item_armor:", System.StringComparison.Ordinal))
            text = item.m_equipped ? "Equipped item values" : "Item values before equipped bonuses";
        else
            return;

        // The caption starts with its own newline and goes before the matched break, so it sits on
        // a separate line above the value.
        __result = __result.Insert(first.Index,
            "\n<color=#b0b0b0>" + text + "</color>");
    }
}
