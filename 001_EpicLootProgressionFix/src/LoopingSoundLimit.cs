/*
 * Keeps a sound effect from being registered twice as looping. A prefix on
 * AudioMan.RegisterLoopingSound checks the manager's private looping list and skips the original
 * when the effect is already in that list.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Structural safeguard: compare references, since ZSFX keeps no index and
// equality between two ZSFX instances is not syntactic.
internal static class LoopingSoundLimit
{
    private static readonly AccessTools.FieldRef<AudioMan, List<ZSFX>> looping =
        AccessTools.FieldRefAccess<AudioMan, List<ZSFX>>("m_loopingSfx");

    internal static void Initialize(IntegrationPatches patches) => patches.Patch(
        AccessTools.Method(typeof(AudioMan), nameof(AudioMan.RegisterLoopingSound)),
        new HarmonyMethod(typeof(LoopingSoundLimit),
            nameof(Prefix)), null, null, null, null);

    private static bool Prefix(AudioMan __instance, ZSFX sfx) =>
        !looping(__instance).Contains(sfx);
}
