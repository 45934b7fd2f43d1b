/*
 * Gives boss creatures a star level that grows with the boss kills of the player who summoned
 * them, when StarLevelSystem is installed. The local player copies boss kill counts from the
 * profile into their own ZDO on spawn and after each kill, so any peer can read them. When an
 * offering bowl starts a delayed boss spawn, the sender is remembered for that bowl, held in
 * spawningFor while the spawn runs, and written to the new boss's ZDO. The level roll then reads
 * that summoner's kills, or the nearest player's, and draws stars from a range around a kill-based
 * midpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BossStars
{
    /// <summary>
    /// Stars start at BaseStars and rise by one for every KillsPerStar kills; Spread is the widest
    /// step either side of that midpoint.
    /// </summary>
    internal const int BaseStars = 4,
                       KillsPerStar = 10,
                       Spread = 2;

    internal const int MaxStars = 200;

    /// <summary>
    /// Maps the prefab of a spawned boss to the prefab name its kills are counted under, so
    /// FrozenKing counts toward FrozenKing_p3.
    /// </summary>
    private static readonly Dictionary<string, string> Bosses = new()
    {
        ["Eikthyr"] = "Eikthyr",
        ["gd_king"] = "gd_king",
        ["Bonemass"] = "Bonemass",
        ["Dragon"] = "Dragon",
        ["GoblinKing"] = "GoblinKing",
        ["SeekerQueen"] = "SeekerQueen",
        ["Fader"] = "Fader",
        ["FrozenKing"] = "FrozenKing_p3"
    };

    /// <summary>
    /// Prefabs whose level cap is raised: every key above, plus FrozenKing_p3, which appears only
    /// as a value.
    /// </summary>
    private static readonly HashSet<string> Capped = new(Bosses.Keys) { "FrozenKing_p3" };

    internal static readonly string KillsKey =
        "valheim.epiclootprogressionfix.boss-kills.";
    internal static readonly string SummonerKey =
        "valheim.epiclootprogressionfix.boss-summoner";

    /// <summary>
    /// Weak keys let an entry go once its bowl is collected; each value is a boxed sender id.
    /// </summary>
    private static readonly ConditionalWeakTable<OfferingBowl, object> Summoners = new();
    /// <summary>
    /// Summoner of the DelayedSpawnBoss call in progress, or 0 outside one.
    /// </summary>
    private static long spawningFor;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed)
            return;

        Type level = StarLevelSystem.Assembly.GetType(
            "StarLevelSystem.modules.LevelSystem.LevelSelection", true);
        Type creature = StarLevelSystem.Assembly.GetType(
            "StarLevelSystem.common.DataObjects+CreatureSpecificSetting", true);
        Type bio = StarLevelSystem.Assembly.GetType(
            "StarLevelSystem.common.DataObjects+BiomeSpecificSetting", true);

        var roll = AccessTools.Method(level, "DetermineLevel",
            new[] { typeof(Character), typeof(ZDO), creature, bio, typeof(Heightmap.Biome),
                    typeof(int), typeof(bool) });
        var cap = AccessTools.Method(level, "GetMaxCreatureLevel");

        // Types and methods are found by name, so a changed signature or return type throws at
        // load instead of patching the wrong method.
        if (roll?.ReturnType != typeof(int)
            || cap?.ReturnType != typeof(int)
            || cap.GetParameters().FirstOrDefault()?.ParameterType != typeof(Character))
            throw new InvalidOperationException(
                "StarLevelSystem's level selection changed.");

        harmony.Patch(roll, new HarmonyMethod(typeof(BossStars), nameof(BeforeLevel)),
            new HarmonyMethod(typeof(BossStars), nameof(RollLevel)));
        harmony.Patch(cap, null, new HarmonyMethod(typeof(BossStars), nameof(RaiseCap)));
    }

    /// <summary>
    /// Example: 0 kills give midpoint 4 and spread 0, so (4, 4); 15 kills give midpoint 5 and
    /// spread 1, so (4, 6); 25 kills give midpoint 6 and spread 2, so (4, 8). The spread is clipped
    /// so the range never falls below BaseStars or passes MaxStars.
    /// </summary>
    internal static (int Min, int Max) Range(int kills)
    {
        int midpoint = Mathf.Min(BaseStars + Mathf.Max(0, kills) / KillsPerStar, MaxStars);
        int spread = Mathf.Min(Spread, Mathf.Min(midpoint - BaseStars, MaxStars - midpoint));
        return (midpoint - spread, midpoint + spread);
    }

    private static bool IsBoss(Character character, out string killedAs)
    {
        killedAs = null;
        return character && Bosses.TryGetValue(Utils.GetPrefabName(character.gameObject), out killedAs);
    }

    private static void BeforeLevel(Character __0, ZDO __1, int __5, bool __6, out bool __state)
    {
        // Captured before the original runs: true only when the bool argument is set, the int
        // argument is zero or less, the ZDO has no stored level yet, and the creature is a boss.
        __state = __6 && __5 <= 0 && __1 != null
                  && __1.GetInt(ZDOVars.s_level, 0) <= 0
                  && IsBoss(__0, out _);
    }

    private static void RollLevel(Character __0, ZDO __1, ref int __result, bool __state)
    {
        if (!__state || !IsBoss(__0, out string bar))
            return;

        var (min, max) = Range(KillsOf(__0, __1, bar));
        // Integer Random.Range excludes its upper bound, hence max + 1; the added 1 turns stars
        // into a level, so 4 stars become level 5.
        __result = UnityEngine.Random.Range(min, max + 1) + 1;
        // Storing the level makes later calls for this ZDO fail the stored-level test in
        // BeforeLevel, so the roll is kept.
        __1.Set(ZDOVars.s_level, __result);
    }

    private static void RaiseCap(Character __0, ref int __result)
    {
        // Lifts the cap to at least MaxStars + 1, the highest level RollLevel can return.
        if (__0 && Capped.Contains(Utils.GetPrefabName(__0.gameObject)))
            __result = Mathf.Max(__result, MaxStars + 1);
    }

    // Prefer the summoner; fall back to the nearest player.
    private static int KillsOf(Character boss, ZDO data, string killedAs)
    {
        // When the ZDO has no summoner yet, the id of a spawn in progress is used.
        long summoner = data.GetLong(SummonerKey, spawningFor);
        var live = Player.GetAllPlayers().Where(player =>
            player && player.GetComponent<ZNetView>()?.GetZDO() != null).ToList();

        var player = live.FirstOrDefault(player =>
                         summoner != 0 && player.GetComponent<ZNetView>().GetZDO()
                             .GetOwner() == summoner)
                     ?? live.OrderBy(player => Vector3.Distance(
                             player.transform.position,
                             boss.transform.position))
                         .FirstOrDefault();

        // Returns 0 when no live player exists.
        return player ? player.GetComponent<ZNetView>().GetZDO().GetInt(KillsKey + killedAs) : 0;
    }

    internal static void Publish()
    {
        Player player = Player.m_localPlayer;
        ZDO data = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
        if (data == null || Game.instance == null || ZNetScene.instance == null)
            return;

        // Kill counts are keyed by the character's m_name and stored as floats, so each boss
        // prefab is resolved to its m_name and the count is floored.
        var kills = Game.instance.GetPlayerProfile().m_playerStats[0].m_enemyStats[0];
        foreach (string prefab in Bosses.Values.Distinct())
        {
            string characterName =
                ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>()?.m_name;
            int count = characterName != null
                        && kills.TryGetValue(characterName, out float killCount)
                            ? Mathf.FloorToInt(killCount)
                            : 0;
            // Only changed counts are written.
            if (data.GetInt(KillsKey + prefab) != count)
                data.Set(KillsKey + prefab, count);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawned
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                Publish();
        }
    }

    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    private static class Killed
    {
        private static void Postfix() => Publish();
    }

    [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
    private static class Summoned
    {
        /// <summary>
        /// Records whether a delayed spawn was already pending, so the postfix reacts only to the
        /// call that started one.
        /// </summary>
        private static void Prefix(OfferingBowl __instance, out bool __state)
            => __state = __instance.IsInvoking("DelayedSpawnBoss");

        private static void Postfix(OfferingBowl __instance, long senderId, bool __state)
        {
            if (!__state && __instance.IsInvoking("DelayedSpawnBoss")) {
                // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
                // first.
                Summoners.Remove(__instance);
                Summoners.Add(__instance, senderId);
            }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
    private static class Spawning
    {
        private static void Prefix(OfferingBowl __instance)
            => spawningFor = Summoners.TryGetValue(__instance, out object sender) ? (long)sender : 0;

        /// <summary>
        /// Runs even if the spawn throws, so spawningFor never carries over into later Awake calls.
        /// </summary>
        private static void Finalizer() => spawningFor = 0;
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class Appeared
    {
        private static void Postfix(Character __instance)
        {
            if (spawningFor == 0 || !IsBoss(__instance, out _))
                return;

            var view = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner writes the summoner, which KillsOf later reads.
            if (view && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(SummonerKey, spawningFor);
        }
    }
}
