/*
 * Reads the bounty markers EpicLoot keeps on a creature's ZDO: a bounty id without the add flag
 * marks a main target, and the stored package decodes into its BountyInfo.
 */
using EpicLoot.Adventure;

namespace EpicLootProgressionFix;

internal static class BountyCreature
{
    internal static readonly int IdKey = "BountyID".GetStableHashCode();
    internal static readonly int DataKey = "BountyData".GetStableHashCode();
    internal static readonly int IsAddKey = "IsAdd".GetStableHashCode();

    internal static bool IsMainTarget(ZDO zdo) =>
        zdo.GetString(IdKey).Length > 0 && !zdo.GetBool(IsAddKey);

    internal static bool TryRead(ZDO zdo, out BountyInfo bounty)
    {
        bounty = null;
        string package = zdo.GetString(DataKey);
        // A missing or unreadable package yields false, with bounty left null.
        if (package.Length == 0)
            return false;
        try {
            bounty = BountyInfo.FromPackage(new ZPackage(package));
        } catch (System.Exception) {
            return false;
        }
        return true;
    }
}
