/*
 * Damage to destructibles is filtered by a per-thread scope that area effects and projectile
 * impacts open around their work. Each scope-opening prefix saves the previous scope in Harmony
 * state, and the matching finalizer puts it back. Because a finalizer runs whether the original
 * returns or throws, nested effects such as an impact followed by its splash unwind in order. The
 * Destructible damage prefix reads the current scope and skips damage to objects holding a spawn
 * area when the damage is area-wide and the object was not the direct hit.
 */
using System;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Keeps area damage from breaking spawners unless they were hit directly.
internal static class SpawnerDamageProtection
{
    // These fields identify the immediate target and area of the current damage.
    private struct DamageScope
    {
        // This says whether the current effect damages everything caught by its area.
        internal bool AreaDamage;

        // The projectile whose impact opened this scope.
        internal Projectile Projectile;

        // The destructible the projectile hit directly.
        internal Destructible DirectHit;
    }

    // Each wrapped action gets its own scope so effects can chain without races.
    [ThreadStatic]
    private static DamageScope currentScope;

    // Patches damage and the area effects that open a scope around it.
    internal static void Initialize(IntegrationPatches harmony)
    {
        Type self = typeof(SpawnerDamageProtection);
        harmony.Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage)),
            prefix: Guarded(nameof(AllowSpawnerDamage)));
        harmony.Patch(AccessTools.Method(typeof(Aoe), "OnHit"),
            prefix: Guarded(nameof(BeginArea)), finalizer: Guarded(nameof(EndScope)));
        harmony.Patch(AccessTools.Method(typeof(Attack), "DoAreaAttack"),
            prefix: Guarded(nameof(BeginArea)), finalizer: Guarded(nameof(EndScope)));
        harmony.Patch(AccessTools.Method(typeof(OverwhelmingLaunch), "DoSlam"),
            prefix: Guarded(nameof(BeginArea)), finalizer: Guarded(nameof(EndScope)));
        harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
            prefix: Guarded(nameof(BeginProjectile)), finalizer: Guarded(nameof(EndScope)));
        harmony.Patch(AccessTools.Method(typeof(Projectile), "DoAOE"),
            prefix: Guarded(nameof(BeginSplash)), finalizer: Guarded(nameof(EndScope)));

        // Priority.First + 1 orders every hook here ahead of patches registered at Priority.First.
        HarmonyMethod Guarded(string name) => new(self, name) { priority = Priority.First + 1 };
    }

    // Area damage opens a scope with no direct hit.
    private static void BeginArea(out DamageScope? __state)
    {
        // The outermost call saves a default scope, which has AreaDamage false, so after
        // unwinding, damage is allowed as usual.
        __state = currentScope;
        currentScope = new DamageScope { AreaDamage = true };
    }

    // The impact collider tells which destructible the projectile hit directly.
    private static void BeginProjectile(Projectile __instance, Collider collider, out DamageScope? __state)
    {
        __state = currentScope;
        // A missing collider or hit object leaves DirectHit null. Because projectile scopes keep
        // AreaDamage false, the impact itself may damage any destructible.
        GameObject hit = collider ? Projectile.FindHitObject(collider) : null;
        currentScope = new DamageScope
        {
            Projectile = __instance,
            DirectHit = hit ? hit.GetComponent<Destructible>() : null
        };
    }

    // A projectile's splash keeps the direct hit of the impact that started it.
    private static void BeginSplash(Projectile __instance, out DamageScope? __state)
    {
        __state = currentScope;
        // currentScope is read before it is overwritten, so the direct hit carries over only when
        // the enclosing scope belongs to this same projectile. For example, if OnHit struck a
        // spawner, its splash may still damage that spawner but no neighbouring one.
        currentScope = new DamageScope
        {
            AreaDamage = true,
            DirectHit = currentScope.Projectile == __instance ? currentScope.DirectHit : null
        };
    }

    private static void EndScope(DamageScope? __state)
    {
        // Only a saved state is restored; a null state leaves the current scope unchanged.
        if (__state != null) currentScope = (DamageScope)__state;
    }

    // Area damage skips destructibles that hold a spawn area unless it hit them directly.
    private static bool AllowSpawnerDamage(Destructible __instance)
    {
        // Non-area damage, the directly hit destructible, and objects with no SpawnArea anywhere
        // below them (inactive children included) proceed. A false result skips the original
        // Damage.
        return !currentScope.AreaDamage || currentScope.DirectHit == __instance
            || __instance.GetComponentInChildren<SpawnArea>(true) == null;
    }
}
