/*
 * Replaces EpicLoot's generic effect text for a value token, such as a range, by running each
 * number in the token through the effect's display-value builder. Argument slots that do not
 * change with the value keep their value at 1. Value-dependent slots become the token with each
 * number swapped for that slot's converted value. A token with no numbers, or with any number that
 * fails to parse, is only reformatted, and then the original method runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(EpicLoot.MagicItem), "GetEffectTextGeneric")]
    internal static class AppliedAffixPreview
    {
        private static readonly Func<string, float, object[]> DisplayArguments =
            AccessTools.MethodDelegate<Func<string, float, object[]>>(AccessTools.Method(typeof(EpicLoot.MagicItem), "GetDisplayArgs"));
        private static readonly Func<string, object[], string> FormatText =
            AccessTools.MethodDelegate<Func<string, object[], string>>(AccessTools.Method(typeof(EpicLoot.MagicItem), "FormatDisplayText"));

        private static bool Prefix(EpicLoot.MagicItemEffectDefinition effectDef, ref string valueToken, ref string __result)
        {
            List<Match> matches = AffixDisplayValues.Numbers.Matches(valueToken).Cast<Match>().ToList();
            var values = new List<float>();
            foreach (Match match in matches)
                if (float.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    values.Add(parsed);
            if (values.Count == 0 || values.Count != matches.Count)
            {
                valueToken = AffixDisplayValues.Generic(effectDef.Type, valueToken);
                return true;
            }
            object[] atOne = DisplayArguments(effectDef.Type, 1f);
            object[] atTwo = DisplayArguments(effectDef.Type, 2f);
            List<object[]> perValue = values.Select(value => DisplayArguments(effectDef.Type, value)).ToList();
            var shown = new object[atOne.Length];
            string token = valueToken;
            for (int i = 0; i < shown.Length; i++)
            {
                // A slot counts as constant when values 1 and 2 and each number in the token give
                // equal results, or when some per-value result lacks it. For a drop-count effect
                // and the token "1.5-3.2", slot 0 is 1 at one and 2 at two, so it is rebuilt as
                // "1-3"; a skill conversion that truncates 1 and 2 to 0 is rebuilt as well.
                if (perValue.Any(arguments => i >= arguments.Length) || i < atTwo.Length && Equals(atOne[i], atTwo[i]) && perValue.All(arguments => Equals(arguments[i], atOne[i])))
                {
                    shown[i] = atOne[i];
                }
                else
                {
                    int next = 0;
                    // next walks the matches in order, and the same regex produced exactly one
                    // parsed value per match, so perValue[next] stays in range.
                    shown[i] = AffixDisplayValues.Numbers.Replace(token, match =>
                        AffixDisplayValues.Format(perValue[next++][i], null, CultureInfo.CurrentCulture));
                }
            }
            __result = FormatText(effectDef.DisplayText, shown);
            return false;
        }
    }
}
