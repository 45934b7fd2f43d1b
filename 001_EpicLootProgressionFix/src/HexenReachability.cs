/*
 * Tracks, per registered MonsterAI, whether its current target can be attacked and reports it as
 * unreachable when not. Register attaches state, and Applies limits the logic to registered,
 * untamed characters. A Harmony postfix on BaseAI.MoveTo records flying pursuit progress.
 * Unreachable, polled at most every two seconds, first tests an attack from the current spot. On
 * foot it then path-tests up to seventeen positions; in flight it needs a blocked direct line,
 * recent pursuit and eight stalled seconds. Current resets all tracking whenever target, flying
 * mode or target position change.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
  internal static class HexenReachability
  {
    /// <summary>
    /// Entries are also created through GetOrCreateValue, which leaves Character null, so callers
    /// must pass Applies before Current runs.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, State> States = new();
    /// <summary>
    /// Reflection accessors for members the AI does not expose publicly.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly System.Func<BaseAI, Vector3, float, float, bool> CanMove = AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, float, float, bool>>(AccessTools.Method(typeof(BaseAI), "CanMove"));
    private static readonly System.Func<BaseAI, bool> TakingOff = AccessTools.MethodDelegate<System.Func<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "IsTakingOff"));
    private sealed class State
    {
      internal Humanoid Character;
      internal Character Target;
      internal bool Flying, Unreachable;
      internal Vector3 TargetPosition;
      internal Bounds Explored;
      /// <summary>
      /// LastPursuit starts at negative infinity so the first MoveTo always counts as a fresh
      /// pursuit.
      /// </summary>
      internal float BestDistance, LastProgress, LastPursuit = float.NegativeInfinity, NextObservation, NextCheck;
      internal int FailedPaths;
      internal readonly List<Vector3> Path = new();
    }
    private const float CheckInterval = 2;
    private const float StalledSeconds = 8;
    private static State Current(MonsterAI ai, Character target)
    {
      var state = States.GetOrCreateValue(ai);
      bool flying = state.Character.IsFlying();
      // CheckInterval doubles as a distance here. If the target walks 3 units from the recorded
      // spot, progress restarts with a 2-unit box around the AI.
      if (state.Target != target || state.Flying != flying || Vector3.Distance(state.TargetPosition, target.transform.position) > CheckInterval)
      {
        state.Target = target;
        state.Flying = flying;
        state.TargetPosition = target.transform.position;
        state.Explored = new Bounds(ai.transform.position, Vector3.one * 2);
        state.BestDistance = Vector3.Distance(ai.transform.position, target.transform.position);
        state.LastProgress = Time.time;
        state.LastPursuit = float.NegativeInfinity;
        // Zero times let the next observation and check run immediately.
        state.NextObservation = state.NextCheck = 0;
        state.FailedPaths = 0;
        state.Unreachable = false;
      }
      return state;
    }
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    private static class Pursuit
    {
      private static void Postfix(BaseAI __instance, Vector3 point)
      {
        if (__instance is not MonsterAI ai || !Applies(ai)) return;
        var character = States.GetOrCreateValue(ai).Character;
        if (!character.IsFlying()) return;
        var target = Target(ai);
        // Only moves aimed within 2 units of the target count as pursuit.
        if (!target || Vector3.Distance(point, target.transform.position) > 2) return;
        var state = Current(ai, target);
        // Attacking, charging or taking off counts as progress, so these never build up a stall.
        if (character.InAttack() || ai.IsCharging() || TakingOff(ai))
        {
          state.LastProgress = Time.time;
          return;
        }
        // A gap of over 4 seconds since the last pursuit starts a fresh episode from the current
        // position.
        if (Time.time - state.LastPursuit > 4)
        {
          state.Explored = new(character.transform.position, Vector3.one * 2);
          state.BestDistance = Vector3.Distance(character.transform.position, target.transform.position);
          state.LastProgress = Time.time;
          state.Unreachable = false;
        }
        state.LastPursuit = Time.time;
        if (Time.time < state.NextObservation) return;
        state.NextObservation = Time.time + CheckInterval;
        float distance = Vector3.Distance(character.transform.position, target.transform.position);
        // Progress means leaving the explored box or closing at least 1 unit on the best distance.
        // With a best of 20, a distance of 19.5 inside the box is not progress.
        if (!state.Explored.Contains(character.transform.position) || distance < state.BestDistance - 1)
        {
          state.Explored.Encapsulate(character.transform.position);
          // Grows the box's size by CheckInterval, so small drift stays inside it.
          state.Explored.Expand(CheckInterval);
          state.BestDistance = Mathf.Min(state.BestDistance, distance);
          state.LastProgress = Time.time;
          state.Unreachable = false;
        }
      }
    }
    internal static void Register(MonsterAI ai)
    {
      // GetValue builds the state once, and later calls reuse it.
      if (Utils.GetPrefabName(ai.gameObject) == "JotunWitch")
        States.GetValue(ai, value => new() { Character = value.GetComponent<Humanoid>() });
    }
    internal static bool Applies(MonsterAI ai) => States.TryGetValue(ai, out var state) && state.Character && !state.Character.IsTamed();
    /// <summary>
    /// Only these two named attacks count, and only while CanUseAttack allows them.
    /// </summary>
    private static bool OffensiveAttack(MonsterAI ai, ItemDrop.ItemData item) => item.m_dropPrefab &&
      item.m_dropPrefab.name is "JotunWitch_attack_magicblast" or "JotunWitch_attack_lightningbolt" && ai.CanUseAttack(item);
    private static float AttackRange(MonsterAI ai, Humanoid character)
    {
      float result = 0;
      // Widest maximum range of usable attacks, or 0 if none.
      foreach (var item in character.GetInventory().GetAllItems()) if (OffensiveAttack(ai, item)) result = Mathf.Max(result, item.m_shared.m_aiAttackRange);
      return result;
    }
    private static bool CanAttackFrom(MonsterAI ai, Humanoid character, Character target, Vector3 position)
    {
      // Distance is measured to the target's surface. An attack fits when min <= distance < max.
      float distance = Vector3.Distance(position, target.transform.position) - target.GetRadius();
      bool usable = false;
      foreach (var item in character.GetInventory().GetAllItems())
        if (OffensiveAttack(ai, item) && distance >= item.m_shared.m_aiAttackRangeMin && distance < item.m_shared.m_aiAttackRange) { usable = true; break; }
      // Moves the eye point to the candidate position. Unlimited range and a 360-degree view leave
      // only line of sight to decide.
      return usable && BaseAI.CanSeeTarget(character.transform, position + character.GetEyePoint() - character.transform.position, float.MaxValue, 360, true, ai.m_mistVision, target);
    }
    private static bool GroundAttackPosition(MonsterAI ai, Humanoid character, Character target, State state)
    {
      // A path must be complete, and its last point is where the attack is tested. The shared Path
      // list is reused as a buffer.
      bool Reaches(Vector3 candidate) => Pathfinding.instance.GetPath(character.transform.position, candidate, state.Path, ai.m_pathAgentType, requireComplete: true, cleanGoal: false) && state.Path.Count > 0 && CanAttackFrom(ai, character, target, state.Path[^1]);
      if (!Pathfinding.instance) return false;
      if (Reaches(target.transform.position)) return true;
      float range = AttackRange(ai, character);
      // With range 30, rings sit at 22.5 and 10.5 units in eight 45-degree directions. That gives
      // 16 candidates after the target itself.
      foreach (float scale in new[] { .75f, .35f })
        for (int step = 0; step < 8; ++step)
          if (Reaches(target.transform.position + Quaternion.Euler(0, step * 45, 0) * Vector3.forward * range * scale)) return true;
      return false;
    }
    internal static bool Unreachable(MonsterAI ai, Character target)
    {
      var state = Current(ai, target);
      var character = state.Character;
      if (character.InAttack() || ai.IsCharging() || TakingOff(ai))
      {
        state.LastProgress = Time.time;
        state.Unreachable = false;
        state.FailedPaths = 0;
        return false;
      }
      // Between checks the cached verdict is returned.
      if (Time.time < state.NextCheck) return state.Unreachable;
      state.NextCheck = Time.time + CheckInterval;
      if (CanAttackFrom(ai, character, target, character.transform.position))
      {
        state.LastProgress = Time.time;
        state.FailedPaths = 0;
        return state.Unreachable = false;
      }
      if (!state.Flying)
      {
        // Two failed checks in a row, about 4 seconds, are needed before giving up on foot.
        state.FailedPaths = GroundAttackPosition(ai, character, target, state) ? 0 : state.FailedPaths + 1;
        return state.Unreachable = state.FailedPaths >= 2;
      }
      var desired = target.transform.position - character.transform.position;
      // Offsets under 0.1 units never count as blocked.
      bool obstacle = desired.sqrMagnitude > .01f && !CanMove(ai, desired.normalized, character.GetRadius(), desired.magnitude);
      if (!obstacle) state.LastProgress = Time.time;
      // A blocked line, pursuit within 4 seconds and 8 seconds without progress must all hold. For
      // example, pursuit 1 second ago and last progress 9 seconds ago returns true.
      return state.Unreachable = obstacle && Time.time - state.LastPursuit <= 4 && Time.time - state.LastProgress >= StalledSeconds;
    }
  }
}
