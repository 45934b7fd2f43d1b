/*
 * Fits each owned, non-player creature's pathfinding agent type to its measured body, and falls
 * back to the native profile when the fitted one cannot reach a target. It fits a creature by
 * adding copies of its native agent settings with bucketed radius, height and swim depth. The
 * class-level Prefix runs Fit before BaseAI.FindPath and HavePath, and the FoundPath and HadPath
 * postfixes then pass the outcome to Reroute. Per-AI State lives in a weak table, so entries go
 * with their AI. The profile caches belong to one Pathfinding instance and are rebuilt when it
 * changes. GetFullPath gives other callers the same fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class CreatureNavigation
{
    private static readonly FieldInfo Agents =
        AccessTools.Field(typeof(Pathfinding), "m_agentSettings");
    private static readonly Type Settings =
        AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
    private static readonly FieldInfo Build =
        AccessTools.Field(Settings, "m_build");
    /// <summary>
    /// Order matters: Rules[0..3] feed the typed accessors below. Rules[3] is overwritten with the
    /// bucketed swim depth, after all five are copied from the source profile onto each new copy.
    /// </summary>
    private static readonly FieldInfo[] Rules = new[]
        {"m_canWalk", "m_avoidWater", "m_canSwim", "m_swimDepth", "m_areaMask"}
        .Select(name => AccessTools.Field(Settings, name)).ToArray();
    private static readonly AccessTools.FieldRef<object, NavMeshBuildSettings>
        BuildOf = AccessTools.FieldRefAccess<object, NavMeshBuildSettings>(Build);
    private static readonly AccessTools.FieldRef<object, bool> CanWalk =
        AccessTools.FieldRefAccess<object, bool>(Rules[0]);
    private static readonly AccessTools.FieldRef<object, bool> AvoidWater =
        AccessTools.FieldRefAccess<object, bool>(Rules[1]);
    private static readonly AccessTools.FieldRef<object, bool> CanSwim =
        AccessTools.FieldRefAccess<object, bool>(Rules[2]);
    private static readonly AccessTools.FieldRef<object, float> SwimDepth =
        AccessTools.FieldRefAccess<object, float>(Rules[3]);
    private static readonly MethodInfo AddAgent =
        AccessTools.Method(typeof(Pathfinding), "AddAgent");
    private static readonly AccessTools.FieldRef<BaseAI, bool> LastPathResult =
        AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");
    private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path =
        AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");

    /// <summary>
    /// Applies the class-level Prefix to both FindPath and HavePath, so every route query re-fits
    /// the creature before the native search runs.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BaseAI), "FindPath");
        yield return AccessTools.Method(typeof(BaseAI), "HavePath");
    }

    static CreatureNavigation()
    {
        if (Agents == null || Build == null || AddAgent == null || Rules.Any(rule => rule == null))
            throw new InvalidOperationException("The native navigation profile fields changed.");
    }

    [HarmonyPatch(typeof(BaseAI), "FindPath")]
    private static class FoundPath
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(BaseAI __instance, Vector3 target, ref bool __result) =>
            Reroute(__instance, target, true, ref __result);
    }

    [HarmonyPatch(typeof(BaseAI), "HavePath")]
    private static class HadPath
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(BaseAI __instance, Vector3 target, ref bool __result) =>
            Reroute(__instance, target, false, ref __result);
    }

    [HarmonyPriority(Priority.First)]
    private static void Prefix(BaseAI __instance) => Fit(__instance);

    /// <summary>
    /// FindPath is handled only when the stored last-search time equals Time.time, and HavePath
    /// only when it answered false. Both also need a ground creature that is currently on a
    /// distinct fitted profile built for the live Pathfinding instance.
    /// </summary>
    private static void Reroute(
        BaseAI __instance, Vector3 target, bool find, ref bool __result)
    {
        if (find ? GameFields.LastFindPathTime.Invoke(__instance) != Time.time : __result)
            return;
        State state;
        if (!States.TryGetValue(__instance, out state) || !state.Ground ||
            state.Fitted == state.Original ||
            __instance.m_pathAgentType != state.Fitted ||
            state.Navigation != Pathfinding.instance)
            return;
        var route = Path.Invoke(__instance);
        // native is how far the fitted route ends from the target, or infinity when there is
        // nothing to measure. With Reach 0.6, a route ending 1.2 m away passes 1.2 <= 1.6 and is
        // kept; one ending 3 m away tries the fallback.
        float native = !find || !__result || route.Count == 0 ? float.PositiveInfinity
            : Utils.DistanceXZ(route[route.Count - 1], target);
        if (native <= state.Reach + 1f || !Fallback(__instance, state, target))
            return;
        Vector3 from = __instance.transform.position;
        if (!find)
        {
            __result = Pathfinding.instance.HavePath(from, target, state.Original);
        }
        else if (Pathfinding.instance.GetPath(
                     from, target, NativeRoute, state.Original, false, true, false) &&
                 NativeRoute.Count > 0 &&
                 Utils.DistanceXZ(NativeRoute[NativeRoute.Count - 1], target) + 1f < native)
        {
            // The AI's own route list is refilled in place, so the stored search result and the
            // returned value both report success.
            route.Clear();
            route.AddRange(NativeRoute);
            LastPathResult.Invoke(__instance) = __result = true;
        }
    }

    /// <summary>
    /// Companions never fall back, nor does a creature whose position or target is reported Unbuilt
    /// for its fitted profile.
    /// </summary>
    private static bool Fallback(BaseAI ai, State state, Vector3 target) =>
        !Companions.IsCompanion(state.Character) &&
        !CreatureRouteReadiness.Unbuilt(ai.transform.position, state.Fitted) &&
        !CreatureRouteReadiness.Unbuilt(target, state.Fitted);

    /// <summary>
    /// Tries the current agent type first, then the original profile under the same conditions
    /// Reroute uses, writing into the caller's list.
    /// </summary>
    internal static bool GetFullPath(
        BaseAI ai, Vector3 from, Vector3 to, List<Vector3> path, bool cleanup)
    {
        if (Pathfinding.instance.GetPath(from, to, path, ai.m_pathAgentType, true, cleanup))
            return true;
        State state;
        return States.TryGetValue(ai, out state) && state.Ground &&
               state.Fitted != state.Original && ai.m_pathAgentType == state.Fitted &&
               state.Navigation == Pathfinding.instance && Fallback(ai, state, to) &&
               Pathfinding.instance.GetPath(from, to, path, state.Original, true, cleanup);
    }

    /// <summary>
    /// Rounds up to whole steps while absorbing float noise: 6.005 becomes 6 instead of 7, but 6.02
    /// becomes 7.
    /// </summary>
    private static int Bucket(float steps) => Mathf.CeilToInt(steps - 0.01f);

    private sealed class State
    {
        internal Pathfinding Navigation;
        internal Character Character;
        internal Pathfinding.AgentType Original;
        internal Pathfinding.AgentType Fitted;
        internal Vector3 Scale;
        internal long Owner;
        internal ushort OwnerRevision;
        internal float RefreshAt;
        internal float Reach;
        internal bool Ground;
    }

    /// <summary>
    /// Profiles maps (original, radius, height and swim buckets) to one shared copy, and Originals
    /// maps each copy back to its source. Both hold only for the instance in navigation.
    /// </summary>
    private static readonly Dictionary<
            ValueTuple<Pathfinding.AgentType, int, int, int>, Pathfinding.AgentType>
        Profiles =
            new();
    private static readonly Dictionary<Pathfinding.AgentType, Pathfinding.AgentType>
        Originals = new();
    private static readonly ConditionalWeakTable<BaseAI, State> States = new();
    private static Pathfinding navigation;
    private static System.Collections.IList profiles;
    private static readonly List<Vector3> NativeRoute = new();

    internal static void Fit(BaseAI ai)
    {
        var character = GameFields.AiCharacter.Invoke(ai);
        if (!character || character.IsPlayer() || !character.IsOwner() ||
            !Pathfinding.instance)
            return;

        State state;
        if (!States.TryGetValue(ai, out state))
            States.Add(ai, state = new State { Original = ai.m_pathAgentType, Character = character });
        if (navigation != Pathfinding.instance)
        {
            navigation = Pathfinding.instance;
            profiles = (System.Collections.IList)Agents.GetValue(navigation);
            Profiles.Clear();
            Originals.Clear();
        }
        // An agent type set by other code becomes the new original, unless it is one of these
        // copies, which maps back to its source.
        if (ai.m_pathAgentType != state.Fitted)
        {
            Pathfinding.AgentType original;
            state.Original = Originals.TryGetValue(ai.m_pathAgentType, out original)
                ? original
                : ai.m_pathAgentType;
        }
        var zdo = GameFields.CharacterView.Invoke(character).GetZDO();
        bool ground = !character.IsFlying() &&
                      (character.m_speed > 0f || character.m_runSpeed > 0f);
        var scale = character.transform.lossyScale;
        bool changed = state.Owner != zdo.GetOwner() ||
                       state.OwnerRevision != zdo.OwnerRevision;
        // With unchanged inputs, the profile is recomputed at most every 0.25 s.
        if (state.Navigation == navigation && !changed && state.Ground == ground &&
            state.Scale == scale && ai.m_pathAgentType == state.Fitted &&
            Time.time < state.RefreshAt)
            return;

        bool navigationChanged = state.Navigation != navigation;
        state.Navigation = navigation;
        state.Owner = zdo.GetOwner();
        state.OwnerRevision = zdo.OwnerRevision;
        state.Ground = ground;
        state.Scale = scale;
        state.RefreshAt = Time.time + 0.25f;
        if (state.Original < 0 || (int)state.Original >= profiles.Count || profiles[(int)state.Original] == null)
            throw new InvalidOperationException("The creature's original navigation profile is unavailable.");
        object source = profiles[(int)state.Original];
        var bodyBuild = BuildOf.Invoke(source);
        var selected = state.Original;
        float reach = bodyBuild.agentRadius;
        if (ground && CanWalk.Invoke(source))
        {
            var occupant = CreatureClearance.MeasureShape(character);
            float needed = SwimDepth.Invoke(source);
            // Body swim depth is used only when the creature and its profile both swim and the
            // profile does not avoid water. Otherwise the profile's value is kept and cannot
            // trigger a refit.
            float swimDepth = character.m_canSwim && CanSwim.Invoke(source) &&
                              !AvoidWater.Invoke(source)
                ? Mathf.Max(0f, character.m_swimDepth - occupant.Bottom)
                : needed;
            if (occupant.Valid && (Mathf.Abs(occupant.HalfWidth - bodyBuild.agentRadius) > 0.01f ||
                                   Mathf.Abs(occupant.Height - bodyBuild.agentHeight) > 0.01f ||
                                   Mathf.Abs(swimDepth - needed) > 0.01f))
            {
                // Example: half width 0.5 gives 5.2 -> 6, radius 0.6. Swim depth 1.23 gives bucket
                // 13. Height 1.8 gives (1.8+0.02+1.3-1.23)*4 = 7.56 -> 8, so 2.0 m; the swim
                // rounding-up is added to height.
                int bucket = Bucket((occupant.HalfWidth + 0.02f) * 10f);
                reach = bucket / 10f;
                int swimBucket = Bucket(swimDepth * 10f);
                int height = Bucket((occupant.Height + 0.02f + swimBucket / 10f - swimDepth) * 4f);
                var key = (state.Original, bucket, height, swimBucket);
                if (!Profiles.TryGetValue(key, out selected))
                {
                    // The new type is the current table size. NavMeshBuildSettings is a struct, so
                    // it is read, edited and written back.
                    selected = (Pathfinding.AgentType)profiles.Count;
                    object copy = AddAgent.Invoke(navigation, new object[] {selected, source});
                    foreach (var rule in Rules)
                        rule.SetValue(copy, rule.GetValue(source));
                    Rules[3].SetValue(copy, swimBucket / 10f);
                    var copiedBuild = (NavMeshBuildSettings)Build.GetValue(copy);
                    copiedBuild.agentRadius = bucket / 10f;
                    copiedBuild.agentHeight = height / 4f;
                    Build.SetValue(copy, copiedBuild);
                    Profiles.Add(key, selected);
                    Originals.Add(selected, state.Original);
                }
            }
        }
        // On a new profile, owner or navigation instance, the old route and last-search time are
        // reset so nothing from the previous profile is reused.
        if (ai.m_pathAgentType != selected || changed || navigationChanged)
        {
            ai.m_pathAgentType = selected;
            Path.Invoke(ai).Clear();
            GameFields.LastFindPathTime.Invoke(ai) = float.NegativeInfinity;
        }
        state.Fitted = selected;
        state.Reach = reach;
    }
}
