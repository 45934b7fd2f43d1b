/*
 * A postfix on CreatureSpawner.Awake sets the respawn time to zero for qualifying spawners.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Creature spawners inside dungeon interiors respawn without delay.
    [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
    internal static class DungeonEnemyRespawns
    {
        [HarmonyPostfix]
        private static void OnLoad(CreatureSpawner __instance, ZNetView ___m_nview)
        {
            // Only networked spawners above a height of 3000 whose creature prefab has a BaseAI
            // are changed.
            if (!DungeonInteriors.Enabled || ___m_nview.GetZDO() == null
                || __instance.transform.position.y <= 3000f
                || __instance.m_creaturePrefab.GetComponent<BaseAI>() == null) return;
            __instance.m_respawnTimeMinuts = 0f;
        }
    }
}
