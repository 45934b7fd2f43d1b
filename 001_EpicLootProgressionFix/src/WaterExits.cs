/*
 * Lifts submerged, AI-driven creatures onto nearby shore when their swimming stalls. A prefix on
 * the character's motion update (Steer) replaces the move and look direction with a heading chosen
 * earlier. A postfix (Climb) probes at most every quarter second, checks whether the body has
 * moved, and then either places it onto a found ledge or picks a new heading. Both share one State
 * per character, kept in a weak table so entries vanish with the character. Top finds a walkable
 * crest by raycast, TryTop checks clearance and moves the body there, and TryAhead repeats TryTop
 * at three reaches.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class WaterExits
{
    /// <summary>How long a character may fail to gain ground before it steers elsewhere for a while.</summary>
    private const float Patience = 2f;
    /// <summary>How far horizontally counts as progress, in metres.</summary>
    private const float Progress = 0.5f;
    /// <summary>How far a shoreline may be above the surface, in metres.</summary>
    private const float MaxLedge = 2.5f;
    /// <summary>How far a runner looks around for somewhere to climb out, in metres.</summary>
    private const float Search = 14;
    /// <summary>How often a runner looks again, so a pursuit does not look every frame.</summary>
    private const float Interval = 0.25f;
    /// <summary>How long a chosen way out is held before looking again.</summary>
    private const float Heading = 6f;
    
    /// <summary>
    /// Per-character record: Anchor and Since mark where and when the body last made progress,
    /// UnderSince when a crest overhead was first seen, Heading and HeadingUntil the steered
    /// direction and its expiry, and NextProbe the throttle. A value of -1 or 0 means the timer is
    /// not running.
    /// </summary>
    private sealed class State
    {
        internal Vector3 Anchor;
        internal float Since = -1;
        internal float UnderSince = -1;
        internal Vector3 Heading;
        internal float NextProbe;
        internal float HeadingUntil;
    }

    /// <summary>
    /// Weak keys let a destroyed character's State be collected without any explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, State> States = new();
    /// <summary>
    /// Ground for a shoreline is terrain and static geometry only, so a crest is never found on
    /// built pieces or on characters.
    /// </summary>
    private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain");
    /// <summary>
    /// The clearance check at the landing point also counts pieces, vehicles and characters, so the
    /// body is never placed inside them.
    /// </summary>
    private static readonly int Blocking = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle", "character", "character_net");

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Throws at startup when the method cannot be found, instead of running silently without
        // the steering.
        var updateMotion = AccessTools.Method(typeof(Character), "UpdateMotion")
                           ?? throw new InvalidOperationException("Character's motion update moved.");
        // Steer runs before the motion update so its direction is used this frame; Climb runs
        // after it, once the game has moved the body.
        harmony.Patch(updateMotion, new HarmonyMethod(typeof(WaterExits), nameof(Steer)),
            new HarmonyMethod(typeof(WaterExits), nameof(Climb)));
    }
    
    /// <summary>Whether the body may be carried at all; everything else keeps the game's own path.</summary>
    private static bool Eligible(Character character)
    {
        if (character.IsPlayer() || !character.InWater())
            return false;
        var ai = character.GetBaseAI();
        // Monsters that avoid land are left in the water.
        if (!ai || ai is MonsterAI { m_avoidLand: true })
            return false;
        // IsOwner limits the move to the instance that simulates the character, which matters
        // because TryTop also writes the networked position.
        return !character.IsBoss() && !character.IsFlying() && !character.HaveRider() && !character.IsAttached()
               && character.IsOwner();
    }
    
    private static void Steer(Character __instance)
    {
        // Only a heading whose HeadingUntil still lies ahead is applied; Climb sets it to 0 on
        // reset, which ends steering at once.
        if (__instance.IsPlayer() || !__instance.InWater() || !States.TryGetValue(__instance, out var state)
            || state.HeadingUntil < Time.time || !Eligible(__instance))
            return;
        // Overrides the direction the AI set for this update and turns the body to face it.
        GameFields.MoveDirection(__instance) = state.Heading;
        __instance.SetLookDir(state.Heading);
    }
    
    /// <summary>
    /// The low body can meet shore already at the surface without either continuing or completing the step.
    /// Direction addresses that plane from both sides; this adds the vertical contact a swimmer lacks.
    /// </summary>
    private static void Climb(Character __instance)
    {
        if (!Eligible(__instance))
            return;
        var state = States.GetOrCreateValue(__instance);
        var now = Time.time;
        var surface = __instance.GetLiquidLevel();
        var position = __instance.transform.position;
        // A body within 0.3 m of the surface does not count as stuck, so all timers and the
        // heading are cleared.
        if (position.y > surface - 0.3f)
        {
            state.Since = state.UnderSince = -1;
            state.HeadingUntil = 0;
            return;
        }
        if (now < state.NextProbe) return;
        state.NextProbe = now + Interval;
        var capsule = GameFields.CharacterCollider(__instance);
        // The capsule radius is scaled by the larger horizontal scale, e.g. 0.4 at scale 2 gives
        // 0.8; without a capsule it falls back to 0.5 m.
        var radius = capsule ? capsule.radius * Mathf.Max(capsule.transform.lossyScale.x, capsule.transform.lossyScale.z) : 0.5f;

        // A crest closer than the body's height is a step it would take itself, where no overhead
        // test can run ahead of it. One above does not move on its own, so it can lift outright.
        if (Top(position, surface, out var under) && under.y > position.y + 0.5f)
        {
            // UnderSince is set only on the first sighting and is cleared below once the crest is
            // no longer overhead.
            if (state.UnderSince < 0) state.UnderSince = now;
            var held = now - state.UnderSince;
            // Entering and rising would take it up the same face a little earlier. Counting from the first
            // sighting means it must have waited out the whole patience, while reacquisition is not delayed.
            if (held >= Patience && TryTop(__instance, capsule, radius, position, surface))
                Reset();
            // Returns even when the lift fails, so no heading logic runs while a crest stands over
            // the body.
            return;
        }
        state.UnderSince = -1;

        // Horizontal part of the AI's chosen move, used to judge whether it is trying to go
        // anywhere.
        var moving = GameFields.MoveDirection(__instance);
        moving.y = 0;
        // A corrective call that fails still consumes the tick until another direction or the patience expires.
        if (state.HeadingUntil >= now)
        {
            if (TryAhead(__instance, capsule, radius, position, state.Heading, surface)) Reset();
            return;
        }
        // Moving more than Progress metres horizontally from the Anchor restarts the count, so
        // only staying in place for Patience seconds counts as stuck; e.g. drifting 0.6 m within
        // 1.5 s starts the wait over.
        if (state.Since < 0 || Utils.DistanceXZ(position, state.Anchor) > Progress)
        {
            state.Anchor = position;
            state.Since = now;
            return;
        }
        if (now - state.Since < Patience) return;
        // Restarts the patience window, so the next attempt waits another full Patience.
        state.Since = now;
        // Continuing the same plane along its new heading needs no new choice while progress is still possible.
        if (moving.sqrMagnitude > 0.01f && TryAhead(__instance, capsule, radius, position, moving.normalized, surface)) {
            Reset();
            return;
        }
        // Otherwise the body stays put, with nothing anywhere reachable to step onto.
        var target = __instance.GetBaseAI() is MonsterAI monster ? monster.GetTargetCreature() : null;
        // With neither a target nor a move direction there is nothing to steer toward.
        if (!target && moving.sqrMagnitude <= 0.01f) return;

        var best = float.MaxValue;
        // Scans 16 headings 22.5 degrees apart and samples each every 2 m from 2 m out to Search,
        // which is 7 samples per heading.
        for (var i = 0; i < 16; i++)
        {
            var heading = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
            for (var distance = 2f; distance <= Search; distance += 2)
            {
                var point = position + heading * distance;
                if (!Top(point, surface, out _)) continue;
                // The score favours short swims that also end near the target; e.g. shore at 4 m
                // with the target 10 m beyond scores 14 and loses to shore at 6 m with the target
                // 3 m beyond, which scores 9.
                var score = distance + (target ? Utils.DistanceXZ(point, target.transform.position) : 0);
                // Both branches break, so only the nearest shore point on each heading is scored.
                if (score >= best) break;
                best = score;
                state.Heading = heading;
                break;
            }
        }
        // The heading is steered for Heading seconds only when some shore was found; otherwise the
        // old expiry stands.
        if (best < float.MaxValue) state.HeadingUntil = now + Heading;

        // Clears all timers and steering after a successful lift.
        void Reset()
        {
            state.Since = state.UnderSince = -1;
            state.HeadingUntil = 0;
        }
    }

    /// <summary>
    /// The capsule ahead of the body, probed a little out and a little on, so a lip it will stop on
    /// is found rather than the one it just missed.
    /// </summary>
    private static bool TryAhead(Character character, CapsuleCollider capsule, float radius, Vector3 position, Vector3 direction, float surface)
    {
        // Probes at the radius plus 0.6, 1.2 and 1.8 m ahead, nearest first, and stops at the
        // first spot that accepts the body.
        for (var step = 1; step <= 3; step++)
        {
            var reach = step * 0.6f;
            if (TryTop(character, capsule, radius, position + direction * (radius + reach), surface))
                return true;
        }
        return false;
    }
    
    private static bool Top(Vector3 probe, float surface, out Vector3 point)
    {
        point = default;
        // Casts down from MaxLedge + 0.5 above the surface over MaxLedge + 1, so the ray ends 0.5
        // m below the surface; e.g. with the surface at 30 it runs from 33 down to 29.5.
        if (!Physics.Raycast(new Vector3(probe.x, surface + MaxLedge + 0.5f, probe.z), Vector3.down,
                out var hit, MaxLedge + 1f, Solid,
                QueryTriggerInteraction.Ignore))
            return false;
        // Rejects slopes whose normal points less than 0.7 upward, and hits more than 0.2 m below
        // the surface or more than MaxLedge above it.
        if (hit.normal.y < 0.7f || hit.point.y < surface - 0.2f || hit.point.y > surface + MaxLedge)
            return false;
        point = hit.point;
        return true;
    }

    /// <summary>
    /// The step always goes to the shoreline's own measured height. The rigidbody follows directly, as a
    /// position already on solid ground would rather than being eased there over frames.
    /// </summary>
    private static bool TryTop(Character character, CapsuleCollider capsule, float radius, Vector3 probe, float surface)
    {
        if (!Top(probe, surface, out var point)) return false;
        // Lands 5 cm above the hit point so the body does not start inside the ground.
        var target = point + Vector3.up * 0.05f;
        var body = character.GetComponent<Rigidbody>();
        if (capsule)
        {
            // Uses the scaled capsule height, never less than one diameter.
            var height = Mathf.Max(capsule.height * capsule.transform.lossyScale.y, radius * 2);
            // Tests the space the body would fill, raised slightly off the landing point so the
            // ground itself is not counted.
            var hits = Physics.OverlapCapsule(target + Vector3.up * (radius + 0.05f),
                target + Vector3.up * (height - radius), radius, Blocking, QueryTriggerInteraction.Ignore);
            // The character's own colliders share its rigidbody and are ignored; any other
            // collider cancels the lift.
            if (hits.Any(hit => hit.attachedRigidbody != body)) return false;
        }
        // Moves the transform and the rigidbody together and zeroes velocity, so the physics step
        // does not carry the old swimming motion on.
        character.transform.position = body.position = target;
        body.linearVelocity = Vector3.zero;
        // Writes the new position to the networked object so other clients get the lifted
        // position.
        GameFields.OwnView(character)?.GetZDO()?.SetPosition(target);
        return true;
    }
}
