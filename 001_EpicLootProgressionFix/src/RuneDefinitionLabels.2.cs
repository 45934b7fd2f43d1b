using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Cached rune codes are rebuilt whenever the effect definitions are initialized.
[HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.Initialize))]
internal static class RuneDefinitionLabels
{
    static void Postfix()
    {
        RuneIconLabels.ClearCodes();
        RuneStacks.DefinitionsChanged();
    }
}
