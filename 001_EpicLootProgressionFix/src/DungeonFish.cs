/*
 * Marks fish ZDOs with an origin and answers queries about that mark. A fish whose network view is
 * newly created, not restored from a stored ZDO, and sits above y 3000 is tagged Natural and gets
 * its spawn point recorded. A fish dropped by the peer that owns it is tagged Dropped.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DungeonFish
{
    internal const string OriginKey = "epicloot_progression_fish_origin";
    private const int Natural = 1;
    private const int Dropped = 2;

    internal static bool IsFish(ZDO data) => ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<Fish>();

    internal static bool BelongsTo(ZDO data, Vector2s zone) =>
        DungeonInteriors.Inside(data.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero), zone) && IsFish(data);

    /// <summary>
    /// True for anything at or below y 3000, anything not tagged Natural, or anything with a
    /// nonzero creator.
    /// </summary>
    internal static bool Preserve(ZDO data) =>
        data.GetPosition().y <= 3000f
        || data.GetInt(OriginKey) != Natural
        || data.GetLong(ZDOVars.s_creator) != 0L;

    /// <summary>
    /// GetInt yields 0 when the key was never set, so untagged fish count as ambiguous.
    /// </summary>
    internal static bool Ambiguous(ZDO data) => data.GetInt(OriginKey) == 0;

    internal static bool Supplies(ZDO data, HashSet<int> species)
    {
        // An empty set matches nothing, so the prefab lookup is skipped.
        if (species.Count == 0)
            return false;
        CreatureSpawner spawner = ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<CreatureSpawner>();
        return spawner && spawner.m_creaturePrefab
            && species.Contains(spawner.m_creaturePrefab.name.GetStableHashCode());
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    private static class Creation
    {
        /// <summary>
        /// __state is true only when Awake gets no init ZDO, meaning the object is new rather than
        /// loaded.
        /// </summary>
        private static void Prefix(out bool __state) => __state = !ZNetView.m_useInitZDO && ZNetView.m_initZDO == null;

        private static void Postfix(ZNetView __instance, bool __state)
        {
            if (!__state || !__instance.IsValid()
                || __instance.transform.position.y <= 3000f
                || !__instance.GetComponent<Fish>())
                return;
            ZDO data = __instance.GetZDO();
            data.Set(OriginKey, Natural);
            data.Set(ZDOVars.s_spawnPoint, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.onDrop))]
    private static class PlayerDrop
    {
        private static void Postfix(Fish __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(OriginKey, Dropped);
        }
    }
}
