/*
 * Decides whether a networked creature record is a bounty's main target and restores the bounty
 * saved on it, so every caller reads these keys the same way.
 */
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // One shared parse keeps every bounty aspect aimed at the same target.
    static class BountyCreature
    {
        internal static readonly int IdKey = "BountyID".GetStableHashCode();
        internal static readonly int DataKey = "BountyData".GetStableHashCode();
        internal static readonly int IsAddKey = "IsAdd".GetStableHashCode();

        internal static bool IsMainTarget(ZDO zdo)
        {
            // An empty bounty ID means no bounty, and a record flagged IsAdd is excluded even when
            // it carries an ID.
            return zdo.GetString(IdKey, "").Length > 0 && !zdo.GetBool(IsAddKey, false);
        }

        internal static bool TryRead(ZDO zdo, out BountyInfo bounty)
        {
            bounty = null;
            string saved = zdo.GetString(DataKey, "");
            if (saved.Length == 0) return false;
            // Any exception while parsing returns false with bounty left null, so callers never
            // receive a half-read object.
            try { bounty = BountyInfo.FromPackage(new ZPackage(saved)); }
            catch (System.Exception) { return false; }
            return true;
        }
    }
}
