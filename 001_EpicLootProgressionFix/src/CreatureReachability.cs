/*
 * Decides whether a wounded monster with the retreat-when-unreachable option should actually
 * retreat. The UpdateAI transpiler routes the option's read to FleeWhenHurt, which asks
 * Unreachable when a target exists. Unreachable keeps per-monster State, which Current resets
 * whenever the target, movement mode, owner or a flying target's position changes. Ground monsters
 * count as unreachable after two path searches in a row fail to find an attack spot, or when
 * GroundMovementProgress reports a stall. Flyers count as unreachable when a straight-line
 * movement test stays blocked and neither test nor the MoveTo postfix sees progress for eight
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreatureReachability
{
  /// <summary>
  /// Seconds between full checks, and how long a blocked flyer must go without progress before it
  /// counts as unreachable.
  /// </summary>
  private const float CheckInterval = 2, StalledSeconds = 8;
  /// <summary>
  /// State lives as long as its MonsterAI; the table holds keys weakly, so destroyed monsters drop
  /// their entries.
  /// </summary>
  private static readonly ConditionalWeakTable<MonsterAI, State> States = [];
  /// <summary>
  /// Delegates bound once here to reach BaseAI's private timer and movement helpers.
  /// </summary>
  private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt =
    AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
  private static readonly Func<BaseAI, Vector3, float, float, bool> CanMove =
    AccessTools.MethodDelegate<Func<BaseAI, Vector3, float, float, bool>>(
      AccessTools.Method(typeof(BaseAI), "CanMove"));
  private static readonly Func<BaseAI, bool> TakingOff =
    AccessTools.MethodDelegate<Func<BaseAI, bool>>(
      AccessTools.Method(typeof(BaseAI), "IsTakingOff"));

  /// <summary>
  /// Explored and BestDistance measure a flyer's progress, LastPursuit is when MoveTo last chased
  /// the target, FailedPaths counts consecutive failed ground searches, and Path is reused as the
  /// path-search buffer.
  /// </summary>
  private sealed class State
  {
    internal Humanoid Character;
    internal Character Target;
    internal bool Flying, Swimming, Unreachable, WaitingNavigation;
    internal long Owner;
    internal ushort OwnerRevision;
    internal Vector3 TargetPosition;
    internal Bounds Explored;
    internal float BestDistance, LastProgress, LastPursuit = float.NegativeInfinity;
    internal float NextObservation, NextCheck;
    internal int FailedPaths;
    internal readonly List<Vector3> Path = [];
  }

  internal static void Initialize(IntegrationPatches harmony)
  {
    harmony.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI"),
      transpiler: new HarmonyMethod(typeof(CreatureReachability), nameof(RetreatCondition)));
  }

  /// <summary>
  /// Replaces the only load of the flag with a call to FleeWhenHurt. The field load already
  /// consumed the MonsterAI, so the static call takes the same operand and leaves a bool where the
  /// flag's value was. Any other number of loads throws when the patch is applied.
  /// </summary>
  private static IEnumerable<CodeInstruction> RetreatCondition(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var flag = AccessTools.Field(typeof(MonsterAI), "m_fleeIfHurtWhenTargetCantBeReached");
    var loads = code.Where(instruction => instruction.LoadsField(flag)).ToArray();
    if (loads.Length != 1)
      throw new InvalidOperationException("The hurt/unreachable retreat condition changed.");
    loads[0].opcode = OpCodes.Call;
    loads[0].operand = AccessTools.Method(typeof(CreatureReachability), nameof(FleeWhenHurt));
    return code;
  }

  internal static bool FleeWhenHurt(MonsterAI ai)
  {
    // With the option off the result is false, the same as the original read. With it on, the
    // native condition gets true when there is no target, the monster attacked within 30 seconds,
    // or it was hurt 20 or more seconds ago; otherwise reachability decides.
    if (!ai.m_fleeIfHurtWhenTargetCantBeReached)
      return false;
    var target = GameFields.TargetCreature(ai);
    return !target || GameFields.TimeSinceAttacking(ai) <= 30 || SinceHurt(ai) >= 20 || Unreachable(ai, target);
  }

  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
  private static class Pursuit
  {
    private static void Postfix(BaseAI __instance, Vector3 point)
    {
      if (__instance is not MonsterAI ai || !ai.m_fleeIfHurtWhenTargetCantBeReached)
        return;
      var character = StoredCharacter
        ? GameFields.AiCharacter(ai) as Humanoid
        : ai.GetComponent<Humanoid>();
      bool owned = StoredCharacter
        ? character && character.IsFlying() && character.IsOwner()
        : character && character.IsOwner() && character.IsFlying();
      if (!owned)
        return;
      var target = GameFields.TargetCreature(ai);
      // Only moves aimed within 2 units of the current target count as pursuit.
      if (!target || Vector3.Distance(point, target.transform.position) > 2)
        return;
      var state = Current(ai, target);
      // Attacking, charging or taking off counts as progress.
      if (character.InAttack() || ai.IsCharging() || TakingOff(ai))
      {
        state.LastProgress = Time.time;
        return;
      }
      // A gap of more than four seconds since the last chase starts a fresh exploration from the
      // current position, so old stalls don't carry over.
      if (Time.time - state.LastPursuit > 4)
      {
        state.Explored = new Bounds(character.transform.position, Vector3.one * 2);
        state.BestDistance = Vector3.Distance(character.transform.position, target.transform.position);
        state.LastProgress = Time.time;
        state.Unreachable = false;
      }
      state.LastPursuit = Time.time;

      // Samples every two seconds. Progress means leaving the explored box or getting more than
      // one unit closer than the best distance; the box then covers the new position and grows by
      // 2 on each axis. Example: best 20, now 18.5 gives progress and best 18.5; 19.2 inside the
      // box gives none.
      if (Time.time < state.NextObservation)
        return;
      state.NextObservation = Time.time + 2;
      float distance = Vector3.Distance(character.transform.position, target.transform.position);
      if (!state.Explored.Contains(character.transform.position) || distance < state.BestDistance - 1)
      {
        state.Explored.Encapsulate(character.transform.position);
        state.Explored.Expand(2);
        state.BestDistance = Mathf.Min(state.BestDistance, distance);
        state.LastProgress = Time.time;
        state.Unreachable = false;
      }
    }
  }

  /// <summary>
  /// Selects whether Pursuit reads the AI's stored character or looks up the Humanoid component;
  /// both branches apply the same tests.
  /// </summary>
  internal static bool StoredCharacter = true;

  private static State Current(MonsterAI ai, Character target)
  {
    // The character is captured once, when the state is created.
    var state = States.GetValue(ai, value => new State
    {
      Character = value.GetComponent<Humanoid>()
    });
    bool flying = state.Character.IsFlying(), swimming = state.Character.IsSwimming();
    var data = GameFields.CharacterView(state.Character).GetZDO();
    long owner = data.GetOwner();
    // Any change of target, flying or swimming, owner or owner revision, or a flying target moving
    // more than 2 units from its recorded position, clears all progress. NextCheck is kept, so
    // throttling continues, and LastPursuit at negative infinity makes the next chase start a
    // fresh exploration.
    if (state.Target != target || state.Flying != flying || state.Swimming != swimming
      || state.Owner != owner || state.OwnerRevision != data.OwnerRevision
      || (target.IsFlying() && Vector3.Distance(state.TargetPosition, target.transform.position) > 2))
    {
      state.Target = target;
      state.Flying = flying;
      state.Swimming = swimming;
      state.Owner = owner;
      state.OwnerRevision = data.OwnerRevision;
      state.TargetPosition = target.transform.position;
      state.Explored = new Bounds(ai.transform.position, Vector3.one * 2);
      state.BestDistance = Vector3.Distance(ai.transform.position, target.transform.position);
      state.LastProgress = Time.time;
      state.LastPursuit = float.NegativeInfinity;
      state.NextObservation = 0;
      state.FailedPaths = 0;
      state.Unreachable = false;
    }
    return state;
  }

  private static bool OffensiveAttack(MonsterAI ai, ItemDrop.ItemData item)
  {
    return item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
      && item.m_shared.m_attack != null
      && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation)
      && ai.CanUseAttack(item);
  }

  private static float EffectiveRange(MonsterAI ai, ItemDrop.ItemData item)
  {
    return CreatureMeleeReach.AttackRange(LateBiomePressure.AttackRange(item, ai), ai, item);
  }

  /// <summary>
  /// Longest effective range among offensive items, or 0 if there are none.
  /// </summary>
  private static float AttackRange(MonsterAI ai, Humanoid character)
  {
    float result = 0;
    foreach (var item in character.GetInventory().GetAllItems())
      if (OffensiveAttack(ai, item))
        result = Mathf.Max(result, EffectiveRange(ai, item));
    return result;
  }

  private static bool CanAttackFrom(MonsterAI ai, Humanoid character, Character target, Vector3 position)
  {
    // Distance is measured to the target's surface. Example: centers 3.5 apart and radius 0.5 give
    // 3, which needs a weapon with minimum up to 3 and effective range above 3. The sight test
    // moves the eye to the given position, keeping its offset, with no range limit and a full view
    // angle.
    float distance = Vector3.Distance(position, target.transform.position) - target.GetRadius();
    bool weaponReady = false;
    foreach (var item in character.GetInventory().GetAllItems())
      if (OffensiveAttack(ai, item) && distance >= item.m_shared.m_aiAttackRangeMin
        && distance < EffectiveRange(ai, item))
      {
        weaponReady = true;
        break;
      }
    return weaponReady && BaseAI.CanSeeTarget(character.transform,
      position + character.GetEyePoint() - character.transform.position,
      float.MaxValue, 360, true, ai.m_mistVision, target);
  }

  /// <summary>
  /// Succeeds when a complete path ends at a spot CanAttackFrom accepts. It tries the target's own
  /// position first, then eight directions 45° apart at radius plus 75% of the weapon range, then
  /// at radius plus 35%. For radius 0.5 and range 4 these rings lie at 3.5 and 1.9.
  /// </summary>
  private static bool GroundAttackPosition(MonsterAI ai, Humanoid character, Character target, State state)
  {
    bool Reaches(Vector3 candidate)
    {
      bool complete = CreatureNavigation.GetFullPath(
        ai, character.transform.position, candidate, state.Path, false);
      // Unbuilt navigation at either end marks the search as waiting, so it yields no verdict.
      if (CreatureRouteReadiness.Unbuilt(character.transform.position, ai.m_pathAgentType)
        || CreatureRouteReadiness.Unbuilt(candidate, ai.m_pathAgentType))
        state.WaitingNavigation = true;
      return complete && state.Path.Count > 0
        && CanAttackFrom(ai, character, target, state.Path[^1]);
    }

    // Reset at each search, so only unbuilt areas from this search count.
    state.WaitingNavigation = Pathfinding.instance == null;
    if (state.WaitingNavigation)
      return false;

    if (Reaches(target.transform.position))
      return true;

    // Pathfinding clamps unpassable agent points, so the attackable surface is not necessarily the legal
    // nav point. Search targets moving toward the attacker without leaving the loaded nav neighbourhood.
    float weaponRange = AttackRange(ai, character), radius = target.GetRadius();
    foreach (float nearness in new[] { .75f, .35f })
      for (int step = 0; step < 8; step++)
      {
        var offset = Quaternion.Euler(0, step * 45, 0) * Vector3.forward;
        var candidate = target.transform.position + offset * (radius + weaponRange * nearness);
        if (Reaches(candidate))
          return true;
      }
    return false;
  }

  internal static bool Unreachable(MonsterAI ai, Character target)
  {
    var state = Current(ai, target);
    var character = state.Character;
    // Attacking, taking off or charging by a non-companion resets the evidence and reports the
    // target reachable.
    bool benignAttackMotion = ai.IsCharging() && !Companions.IsCompanion(character);
    if (character.InAttack() || benignAttackMotion || TakingOff(ai))
    {
      state.LastProgress = Time.time;
      state.Unreachable = false;
      state.FailedPaths = 0;
      return false;
    }
    // Between checks the last verdict is returned unchanged.
    if (Time.time < state.NextCheck)
      return state.Unreachable;
    state.NextCheck = Time.time + CheckInterval;

    // Being able to hit from where it stands settles the question before any path search.
    if (CanAttackFrom(ai, character, target, character.transform.position))
    {
      state.LastProgress = Time.time;
      state.FailedPaths = 0;
      return state.Unreachable = false;
    }

    if (!state.Flying)
    {
      // A stall is decisive at once for a ground monster that isn't swimming. Otherwise two
      // consecutive failed searches are needed, and a success or waiting navigation resets the
      // count.
      if (!state.Swimming && GroundMovementProgress.Stalled(ai, target))
        return state.Unreachable = true;
      bool reachable = GroundAttackPosition(ai, character, target, state);
      state.FailedPaths = reachable || state.WaitingNavigation ? 0 : state.FailedPaths + 1;
      return state.Unreachable = state.FailedPaths >= 2;
    }

    // Targets within 0.1 units never count as blocked. Example: with the last progress at t=10 and
    // MoveTo still chasing, the flyer stays reachable at t=17 and becomes unreachable at t=18.
    var direction = target.transform.position - character.transform.position;
    bool blocked = direction.sqrMagnitude > .01f
      && !CanMove(ai, direction.normalized, character.GetRadius(), direction.magnitude);
    if (!blocked)
      state.LastProgress = Time.time;
    return state.Unreachable = blocked
      && Time.time - state.LastPursuit <= 4
      && Time.time - state.LastProgress >= StalledSeconds;
  }
}
