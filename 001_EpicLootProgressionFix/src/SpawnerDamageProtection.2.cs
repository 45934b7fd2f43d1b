/*
 * Blocks Destructible.Damage on objects that contain a SpawnArea when the damage arrives inside an
 * area attack, an Aoe hit or a projectile splash, while the projectile's direct target can still
 * be damaged. Each patched entry point saves the thread-static DamageScope in its prefix and puts
 * it back in its finalizer. Because the finalizer also runs on exceptions, nested calls see the
 * right context, and a failed call does not leave its scope behind. AllowSpawnerDamage reads
 * whichever scope is current at the moment damage is applied.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Preserves normal spawner destruction while rejecting damage that reaches a
/// spawner through an explosive, projectile splash or similar area-effect
/// attack.
/// </summary>
internal static class SpawnerDamageProtection
{
  /// <summary>
  /// ThreadStatic keeps each thread's scope separate; the default scope has AreaDamage false, so
  /// damage outside any patched call passes.
  /// </summary>
  [ThreadStatic]
  private static DamageScope currentScope;

  internal static void Initialize(Harmony harmony)
  {
    Type type = typeof(SpawnerDamageProtection);

    // Priority.First + 1 runs these patches ahead of patches registered at Priority.First on the
    // same methods.
    harmony.Patch(
        AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage)),
        prefix: new HarmonyMethod(type, nameof(AllowSpawnerDamage))
        { priority = Priority.First + 1 });
    harmony.Patch(
        AccessTools.Method(typeof(Aoe), nameof(Aoe.OnHit)),
        prefix: new HarmonyMethod(type, nameof(BeginArea))
        { priority = Priority.First + 1 },
        finalizer: new HarmonyMethod(type, nameof(EndScope))
        { priority = Priority.First + 1 });
    harmony.Patch(
        AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack)),
        prefix: new HarmonyMethod(type, nameof(BeginArea))
        { priority = Priority.First + 1 },
        finalizer: new HarmonyMethod(type, nameof(EndScope))
        { priority = Priority.First + 1 });
    harmony.Patch(
        AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit)),
        prefix: new HarmonyMethod(type, nameof(BeginProjectile))
        { priority = Priority.First + 1 },
        finalizer: new HarmonyMethod(type, nameof(EndScope))
        { priority = Priority.First + 1 });
    harmony.Patch(
        AccessTools.Method(typeof(Projectile), nameof(Projectile.DoAOE)),
        prefix: new HarmonyMethod(type, nameof(BeginSplash))
        { priority = Priority.First + 1 },
        finalizer: new HarmonyMethod(type, nameof(EndScope))
        { priority = Priority.First + 1 });
  }

  private static void BeginArea(out DamageScope? __state)
  {
    // The previous scope goes into __state so that EndScope can restore it after this call ends.
    __state = currentScope;
    currentScope = new DamageScope { AreaDamage = true };
  }

  private static void BeginProjectile(
      Projectile __instance, Collider collider, out DamageScope? __state)
  {
    __state = currentScope;
    // The destructible hit directly is recorded so that a splash from this same projectile does
    // not block damage to it.
    GameObject hit = collider ? Projectile.FindHitObject(collider) : null;
    currentScope = new DamageScope
    {
      Projectile = __instance,
      DirectHit = hit ? hit.GetComponent<Destructible>() : null
    };
  }

  private static void BeginSplash(Projectile __instance, out DamageScope? __state)
  {
    __state = currentScope;
    // DirectHit is carried over only when the enclosing scope belongs to this projectile; e.g. a
    // projectile that hits a spawner and then explodes still damages that spawner, but other
    // spawners in the blast are spared.
    currentScope = new DamageScope
    {
      AreaDamage = true,
      DirectHit = currentScope.Projectile == __instance
          ? currentScope.DirectHit : null
    };
  }

  private static void EndScope(DamageScope? __state)
  {
    // Restores the scope saved by the matching prefix; a saved value with no content leaves the
    // current scope unchanged.
    if (__state.HasValue)
      currentScope = __state.Value;
  }

  private static bool AllowSpawnerDamage(Destructible __instance)
  {
    // Damage passes when no area scope is active, when the target is this scope's direct hit, or
    // when neither the target nor any of its children, including inactive ones, has a SpawnArea.
    return !currentScope.AreaDamage ||
           currentScope.DirectHit == __instance ||
           !__instance.GetComponentInChildren<SpawnArea>(true);
  }

  /// <summary>
  /// Projectile is set only by BeginProjectile, which leaves AreaDamage false, so a direct
  /// projectile hit is never blocked.
  /// </summary>
  private struct DamageScope
  {
    internal bool AreaDamage;
    internal Projectile Projectile;
    internal Destructible DirectHit;
  }
}
