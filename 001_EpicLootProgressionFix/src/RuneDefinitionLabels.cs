/*
 * After EpicLoot loads effect definitions, clears cached rune codes and notifies RuneStacks of the
 * change.
 */
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.Initialize))]
internal static class RuneDefinitionLabels
{
    private static void Postfix()
    {
        RuneIconLabels.ClearCodes();
        RuneStacks.DefinitionsChanged();
    }
}
