/*
 * Keeps health bars on boss bounty targets for clients with a HUD. Reinitializing a boss target
 * stops it hiding its boss HUD and adds an overhead bar, and the HUD visibility test then shows it
 * within boss distance.
 */
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Boss bounty targets keep a permanent bar.
[HarmonyPatch(typeof(BountyTarget), nameof(BountyTarget.Reinitialize))]
internal static class BountyHealthBars
{
    private static readonly AccessTools.FieldRef<EnemyHud, Vector3> ReferencePoint = AccessTools.FieldRefAccess<EnemyHud, Vector3>("m_refPoint");

    private static void Postfix(BountyTarget __instance)
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
            return;
        var character = __instance.GetComponent<Character>();
        if (!character.m_boss)
            return;
        character.m_dontHideBossHud = true;
        BossOverheadHealthBars.Add(character);
    }

    // Shown while in range.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    private static class InRange
    {
        private static void Postfix(EnemyHud __instance, Character c, ref bool __result)
        {
            // Acts only when the original test hid the bar.
            if (__result || !c.m_dontHideBossHud || !c.IsBoss() || FreshCreatureSpawns.Waiting(c)
                || !c.TryGetComponent<BountyTarget>(out _))
                return;
            float max = __instance.m_maxShowDistanceBoss;
            // Compares squared distances to avoid a square root.
            __result = (c.transform.position - ReferencePoint(__instance)).sqrMagnitude < max * max;
        }
    }
}
