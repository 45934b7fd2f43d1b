/*
 * On Awake, a CreatureSpawner has m_respawnTimeMinuts set to 0 when DungeonInteriors.Enabled is
 * set, its ZDO exists, it sits above y 3000 and it spawns a BaseAI creature.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Awake))]
internal static class DungeonEnemyRespawns
{
    [HarmonyPostfix]
    private static void OnLoad(CreatureSpawner __instance, ZNetView ___m_nview)
    {
        if (!DungeonInteriors.Enabled || ___m_nview.GetZDO() == null
            || __instance.transform.position.y <= 3000f
            || __instance.m_creaturePrefab.GetComponent<BaseAI>() == null)
            return;
        __instance.m_respawnTimeMinuts = 0f;
    }
}
