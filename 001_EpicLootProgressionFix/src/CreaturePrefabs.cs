/*
 * Classifies prefabs as creatures, caching answers per GameObject and per prefab hash so repeated
 * checks skip the recursive search.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreaturePrefabs
{
    private static readonly Dictionary<int, bool> Kinds = new();
    private static readonly Dictionary<GameObject, bool> PrefabKinds = new();

    internal static bool IsCreature(GameObject prefab)
    {
        if (prefab == null)
            return false;
        bool creature;
        if (!PrefabKinds.TryGetValue(prefab, out creature))
            PrefabKinds[prefab] = creature = IsCreature(prefab, new HashSet<GameObject>());
        return creature;
    }

    /// <summary>
    /// visited stops spawner cycles. Players and fish are never creatures and anything with BaseAI
    /// is; spawners and spawn areas count if any prefab they produce does.
    /// </summary>
    private static bool IsCreature(GameObject prefab, HashSet<GameObject> visited)
    {
        if (prefab == null || !visited.Add(prefab) ||
            prefab.GetComponent<Player>() != null || prefab.GetComponent<Fish>() != null)
            return false;
        if (prefab.GetComponent<BaseAI>() != null)
            return true;
        var spawner = prefab.GetComponent<CreatureSpawner>();
        if (spawner != null && IsCreature(spawner.m_creaturePrefab, visited))
            return true;
        var area = prefab.GetComponent<SpawnArea>();
        return area != null && area.m_prefabs.Any(entry => IsCreature(entry.m_prefab, visited));
    }

    internal static bool IsCreature(ZDO data)
    {
        if (ZNetScene.instance == null)
            return false;
        int hash = data.GetPrefab();
        bool creature;
        if (!Kinds.TryGetValue(hash, out creature))
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            // An unknown prefab is not cached, so a later call can still resolve it.
            if (prefab == null)
                return false;
            Kinds[hash] = creature = IsCreature(prefab);
        }
        return creature;
    }
}
