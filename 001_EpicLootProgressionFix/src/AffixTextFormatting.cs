/*
 * Before EpicLoot formats an effect's display text, its float arguments are replaced by strings
 * rendered with each placeholder's format.
 */
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(EpicLoot.MagicItem), "FormatDisplayText")]
    internal static class AffixTextFormatting
    {
        private static void Prefix(string displayText, ref object[] args)
        {
            args = AffixDisplayValues.FormatArguments(displayText, args);
        }
    }
}
