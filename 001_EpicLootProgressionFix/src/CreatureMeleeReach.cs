/*
 * Stretches the melee swings and AI attack ranges of monsters drawn larger than their prefab.
 * Enlargement compares a character's world scale with its prefab's scale. The reach added is the
 * share of the body's measured extent that the enlargement accounts for, found by raycasts against
 * the body's own colliders. Around DoMeleeAttack a prefix widens range and height band, a
 * mid-method hook drops character hits behind solid geometry, and a postfix restores the fields;
 * two static fields carry the prefix's state to that hook. MonsterAI's range checks and the swing
 * direction are adjusted to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemDataSharedData = ItemDrop.ItemData.SharedData;
using UnityEngine;

namespace EpicLootProgressionFix;

static class CreatureMeleeReach {
  /// <summary>
  /// Extent starts its rays this far out, so only body parts within this distance are measured.
  /// </summary>
  const float CastLength = 60f;
  const float MaxAimAngle = 25f;

  /// <summary>
  /// Per-character cache. Scale is the enlargement that Growth and Swings were computed for, and -1
  /// forces a recompute. Colliders are the non-trigger colliders on the character's own rigidbody.
  /// The Target fields cache one frame's target adjustment.
  /// </summary>
  sealed class Body {
    internal float Scale = -1f;
    internal Collider[]? Colliders;
    internal readonly Dictionary<ItemDataSharedData, float> Swings = [];
    internal float Growth;
    internal Character? Target;
    internal int TargetFrame = -1;
    internal float TargetExcess;
  }

  /// <summary>
  /// Attack fields as they were before ExtendReach changed them; when Changed is false,
  /// RestoreReach does nothing.
  /// </summary>
  struct NativeSwing {
    internal bool Changed;
    internal bool HitTerrain;
    internal float Range, Width, WidthCharExtra, HeightChar1, HeightChar2;
  }

  /// <summary>
  /// The game's shared hit list that DoMeleeAttack sorts; RemoveWalledHits filters it in place.
  /// </summary>
  static readonly System.Collections.Generic.List<RaycastHit> SwingHits =
    (System.Collections.Generic.List<RaycastHit>)AccessTools.Field(typeof(Attack), "s_hitList").GetValue(null);
  static readonly int CharacterLayers = LayerMask.GetMask(
    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
  static readonly int SolidLayers = LayerMask.GetMask(
    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
  static readonly ConditionalWeakTable<Character, Body> Bodies = new();
  /// <summary>
  /// Maps a prefab hash to that prefab's local x scale, stored only when the prefab was found.
  /// </summary>
  static readonly Dictionary<int, float> PrefabScales = [];
  static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
  static readonly Func<Attack, Transform> AttackOrigin =
    AccessTools.MethodDelegate<Func<Attack, Transform>>(AccessTools.Method(typeof(Attack), "GetAttackOrigin"));

  /// <summary>
  /// True only from ExtendReach to RestoreReach of a stretched swing; swingStart is where the
  /// wall-check lines begin.
  /// </summary>
  static bool stretchedSwing;
  static Vector3 swingStart;

  internal static void Initialize(IntegrationPatches harmony) {
    var owner = typeof(CreatureMeleeReach);
    harmony.Patch(
      AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack)),
      prefix: new HarmonyMethod(owner, nameof(ExtendReach)),
      transpiler: new HarmonyMethod(owner, nameof(DropHitsBehindWalls)),
      postfix: new HarmonyMethod(owner, nameof(RestoreReach)));
    harmony.Patch(
      AccessTools.Method(typeof(MonsterAI), "UpdateAI"),
      transpiler: new HarmonyMethod(owner, nameof(GrowAttackRange)));
    harmony.Patch(
      AccessTools.Method(typeof(Attack), "GetMeleeAttackDir"),
      postfix: new HarmonyMethod(owner, nameof(AimSwing)));
  }

  /// <summary>
  /// Ratio of world x scale to prefab x scale, or 1 when no prefab is known. The prefab comes from
  /// the ZDO when there is no view override and a ZDO exists, otherwise from the object's name
  /// hash. For example, a prefab of scale 1 shown at 1.5 gives 1.5.
  /// </summary>
  static float Enlargement(Character character) {
    var zdo = character.m_nViewOverride is null ? GameFields.CharacterView(character)?.GetZDO() : null;
    var prefab = zdo is not null ? zdo.GetPrefab() : Utils.GetPrefabName(character.gameObject).GetStableHashCode();
    if (!PrefabScales.TryGetValue(prefab, out var baseScale)) {
      var original = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
      baseScale = original ? original.transform.localScale.x : 0f;
      if (original) PrefabScales[prefab] = baseScale;
    }
    return baseScale > 0f ? character.transform.lossyScale.x / baseScale : 1f;
  }

  static Body BodyOf(Character character) {
    var body = Bodies.GetOrCreateValue(character);
    // The collider list is rebuilt on first use or once any cached collider is destroyed, and
    // Scale is reset so AttackRange recomputes growth.
    if (!AllPresent(body.Colliders)) {
      var rigidbody = character.GetComponent<Rigidbody>();
      body.Colliders = character.GetComponentsInChildren<Collider>(true)
        .Where(collider => !collider.isTrigger && collider.attachedRigidbody == rigidbody)
        .ToArray();
      body.Scale = -1f;
    }
    return body;
  }

  static bool AllPresent(Collider[]? colliders) => colliders != null && colliders.All(collider => collider);

  /// <summary>
  /// Casts from CastLength ahead back toward origin, against each enabled collider alone;
  /// CastLength minus the hit distance is how far the body reaches along direction. For example, a
  /// face 2 m ahead is hit at 58, giving 2, and no hit gives 0.
  /// </summary>
  static float Extent(Body body, Vector3 origin, Vector3 direction) {
    var ray = new Ray(origin + direction * CastLength, -direction);
    var extent = 0f;
    foreach (var collider in body.Colliders!)
      if (collider.enabled && collider.Raycast(ray, out var hit, CastLength))
        extent = Mathf.Max(extent, CastLength - hit.distance);
    return extent;
  }

  /// <summary>
  /// The unscaled body would reach extent / enlargement, so this is the added part; extent 3 at
  /// enlargement 1.5 gives 1.
  /// </summary>
  static float Growth(float extent, float enlargement) => extent * (1f - 1f / enlargement);

  static float RayWidth(Attack attack) => attack.m_attackRayWidth > 0f ? attack.m_attackRayWidth : 0.01f;

  /// <summary>
  /// Height band of the swing above the attack origin, built from the height offsets widened by the
  /// ray radius. Each end is scaled by enlargement only when that moves it outward. The radius is
  /// the larger of the scaled radius and a quarter of the band height. For example, height 1,
  /// radius 0.5, offsets -0.2 and 0.3, and enlargement 2 give low 0.3, high 3.6 and radius 1.
  /// </summary>
  static (float low, float high, float radius) SwingBand(Attack attack, float enlargement) {
    var level = attack.m_attackHeight;
    var radius = RayWidth(attack) + attack.m_attackRayWidthCharExtra;
    var low = level + Mathf.Min(0f, Mathf.Min(attack.m_attackHeightChar1, attack.m_attackHeightChar2)) - radius;
    var high = level + Mathf.Max(0f, Mathf.Max(attack.m_attackHeightChar1, attack.m_attackHeightChar2)) + radius;
    low = Mathf.Min(low, enlargement * low);
    high = Mathf.Max(high, enlargement * high);
    return (low, high, Mathf.Max(enlargement * radius, (high - low) / 4f));
  }

  /// <summary>
  /// Samples the band about every 0.25 m with both ends included, casting forward from the origin
  /// shifted sideways by the attack offset, and converts the largest extent to growth.
  /// </summary>
  static float SwingGrowth(Character character, Body body, Attack attack, Vector3 origin, float enlargement) {
    var band = SwingBand(attack, enlargement);
    var from = origin + character.transform.right * attack.m_attackOffset;
    var samples = Mathf.Max(1, Mathf.CeilToInt((band.high - band.low) / 0.25f));
    var extent = 0f;
    for (var sample = 0; sample <= samples; sample++)
      extent = Mathf.Max(extent,
        Extent(body, from + Vector3.up * Mathf.Lerp(band.low, band.high, sample / (float)samples),
          character.transform.forward));
    return Growth(extent, enlargement);
  }

  /// <summary>
  /// Skips players and enlargements of 1 % or less. It saves the native fields and adds the swing
  /// growth to the range. It then sets the height offsets to the band ends pulled in by
  /// band.radius, and makes width plus extra width equal band.radius; with the example band the
  /// offsets become 0.3 and 1.6. The width is fixed first because the extra width is derived from
  /// it.
  /// </summary>
  static void ExtendReach(Attack __instance, out NativeSwing __state) {
    __state = default;
    var attacker = Attacker(__instance);
    if (!attacker || attacker.IsPlayer()) return;
    var enlargement = Enlargement(attacker);
    if (enlargement <= 1.01f) return;
    __state = new NativeSwing { Changed = true, HitTerrain = __instance.m_hitTerrain,
      Range = __instance.m_attackRange, Width = __instance.m_attackRayWidth,
      WidthCharExtra = __instance.m_attackRayWidthCharExtra,
      HeightChar1 = __instance.m_attackHeightChar1, HeightChar2 = __instance.m_attackHeightChar2 };
    var origin = AttackOrigin(__instance).position;
    __instance.m_attackRange += SwingGrowth(attacker, BodyOf(attacker), __instance, origin, enlargement);
    var band = SwingBand(__instance, enlargement);
    var level = __instance.m_attackHeight;
    __instance.m_attackRayWidth = RayWidth(__instance);
    __instance.m_attackHeightChar1 = band.low + band.radius - level;
    __instance.m_attackHeightChar2 = band.high - band.radius - level;
    __instance.m_attackRayWidthCharExtra = band.radius - __instance.m_attackRayWidth;
    __instance.m_hitTerrain = false;
    stretchedSwing = true;
    swingStart = origin + Vector3.up * level + attacker.transform.right * __instance.m_attackOffset;
  }

  /// <summary>
  /// Puts back every saved field, so the Attack data is enlarged only during the call.
  /// </summary>
  static void RestoreReach(Attack __instance, NativeSwing __state) {
    if (!__state.Changed) return;
    stretchedSwing = false;
    __instance.m_attackRange = __state.Range;
    __instance.m_attackRayWidth = __state.Width;
    __instance.m_attackRayWidthCharExtra = __state.WidthCharExtra;
    __instance.m_attackHeightChar1 = __state.HeightChar1;
    __instance.m_attackHeightChar2 = __state.HeightChar2;
    __instance.m_hitTerrain = __state.HitTerrain;
  }

  /// <summary>
  /// Applies only to enlarged monsters whose attack has no vertical angle. When the target's
  /// collider lies ahead within range plus its x half-size, the direction is tilted toward the
  /// middle half of the target's height, clamped to MaxAimAngle. For example, an origin at y 4 with
  /// bounds 0 to 2 aims at 1.5; at distance 3, atan2(-2.5, 3) is about -40°, so the tilt becomes
  /// -25°.
  /// </summary>
  static void AimSwing(Attack __instance, Transform originJoint, ref Vector3 attackDir) {
    var attacker = Attacker(__instance);
    if (!attacker || attacker.IsPlayer() || __instance.m_maxYAngle != 0f || !originJoint) return;
    if (Enlargement(attacker) <= 1.01f) return;
    var target = attacker.GetBaseAI()?.GetTargetCreature();
    var collider = target ? target.GetCollider() : null;
    if (!collider) return;
    var horizontal = attacker.transform.forward;
    horizontal.y = 0f;
    if (horizontal.sqrMagnitude < 1e-4f) return;
    horizontal.Normalize();
    var origin = originJoint.position + Vector3.up * __instance.m_attackHeight +
      attacker.transform.right * __instance.m_attackOffset;
    var bounds = collider.bounds;
    var toTarget = bounds.center - origin;
    toTarget.y = 0f;
    if (Vector3.Dot(toTarget, horizontal) <= 0f || toTarget.magnitude > __instance.m_attackRange + bounds.extents.x)
      return;
    var angle = Mathf.Clamp(Mathf.Atan2(
      Mathf.Clamp(origin.y, bounds.min.y + bounds.size.y / 4f, bounds.max.y - bounds.size.y / 4f) - origin.y,
      Mathf.Max(toTarget.magnitude, 0.1f)) * Mathf.Rad2Deg, -MaxAimAngle, MaxAimAngle) * Mathf.Deg2Rad;
    attackDir = horizontal * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
  }

  /// <summary>
  /// Inserts a call to RemoveWalledHits right after the hit list is sorted; the call neither takes
  /// nor leaves stack values.
  /// </summary>
  static IEnumerable<CodeInstruction> DropHitsBehindWalls(IEnumerable<CodeInstruction> instructions) {
    var result = instructions.ToList();
    var sort = AccessTools.Method(typeof(System.Collections.Generic.List<RaycastHit>), nameof(System.Collections.Generic.List<RaycastHit>.Sort),
      [typeof(Comparison<RaycastHit>)]);
    var index = result.FindIndex(instruction => instruction.Calls(sort));
    if (index < 0) throw new InvalidOperationException("The melee attack's hit list changed.");
    result.Insert(index + 1,
      new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureMeleeReach), nameof(RemoveWalledHits))));
    return result;
  }

  static void RemoveWalledHits() {
    if (stretchedSwing) SwingHits.RemoveAll(WalledOff);
  }

  /// <summary>
  /// Non-character hits are kept. A character hit is removed when the line from swingStart to its
  /// point, or to the collider's centre when the point is zero, meets a non-trigger solid collider.
  /// </summary>
  static bool WalledOff(RaycastHit hit) {
    if ((CharacterLayers & (1 << hit.collider.gameObject.layer)) == 0) return false;
    var target = hit.point == Vector3.zero ? hit.collider.bounds.center : hit.point;
    return Physics.Linecast(swingStart, target, SolidLayers, QueryTriggerInteraction.Ignore);
  }

  /// <summary>
  /// After each of exactly three pushes of an attack range, either an m_aiAttackRange load or a
  /// LateBiomePressure.AttackRange call, this pushes argument 0, the MonsterAI, and calls
  /// AttackRange, which replaces the range on the stack.
  /// </summary>
  static IEnumerable<CodeInstruction> GrowAttackRange(IEnumerable<CodeInstruction> instructions) {
    var result = instructions.ToList();
    var range = AccessTools.Field(typeof(ItemDataSharedData), nameof(ItemDataSharedData.m_aiAttackRange));
    var lateBiome = AccessTools.Method(typeof(LateBiomePressure), nameof(LateBiomePressure.AttackRange));
    var matches = result.Where(instruction => instruction.LoadsField(range) || instruction.Calls(lateBiome)).ToList();
    if (matches.Count != 3) throw new InvalidOperationException("MonsterAI's attack range checks changed.");
    foreach (var match in matches)
      result.InsertRange(result.IndexOf(match) + 1,
      [
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureMeleeReach), nameof(AttackRange),
          [typeof(float), typeof(MonsterAI)])),
      ]);
    return result;
  }

  internal static float AttackRange(float range, MonsterAI ai)
    => AttackRange(range, ai, (GameFields.AiCharacter(ai) as Humanoid)?.GetCurrentWeapon());

  /// <summary>
  /// When the enlargement differs from the cached Scale, the general growth is recomputed from the
  /// forward extent at the centre height of the enabled colliders' combined bounds, and cached
  /// swings are cleared.
  /// </summary>
  internal static float AttackRange(float range, MonsterAI ai, ItemDrop.ItemData? item) {
    var character = GameFields.AiCharacter(ai);
    if (!character) return range;
    var enlargement = Enlargement(character);
    if (enlargement <= 1.01f) return range;
    var body = BodyOf(character);
    if (!Mathf.Approximately(body.Scale, enlargement)) {
      body.Scale = enlargement;
      body.Swings.Clear();
      // With no enabled collider, DefaultIfEmpty yields empty bounds at the world origin;
      // Encapsulate changes the copy in all, which is then returned.
      var bounds = body.Colliders!.Where(collider => collider.enabled)
        .Select(collider => collider.bounds).DefaultIfEmpty().Aggregate((all, next) => {
          all.Encapsulate(next);
          return all;
        });
      var origin = character.transform.position;
      body.Growth = Growth(Extent(body, new Vector3(origin.x, bounds.center.y, origin.z),
        character.transform.forward), enlargement);
    }
    var attack = item?.m_shared.m_attack;
    // Attacks that are not horizontal or vertical swings, or that start from a named joint, get
    // only the general growth.
    if (attack is null || attack.m_attackType is not Attack.AttackType.Horizontal and not Attack.AttackType.Vertical ||
        !string.IsNullOrEmpty(attack.m_attackOriginJoint))
      return range + body.Growth;
    if (!body.Swings.TryGetValue(item!.m_shared, out var swing))
      body.Swings[item.m_shared] = swing = SwingGrowth(character, body, attack, character.transform.position, enlargement);
    // TargetExcess is the part of the target's radius that its colliders leave unfilled toward
    // this creature, recomputed when the target or frame changes.
    var target = GameFields.TargetCreature(ai);
    if (body.Target != target || body.TargetFrame != Time.frameCount) {
      body.Target = target;
      body.TargetFrame = Time.frameCount;
      body.TargetExcess = target ? Mathf.Max(0f, target.GetRadius() - Reach(target, character)) : 0f;
    }
    // For example, range 2, swing 1.5 and excess 0.6 give 2.9, and the result never drops below
    // range.
    return Mathf.Max(range, range + swing - body.TargetExcess);
  }

  /// <summary>
  /// Measures from the target's position at its centre height; when the two are almost vertically
  /// aligned, the radius is returned, so the excess is 0.
  /// </summary>
  static float Reach(Character target, Character creature) {
    var position = target.transform.position;
    var toward = creature.transform.position - position;
    toward.y = 0f;
    if (toward.sqrMagnitude < 1e-4f) return target.GetRadius();
    return Extent(BodyOf(target), new Vector3(position.x, target.GetCenterPoint().y, position.z), toward.normalized);
  }
}
