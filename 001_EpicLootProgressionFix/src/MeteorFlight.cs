/*
 * Steers the meteors Epic Loot summons and controls when they can land. While SummonMeteor runs,
 * the target's center is recorded. The next projectile set up during that call takes it as its
 * destination and clears it, and the finalizer clears it in any case. Until FixedUpdate sees the
 * meteor reach its destination, OnHit and shield checks are refused for it; it then calls OnHit
 * itself there. While a meteor's area blast runs, damage to player-placed pieces and plants is
 * refused.
 */
namespace EpicLootProgressionFix;

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// A meteor Epic Loot summons at a target flies to the spot the target was at when it was called
/// and detonates there. Until it arrives it ignores hits and shield generators, and while its blast
/// runs, pieces placed by players and plants take no damage.
/// </summary>
internal sealed class MeteorFlight : MonoBehaviour
{
    /// <summary>
    /// Hooks are applied by hand on the given Harmony instance, and a target method that cannot be
    /// found throws here.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        Type self = typeof(MeteorFlight);

        Hook(typeof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner), "SummonMeteor",
            "Call", finalizer: "EndCall");
        Hook(typeof(Projectile), "Setup", postfix: "Launch");
        Hook(typeof(Projectile), "OnHit", prefix: "HitAllowed", priority: Priority.Last);
        Hook(typeof(ShieldGenerator), "CheckProjectile", prefix: "ShieldApplies");

        // The blast marks itself while it runs, so the damage it deals to structures and plants
        // can be recognised.
        Hook(typeof(Projectile), "DoAOE", prefix: "BlastStarted", finalizer: "BlastEnded");
        Hook(typeof(WearNTear), "Damage", prefix: "Struck");
        Hook(typeof(Destructible), "Damage", prefix: "Struck");

        void Hook(Type type, string method, string prefix = null, string postfix = null,
            string finalizer = null, int priority = Priority.Normal)
        {
            MethodInfo original = AccessTools.Method(type, method) ??
                throw new InvalidOperationException($"Meteor flight hook moved: {type.Name}.{method}");
            // Only prefixes take the given priority; postfixes and finalizers use the default.
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(self, prefix) { priority = priority },
                postfix == null ? null : new HarmonyMethod(self, postfix), null,
                finalizer == null ? null : new HarmonyMethod(self, finalizer), null);
        }
    }

    /// <summary>
    /// The flag is set only when the blasting projectile carries MeteorFlight, so other blasts deal
    /// damage as usual.
    /// </summary>
    private static void BlastStarted(Projectile __instance) =>
        blasting = __instance.TryGetComponent(out MeteorFlight _);

    /// <summary>
    /// The flag is cleared even when DoAOE throws, and the exception is passed on unchanged.
    /// </summary>
    private static Exception BlastEnded(Exception __exception)
    {
        blasting = false;
        return __exception;
    }

    /// <summary>
    /// Returning false skips the damage: during a meteor blast a piece placed by a player or any
    /// plant is spared, while everything else is hit.
    /// </summary>
    private static bool Struck(UnityEngine.Component __instance) => !blasting ||
        (!__instance.TryGetComponent(out Piece raised) || !raised.IsPlacedByPlayer()) &&
        !__instance.TryGetComponent(out Plant _);

    private static void Call(Character target) => called = RangedHitConfirmation.Center(target);

    private static void EndCall() => called = null;

    /// <summary>
    /// Only the first projectile set up during a summon gets a flight, because called is cleared as
    /// soon as it is used.
    /// </summary>
    private static void Launch(Projectile __instance, Vector3 velocity)
    {
        if (called == null)
            return;
        MeteorFlight flight = __instance.gameObject.AddComponent<MeteorFlight>();
        flight.destination = called.Value;
        flight.direction = velocity.normalized;
        called = null;
    }

    /// <summary>
    /// Projectiles without the component are unaffected; a meteor in flight ignores every collision
    /// until it arrives.
    /// </summary>
    private static bool HitAllowed(Projectile __instance) =>
        !__instance.TryGetComponent(out MeteorFlight ours) || ours.arrived;

    private static bool ShieldApplies(Projectile projectile) =>
        !projectile.TryGetComponent(out MeteorFlight _);

    private void FixedUpdate()
    {
        // Arrival is when the vector to the destination no longer points along the launch
        // direction: moving along +x toward x = 10, the meteor arrives at x ≥ 10 even if it
        // overshoots between physics steps.
        if (arrived || Vector3.Dot(destination - transform.position, direction) > 0f)
            return;

        // Setting arrived before OnHit lets HitAllowed pass this call and keeps FixedUpdate from
        // firing it again.
        arrived = true;
        GetComponent<Projectile>().OnHit(null, destination, false, Vector3.up);
    }

    private static Vector3? called;
    private static bool blasting;
    private Vector3 destination;
    private Vector3 direction;
    private bool arrived;
}
