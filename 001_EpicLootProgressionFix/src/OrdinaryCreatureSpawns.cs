/*
 * Retunes world spawn entries before SpawnSystem.UpdateSpawnList uses them, and leaves event spawn
 * lists alone. Ordinary creatures on default radii get the configured radii. The Jotun patrols,
 * Unbjorn and GoblinBrute entries get new chances, and GoblinBrute also spawns at night on a long
 * interval. Boss-unlocked Meadows entries are disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
internal static class OrdinaryCreatureSpawns
{
    private const float VileChance = 20f;
    private const float BerserkerChance = 5f;
    internal const float BerserkerInterval = 4000f;

    internal static bool Berserker(SpawnSystem.SpawnData entry) =>
        entry.m_prefab && entry.m_name == "GoblinBrute" &&
        entry.m_prefab.name == "GoblinBrute";

    internal static bool BossUnlockedEarlyBiomes(SpawnSystem.SpawnData entry) =>
        entry.m_requiredGlobalKey != null && entry.m_requiredGlobalKey.StartsWith(
            "defeated_", StringComparison.Ordinal) &&
        (entry.m_biome & Heightmap.Biome.Meadows) != 0 && entry.m_prefab &&
        entry.m_prefab.GetComponent<MonsterAI>();

    [HarmonyPriority(Priority.First)]
    private static void Prefix(ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
    {
        if (eventSpawners)
            return;
        List<SpawnSystem.SpawnData> adjusted = null;
        for (int i = 0; i < spawners.Count; i++)
        {
            var entry = spawners[i];
            // Zero radii mean the defaults 40 and 80. Only creatures with min 40 or 50 and max 80
            // get the configured radii.
            float minimum = entry.m_spawnRadiusMin > 0f ? entry.m_spawnRadiusMin : 40f;
            float maximum = entry.m_spawnRadiusMax > 0f ? entry.m_spawnRadiusMax : 80f;
            bool creature = (minimum == 40f || minimum == 50f) && maximum == 80f &&
                            CreaturePrefabs.IsCreature(entry.m_prefab);
            bool jotunHunter = entry.m_prefab &&
                               (entry.m_name == "Jotun Witch Patrol" &&
                                entry.m_prefab.name == "JotunWitch" ||
                                entry.m_name == "Jotun Melee Patrol" &&
                                entry.m_prefab.name == "JotunWarrior");
            bool vileTick = entry.m_prefab && entry.m_name == "Unbjorn" &&
                            entry.m_prefab.name == "Unbjorn";
            bool berserker = Berserker(entry);
            // Enabled Meadows entries gated by a defeated_ key for a MonsterAI prefab are
            // disabled.
            bool earlyBossUnavailable = entry.m_enabled && BossUnlockedEarlyBiomes(entry);
            if (!creature && !jotunHunter && !vileTick && !berserker && !earlyBossUnavailable)
                continue;
            // Copy-on-write: the list is copied on the first change only. Each changed entry is a
            // Clone placed in the copy, leaving the caller's list untouched.
            adjusted ??= new List<SpawnSystem.SpawnData>(spawners);
            var changed = entry.Clone();
            if (earlyBossUnavailable)
                changed.m_enabled = false;
            if (creature)
            {
                changed.m_spawnRadiusMin = Plugin.CreatureSpawnMinimum.Value;
                changed.m_spawnRadiusMax = Plugin.CreatureSpawnMaximum.Value;
            }
            if (jotunHunter)
            {
                changed.m_spawnChance = 15f;
                changed.m_huntPlayer = true;
            }
            if (vileTick)
                changed.m_spawnChance = VileChance;
            if (berserker)
            {
                changed.m_spawnAtNight = true;
                changed.m_spawnInterval = BerserkerInterval;
                changed.m_spawnChance = BerserkerChance;
            }
            adjusted[i] = changed;
        }
        // Reassigning the ref parameter makes the native method use the adjusted list.
        if (adjusted != null)
            spawners = adjusted;
    }
}
