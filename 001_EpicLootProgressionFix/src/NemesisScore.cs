/*
 * StarLevelSystem's Nemesis score. Only the setup its caller makes exists here; without the mod it
 * does nothing.
 */
using BepInEx.Logging;

namespace EpicLootProgressionFix;

internal static class NemesisScore
{
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!StarLevelSystem.Installed) return;
    }
}
