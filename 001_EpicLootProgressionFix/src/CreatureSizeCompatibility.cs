/*
 * Hooks three methods of the other mod, only when it is installed. Reflection first checks their
 * signatures and properties, and a mismatch throws. The global size limit becomes unlimited when a
 * creature has no settings or a non-positive maximum size. Saddle aiming is skipped where
 * SpiritMounts.Bare holds. A hover hit on a continuous body is swapped for the nearest sibling
 * collider on the camera ray.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreatureSizeCompatibility {
  /// <summary>
  /// Shared buffer, emptied after each use so it holds no colliders between calls.
  /// </summary>
  private static readonly List<Collider> bodyColliders = new List<Collider>();
  private static PropertyInfo creatureSettings;
  private static PropertyInfo maximumSize;

  internal static void Initialize(IntegrationPatches harmony) {
    if (!StarLevelSystem.Installed) {
      return;
    }

    MethodInfo global = AccessTools.Method(StarLevelSystem.Assembly.GetType(
        "StarLevelSystem.modules.Sizes.SizeModifications", true), "MaxScaleMultiplier",
        new[] {StarLevelSystem.CharacterCacheEntry});
    creatureSettings = AccessTools.Property(StarLevelSystem.CharacterCacheEntry, "CreatureSettings");
    maximumSize = AccessTools.Property(creatureSettings?.PropertyType, "MaxSizeScale");
    if (global?.ReturnType != typeof(float) || maximumSize?.PropertyType != typeof(float)) {
      throw new InvalidOperationException("StarLevelSystem's creature size limit changed.");
    }
    harmony.Patch(global, postfix: new HarmonyMethod(typeof(CreatureSizeCompatibility),
        nameof(PreserveGlobalSizing)));

    Type mounts = StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Sizes.MountScaling", true);
    // The second positional HarmonyMethod argument is a prefix, so a false return skips
    // AimAtSaddle entirely.
    harmony.Patch(AccessTools.Method(mounts, "AimAtSaddle") ?? throw new MissingMethodException(
            mounts.FullName, "AimAtSaddle"), new HarmonyMethod(typeof(CreatureSizeCompatibility),
        nameof(KeepBareAnimalHover)));
    MethodInfo hover = AccessTools.Method(mounts, "FirstHoverHit");
    if (hover?.ReturnType != typeof(bool) || hover.GetParameters().Length != 2 ||
        hover.GetParameters()[1].ParameterType != typeof(RaycastHit).MakeByRefType()) {
      throw new InvalidOperationException("StarLevelSystem's saddle aim changed.");
    }
    harmony.Patch(hover, postfix: new HarmonyMethod(typeof(CreatureSizeCompatibility),
        nameof(BodyBehindContinuousBody)));
  }

  private static bool KeepBareAnimalHover(Character creature) {
    return !SpiritMounts.Bare(creature.GetComponent<Tameable>());
  }

  /// <summary>
  /// __1 is the by-ref RaycastHit argument, so assigning it changes the hit the caller sees; a
  /// failed hover leaves it alone.
  /// </summary>
  private static void BodyBehindContinuousBody(ref RaycastHit __1, bool __result) {
    Collider hit = __1.collider;
    if (!__result || !MooseBody.IsContinuousBody(hit) || !GameCamera.instance) {
      return;
    }

    Transform view = GameCamera.instance.transform;
    Ray ray = new Ray(view.position, view.forward);
    // Candidates must be enabled, solid, on the hit's layer and struck within 50 m; the closest
    // replaces the hit, and if none qualifies the original stays.
    hit.transform.parent.GetComponentsInChildren(bodyColliders);
    float nearest = float.PositiveInfinity;
    foreach (Collider candidate in bodyColliders) {
      if (candidate != hit && candidate.enabled && !candidate.isTrigger &&
          candidate.gameObject.layer == hit.gameObject.layer &&
          candidate.Raycast(ray, out RaycastHit body, 50f) && body.distance < nearest) {
        nearest = body.distance;
        __1 = body;
      }
    }
    bodyColliders.Clear();
  }

  private static void PreserveGlobalSizing(object __0, ref float __result) {
    object settings = __0 == null ? null : creatureSettings.GetValue(__0);
    // Example: a maximum size scale of 0 gives positive infinity, removing the global cap, while
    // 1.5 leaves the original multiplier.
    if (settings == null || (float)maximumSize.GetValue(settings) <= 0f) {
      __result = float.PositiveInfinity;
    }
  }
}
