/*
 * Defers Epic Loot meteor summons that come from the local player's projectile hits until the hit
 * has settled, then replays them. Fire and Fired bracket a burst so that Launched can tag each
 * projectile Setup creates with a shared Burst. Impact and Impacted expose that burst as Landing
 * while OnHit runs, tying any summon raised inside the hit to it. Hold records such a summon as a
 * Call instead of running it, and Tick, which must be called regularly, releases each call once
 * its waits lapse. Targets reported through Killed count as dead for fifteen seconds.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Holds Epic Loot's meteor summons that come from the local player's projectile bursts until the
/// burst's projectiles have landed, the hit is confirmed, or a remote target's health shows the
/// hit, and then summons the meteor at the recorded spot. A summon at a dead target is not cast;
/// the meteor charges are restored instead.
/// </summary>
internal static class MeteorTiming
{
    /// <summary>
    /// Waits count from when the summon was held: projectiles get 0.1 s to land, hit confirmation 1
    /// s and a remote target's health 2 s; kills are kept for 15 s.
    /// </summary>
    private const float FlightWait = 0.1f;
    private const float ConfirmationWait = 1f;
    private const float HealthWait = 2f;
    private const float KillMemory = 15f;

    /// <summary>
    /// The projectiles the local player fired in one FireProjectileBurst call.
    /// </summary>
    internal sealed class Burst
    {
        internal readonly List<Projectile> Projectiles = new List<Projectile>();
    }

    /// <summary>
    /// Burst of the projectile whose OnHit is running, or null; nested hits restore the outer value
    /// when they finish.
    /// </summary>
    internal static Burst Landing { get; private set; }

    internal static void Initialize(IntegrationPatches harmony)
    {
        MethodInfo Required(Type type, string method) =>
            AccessTools.Method(type, method) ?? throw new InvalidOperationException(
                $"Meteor timing hook moved: {type.Name}.{method}");

        Type self = typeof(MeteorTiming);
        MethodInfo summonMethod = Required(typeof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner),
            "SummonMeteor");
        summon = AccessTools.MethodDelegate<Action<Player, Character, float>>(summonMethod);
        showCharge = AccessTools.MethodDelegate<Action<Player>>(
            Required(typeof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner), "ShowIndicator"));
        harmony.Patch(
            Required(typeof(Attack), "FireProjectileBurst"),
            new HarmonyMethod(self, nameof(Fire)), null, null,
            new HarmonyMethod(self, nameof(Fired)), null);
        harmony.Patch(
            Required(typeof(Projectile), "Setup"), null, new HarmonyMethod(self, nameof(Launched)),
            null, null, null);
        harmony.Patch(Required(typeof(Projectile), "OnHit"),
            new HarmonyMethod(self, nameof(Impact)) { priority = Priority.High },
            null, null, new HarmonyMethod(self, nameof(Impacted)), null);
        harmony.Patch(summonMethod, new HarmonyMethod(self, nameof(Hold)) { priority = Priority.High },
            null, null, null, null);
    }

    /// <summary>
    /// The Unity null check comes first, so a destroyed projectile has no burst.
    /// </summary>
    internal static Burst Of(Projectile projectile) =>
        !projectile || !Bursts.TryGetValue(projectile, out Burst found) ? null : found;

    /// <summary>
    /// ZDOID.None is ignored, so targets without an id are never recorded as killed.
    /// </summary>
    internal static void Killed(ZDOID target)
    {
        if (target != ZDOID.None)
            Kills[target] = Time.time;
    }

    /// <summary>
    /// The outer burst is kept as state; bursts of other characters and bonus hits set firing to
    /// null, so their projectiles go untagged.
    /// </summary>
    private static void Fire(Attack __instance, out Burst __state)
    {
        __state = firing;
        firing = GameFields.AttackCharacter(__instance) is Player player &&
                 player == Player.m_localPlayer && !HitSource.IsBonusHit
            ? new Burst()
            : null;
    }

    /// <summary>
    /// The outer burst is restored even when firing throws.
    /// </summary>
    private static Exception Fired(Exception __exception, Burst __state)
    {
        firing = __state;
        return __exception;
    }

    /// <summary>
    /// Projectiles of other owners, and those set up while a held summon is being released, are not
    /// tagged.
    /// </summary>
    private static void Launched(Projectile __instance, Character owner)
    {
        if (firing == null || releasing || owner != Player.m_localPlayer)
            return;
        // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
        // first.
        Bursts.Remove(__instance);
        Bursts.Add(__instance, firing);
        firing.Projectiles.Add(__instance);
    }

    private static void Impact(Projectile __instance, out Burst __state)
    {
        __state = Landing;
        Landing = Of(__instance);
    }

    private static Exception Impacted(Exception __exception, Burst __state)
    {
        Landing = __state;
        return __exception;
    }

    private static bool Hold(Player __0, Character __1, float __2)
    {
        // Calling summon re-enters the patched SummonMeteor, and this flag lets that replay run
        // straight through.
        if (releasing)
            return true;

        // A summon that RangedHitConfirmation replays brings its own burst, target id and death
        // state; otherwise these come from the live target and the burst now landing.
        bool replayed = RangedHitConfirmation.Replayed(__1, out Burst replayedBurst,
            out ZDOID replayedTarget, out bool replayedDead);
        Call call = new Call
        {
            Player = __0, Target = __1, Fire = __2, Started = Time.time,
            TargetId = replayed ? replayedTarget : __1 ? __1.GetZDOID() : ZDOID.None,
            Spot = replayed || __1 ? RangedHitConfirmation.Center(__1) : Vector3.zero,
            Burst = replayed ? replayedBurst : Landing,
        };
        // A summon at a dead target is dropped and the charges are refilled.
        if (replayedDead || Dead(call))
        {
            Keep(call);
            return false;
        }

        ZNetView view = !replayed && __1 ? __1.GetComponent<ZNetView>() : null;
        // A target owned by another client can only show the hit through its synced health, so its
        // current health is stored for comparison.
        call.Remote = view && view.IsValid() && !view.IsOwner();
        if (call.Remote)
            call.Health = __1.GetHealth();
        else if (call.Burst == null)
            return true;
        Calls.Add(call);
        return false;
    }

    /// <summary>
    /// First forgets kills older than KillMemory, at most every two seconds, then keeps each call
    /// for as long as any of its waits still holds.
    /// </summary>
    internal static void Tick()
    {
        if (Kills.Count > 0 && Time.time >= nextForget)
        {
            nextForget = Time.time + 2f;
            float forget = Time.time - KillMemory;
            foreach (ZDOID target in Kills.Where(kill => kill.Value < forget)
                         .Select(kill => kill.Key).ToArray())
                Kills.Remove(target);
        }

        int index = 0;
        while (index < Calls.Count)
        {
            Call call = Calls[index];
            float waiting = Time.time - call.Started;
            // Half a tenth of a second after the hold, an unlanded burst projectile keeps the call
            // waiting; from 0.1 s on, this reason ends even if it never lands.
            bool landing = waiting < FlightWait && call.Burst != null &&
                call.Burst.Projectiles.Any(projectile => projectile && !DidHit(projectile));
            bool confirming = waiting < ConfirmationWait &&
                RangedHitConfirmation.Confirming(call.Burst);
            // A remote call waits until the target's health drops below the stored value or 2 s
            // pass; a target that is gone ends the wait.
            bool unsettled = waiting < HealthWait && call.Remote && call.Target &&
                call.Target.GetHealth() >= call.Health;
            if (landing || confirming || unsettled)
            {
                index++;
                continue;
            }
            // The index is not advanced after a removal, so the following call is not skipped.
            Calls.RemoveAt(index);

            // A call whose player is gone or no longer local is dropped without a summon or a
            // refund.
            if (call.Player && call.Player == Player.m_localPlayer)
            {
                if (Dead(call))
                    Keep(call);
                else
                {
                    // The finally block clears releasing even if summoning throws, so later
                    // summons are held again.
                    releasing = true;
                    try
                    {
                        // WithCenter is given the spot recorded when the summon was held, for as
                        // long as the summon runs.
                        RangedHitConfirmation.WithCenter(call.Target, call.Spot,
                            () => summon(call.Player, call.Target, call.Fire));
                    }
                    finally
                    {
                        releasing = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A target is dead if it is gone, dead, at zero health or reported through Killed within the
    /// memory window.
    /// </summary>
    private static bool Dead(Call call) => !call.Target || call.Target.IsDead() ||
        call.Target.GetHealth() <= 0f || Kills.ContainsKey(call.TargetId);

    // The meteor is not cast at a dead target, so the charges are refilled.
    private static void Keep(Call call)
    {
        if (!call.Player || call.Player != Player.m_localPlayer)
            return;
        // The count is set straight to the maximum rather than raised by one.
        Charges() = EpicLoot.MagicItemEffects.Shards.MeteorSummoner.MaxChargeCount;
        showCharge(call.Player);
    }

    private static Action<Player, Character, float> summon;
    private static Action<Player> showCharge;
    private static Burst firing;
    private static bool releasing;
    private static float nextForget;

    private static readonly ConditionalWeakTable<Projectile, Burst> Bursts =
        new ConditionalWeakTable<Projectile, Burst>();
    private static readonly List<Call> Calls = new List<Call>();
    private static readonly Dictionary<ZDOID, float> Kills = new Dictionary<ZDOID, float>();
    /// <summary>
    /// A missing charge field throws when the class initialises.
    /// </summary>
    private static readonly AccessTools.FieldRef<int> Charges = AccessTools.StaticFieldRefAccess<int>(
        AccessTools.Field(typeof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner), "_charges") ??
        throw new InvalidOperationException("EpicLoot's meteor charge moved."));
    private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
        AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

    private sealed class Call
    {
        internal Player Player;
        internal Character Target;
        internal ZDOID TargetId;
        internal Vector3 Spot;
        internal float Fire;
        internal float Started;
        internal float Health;
        internal Burst Burst;
        internal bool Remote;
    }
}
