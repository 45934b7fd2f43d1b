/*
 * Classifies prefabs as creatures by following CreatureSpawner and SpawnArea references down to a
 * prefab with BaseAI. A visited set stops cycles between spawners, and the ZDO overload caches
 * each prefab hash's answer in Kinds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

// A prefab is a creature when it has BaseAI, or when it is a CreatureSpawner or SpawnArea that spawns one.
// Players and fish are never creatures.
internal static class CreaturePrefabs
{
    /// <summary>
    /// Cache from prefab hash to creature flag; entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, bool> Kinds = new();

    internal static bool IsCreature(GameObject prefab) => IsCreature(prefab, []);

    private static bool IsCreature(GameObject prefab, HashSet<GameObject> visited)
    {
        // A prefab seen before in this walk returns false, so spawners that reference each other
        // cannot recurse forever.
        if (prefab == null || !visited.Add(prefab) || prefab.GetComponent<Player>() != null || prefab.GetComponent<Fish>() != null)
            return false;
        if (prefab.GetComponent<BaseAI>() != null)
            return true;
        CreatureSpawner creatureSpawner = prefab.GetComponent<CreatureSpawner>();
        if (creatureSpawner != null && IsCreature(creatureSpawner.m_creaturePrefab, visited))
            return true;
        SpawnArea spawnArea = prefab.GetComponent<SpawnArea>();
        if (spawnArea == null)
            return false;
        return spawnArea.m_prefabs.Any(entry => IsCreature(entry.m_prefab, visited));
    }

    internal static bool IsCreature(ZDO data)
    {
        if (ZNetScene.instance == null)
            return false;
        int prefab = data.GetPrefab();
        if (!Kinds.TryGetValue(prefab, out bool creature))
        {
            GameObject? template = ZNetScene.instance.GetPrefab(prefab);
            // Unknown prefabs return false without caching, so a later lookup tries again.
            if (template == null)
                return false;
            Kinds[prefab] = creature = IsCreature(template);
        }
        return creature;
    }
}
