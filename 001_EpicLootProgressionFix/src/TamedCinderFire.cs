/*
 * Skips fire damage whenever the target is a tamed character.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

// Fire does not damage tamed creatures.
[HarmonyPatch(typeof(Fire), "DoDamage")]
internal static class TamedCinderFire
{
    private static bool Prefix(IDestructible toHit) => !(toHit is Character character && character.IsTamed());
}
