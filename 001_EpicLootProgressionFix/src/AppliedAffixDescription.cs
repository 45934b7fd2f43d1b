/*
 * Reformats the highlighted value in an effect description, so drop counts show as whole numbers.
 */
using HarmonyLib;
using System.Globalization;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(EpicLoot.MagicItem), "GetEffectDescription")]
    internal static class AppliedAffixDescription
    {
        private static void Postfix(EpicLoot.MagicItemEffectDefinition effectDef, float value, ref string __result)
        {
            // Only an exact match of the one-decimal rendering is replaced; for example, a mining
            // drop value of 2.5 shown as "2.5" becomes "2".
            __result = __result.Replace(
                "<b><color=yellow>" + value.ToString("0.#", CultureInfo.CurrentCulture) + "</color></b>",
                "<b><color=yellow>" + AffixDisplayValues.Number(effectDef.Type, value) + "</color></b>");
        }
    }
}
