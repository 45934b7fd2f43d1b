/*
 * Moves ordinary creature spawns to the configured spawn radii by replacing the spawner list
 * passed to SpawnSystem.UpdateSpawnList. Matching entries are cloned with the new radii into a
 * copy of the list, so the original entries are never edited. Event spawners and lists with no
 * match pass through unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Non-event creature spawns with the default 40 or 50 to 80 m radius use the configured creature spawn radius;
// other radii are unchanged.
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
internal static class OrdinaryCreatureSpawns
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
    {
        if (eventSpawners)
            return;

        List<SpawnSystem.SpawnData>? requests = null;
        for (int i = 0; i < spawners.Count; i++)
        {
            SpawnSystem.SpawnData request = spawners[i];
            // Non-positive radii count as the defaults: 0 and 0 become 40 to 80 and match; 50 to
            // 100 does not.
            float minimum = request.m_spawnRadiusMin > 0f ? request.m_spawnRadiusMin : 40f;
            float maximum = request.m_spawnRadiusMax > 0f ? request.m_spawnRadiusMax : 80f;
            // The minimum must be 40 or 50, the maximum 80, and the prefab a creature.
            if (minimum != 40f && minimum != 50f || maximum != 80f || !CreaturePrefabs.IsCreature(request.m_prefab))
                continue;

            // The list is copied only at the first match, so lists without one keep their original
            // reference.
            requests ??= new List<SpawnSystem.SpawnData>(spawners);
            // Cloning leaves the shared SpawnData untouched for later calls.
            SpawnSystem.SpawnData adjusted = request.Clone();
            adjusted.m_spawnRadiusMin = Plugin.CreatureSpawnMinimum.Value;
            adjusted.m_spawnRadiusMax = Plugin.CreatureSpawnMaximum.Value;
            requests[i] = adjusted;
        }
        if (requests is not null)
            spawners = requests;
    }
}
