using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Count pieces over a longer horizontal reach.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.GetAllComfortPiecesInRadius))]
internal static class ComfortRadius
{
    private static void Prefix(ref float radius)
    {
        radius = Plugin.ComfortReach.Value;
    }
}
