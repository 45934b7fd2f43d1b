/*
 * Runs after SetItem has filled a list row and strips a leading "Rune: " from the label, but only
 * when the row's item is a rune.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// On the enchanting table every rune stack is named "Rune: Name", which is noise when the list
/// groups them under their effect. Remove the prefix from rune results only.
/// </summary>
[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.SetItem))]
internal static class EnchantingListNames
{
    /// <summary>
    /// Group 1 captures a run of leading rich-text tags. Replacing with $1 keeps those tags and
    /// drops only the prefix, at most once.
    /// </summary>
    static readonly Regex Prefix = new("^((?:<[^>]*>)*)Rune: ");

    [HarmonyPriority(Priority.First)]
    static void Postfix(MultiSelectItemListElement __instance)
    {
        var text = __instance.ItemName;
        if (text == null || !RuneStacks.IsRune(__instance.GetListElement()?.GetItem()) ||
                !Prefix.IsMatch(text.text)) return;
        text.text = Prefix.Replace(text.text, "$1", 1);
        Localization.instance.RemoveTextFromCache(text);
    }
}
