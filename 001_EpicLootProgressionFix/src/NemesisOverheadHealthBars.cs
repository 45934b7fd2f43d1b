/*
 * Overhead health bars of StarLevelSystem's Nemesis creatures. Only the setup its caller makes
 * exists here; without the mod it does nothing.
 */
namespace EpicLootProgressionFix;

internal static class NemesisOverheadHealthBars
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
    }
}
