/*
 * Replaces EpicLoot's generic effect text so a value range shows each display argument computed
 * from the range's own numbers, and rewrites applied-effect descriptions with AffixDisplayValues'
 * number format.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using System.Linq;

using System.Text.RegularExpressions;

using EpicLoot;

using EpicLoot.Crafting;

using EpicLoot.CraftingV2;

using HarmonyLib;



namespace EpicLootProgressionFix;



[HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetEffectTextGeneric))]

internal static class AppliedAffixPreview

{

    private static readonly Func<string, float, object[]> DisplayArguments = AccessTools.MethodDelegate<Func<string, float, object[]>>(AccessTools.Method(typeof(MagicItem), "GetDisplayArgs"));

    private static readonly Func<string, object[], string> FormatText = AccessTools.MethodDelegate<Func<string, object[], string>>(AccessTools.Method(typeof(MagicItem), "FormatDisplayText"));



    private static bool Prefix(MagicItemEffectDefinition effectDef, ref string valueToken, ref string __result)

    {

        var numbers = AffixDisplayValues.Numbers.

            Matches(valueToken).

            Cast<Match>().

            ToList();

        var values = new List<float>();

        foreach (var match in numbers)

        {

            if (float.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))

            {

                values.Add(parsed);

            }

        }



        // When any number fails to parse, Generic reformats the token and the original method
        // runs.
        if (values.Count == 0 || values.Count != numbers.Count)

        {

            valueToken = AffixDisplayValues.Generic(effectDef.Type, valueToken);

            return true;

        }

        // Arguments computed at 1, at 2 and at each parsed value reveal which arguments depend on
        // the value.
        var lowerArguments = DisplayArguments(effectDef.Type, 1f);

        var upperArguments = DisplayArguments(effectDef.Type, 2f);

        var perValue = values.Select(value => DisplayArguments(effectDef.Type, value)).ToList();

        var result = new object[lowerArguments.Length];

        var template = valueToken;

        for (var i = 0; i < result.Length; ++i)

        {

            // An argument keeps its value-1 form if some per-value result lacks it, or if it is
            // equal at 1, at 2 and at every parsed value.
            if (perValue.Any(shown => i >= shown.Length) || i < upperArguments.Length && Equals(lowerArguments[i], upperArguments[i]) && perValue.All(shown => Equals(shown[i], lowerArguments[i])))

            {

                result[i] = lowerArguments[i];

                continue;

            }



            var next = 0;

            // Each number in the token is replaced in order by that value's argument i; for "5-10"
            // and an argument of half the value, this gives "2.5-5".
            result[i] = AffixDisplayValues.Numbers.Replace(template, match => AffixDisplayValues.Format(perValue[next++][i], null, CultureInfo.CurrentCulture));

        }

        // FormatDisplayText still goes through AffixTextFormatting's prefix; returning false skips
        // the original.
        __result = FormatText(effectDef.DisplayText, result);

        return false;

    }

}

[HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetEffectDescription))]
internal
static class AppliedAffixDescription
{
    /// <summary>
    /// Swaps the yellow value formatted with "0.#" for Number's form, so 1.26 shown as "1.3"
    /// becomes "1.26". Text without that exact match is left unchanged.
    /// </summary>
    private static
    void Postfix(MagicItemEffectDefinition effectDef, float value, ref string __result) => __result = __result.Replace(
        "<b><color=yellow>" + value.ToString("0.#", CultureInfo.CurrentCulture) + "</color></b>",
        "<b><color=yellow>" + AffixDisplayValues.Number(effectDef.Type, value) + "</color></b>");
}
