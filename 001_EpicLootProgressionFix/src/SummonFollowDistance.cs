/*
 * Replaces the game's follow step for companions whose leader is a player. Each call measures the
 * horizontal edge-to-edge gap to the player and compares it with a target of two body lengths,
 * which is at least five units for followers. It then either stops the companion or hands movement
 * to SummonedFollowers.MoveTo. Per-AI state lives in a weak table, so capsule lookups happen once
 * and a resting flag gives hysteresis. A static flag is set only around that MoveTo call, which
 * lets the patched arrival check use 3D distance across floors.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// The supported ground companion movement path.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
static class SummonFollowDistance
{
    private const float BodyLengths = 2f;
    private const float FollowerGap = 5f;
    private const float ResumeMargin = 2f;
    private const float RunMargin = 7f;
    /// <summary>
    /// Keyed weakly, so a destroyed AI's cached state can be collected without explicit removal.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BaseAI, State> States = new();

    /// <summary>
    /// Capsule and Body are resolved on the first follow. Resting records whether the last call
    /// stopped the companion, and RunSpeed keeps the last horizontal speed seen while running.
    /// </summary>
    private sealed class State { internal CapsuleCollider Capsule; internal CapsuleCollider Body; internal bool Resting; internal float RunSpeed; }

    /// <summary>
    /// Prefers the capsule on the registered prefab of this network object over the live one. It
    /// falls back to the given capsule when the view is invalid, the scene is absent or the prefab
    /// has no capsule.
    /// </summary>
    internal static CapsuleCollider GameBody(CapsuleCollider capsule)
    {
        ZNetView creatureView = capsule.GetComponent<ZNetView>();
        GameObject prefab = creatureView && creatureView.IsValid() && ZNetScene.instance ? ZNetScene.instance.GetPrefab(creatureView.GetZDO().GetPrefab()) : null;
        CapsuleCollider gameCapsule = prefab ? prefab.GetComponent<CapsuleCollider>() : null;
        return gameCapsule ? gameCapsule : capsule;
    }

    private static float BodyLength(CapsuleCollider body, Transform creature)
    {
        // Only a capsule lying along z (direction 2) uses its height lengthwise; other axes use
        // the diameter. Example: height 3, radius 0.5 and scale z 2 give max(3, 1) * 2 = 6.
        float length = (body.direction == 2 ? Mathf.Max(body.height, body.radius * 2f) : body.radius * 2f) * creature.lossyScale.z;
        return length;
    }

    internal static float Gap(CapsuleCollider capsule, Player player)
    {
        return Gap(capsule, GameBody(capsule), player);
    }

    private static float Gap(CapsuleCollider capsule, CapsuleCollider body, Player player)
    {
        // The distance runs from the capsule's world centre, minus half the body length and the
        // player's radius. It goes negative when the bodies overlap.
        return Utils.DistanceXZ(capsule.transform.TransformPoint(capsule.center), player.transform.position) - BodyLength(body, capsule.transform) / 2f - player.GetRadius();
    }

    internal static float TargetGap(CapsuleCollider capsule)
    {
        return TargetGap(capsule, GameBody(capsule), SummonOwnership.CompanionOf(capsule.GetComponent<Character>()) == SummonOwnership.Companion.Follower);
    }

    private static float TargetGap(CapsuleCollider capsule, CapsuleCollider body, bool follower)
    {
        // Example: a body length of 1.5 gives 3; a follower gets max(3, 5) = 5.
        return Mathf.Max(BodyLengths * BodyLength(body, capsule.transform), follower ? FollowerGap : 0f);
    }

    internal static float Slide(Character creature, float speed)
    {
        // Zero, negative or NaN acceleration yields no slide and avoids dividing by zero.
        if (!(creature.m_acceleration > 0f)) return 0f;
        // Clamped at zero, so speeds below the acceleration add nothing. Example: speed 6,
        // acceleration 2 and fixedDeltaTime 0.02 give 6 * (3 - 1) * 0.02 / 2 = 0.12.
        return Mathf.Max(0f, speed * (speed / creature.m_acceleration - 1f) * Time.fixedDeltaTime / 2f);
    }

    private static bool Prefix(BaseAI __instance, GameObject go, float dt)
    {
        Character ai = GameFields.AiCharacter(__instance);
        Player leader = go ? go.GetComponent<Player>() : null;
        SummonOwnership.Companion relation = SummonOwnership.CompanionOf(ai);
        // Non-player leaders and creatures with no companion relation keep the native Follow.
        if (!leader || relation == SummonOwnership.Companion.None) return true;
        if (!States.TryGetValue(__instance, out State state))
        {
            CapsuleCollider gameplayCapsule = ai.GetComponent<CapsuleCollider>();
            States.Add(__instance, state = new State { Capsule = gameplayCapsule, Body = gameplayCapsule ? GameBody(gameplayCapsule) : null });
        }
        // A creature without a capsule keeps native following; the cached null stops repeated
        // lookups.
        if (!state.Capsule) return true;
        float gap = Gap(state.Capsule, state.Body, leader);
        float targetGap = TargetGap(state.Capsule, state.Body, relation == SummonOwnership.Companion.Follower);
        Vector3 velocity = GameFields.CurrentVelocity(ai);
        velocity.y = 0f;
        float speed = velocity.magnitude;
        // Updated only while running, so the run threshold below keeps using the last running
        // speed while the companion walks.
        if (ai.IsRunning()) state.RunSpeed = speed;
        // Slide plus half this frame's travel. It is added to the stop threshold so the companion
        // halts before overshooting.
        float forwardSweep = Slide(ai, speed) + speed * dt / 2f;
        float floorSpan = Mathf.Abs(leader.transform.position.y - ai.transform.position.y);
        // The height difference counts as one floor when it is at most 1 or no more than the
        // horizontal distance; for example, 3 up and 5 across.
        bool sameFloor = floorSpan <= 1f || floorSpan <= Utils.DistanceXZ(leader.transform.position, ai.transform.position);
        // While resting, the threshold widens to at least ResumeMargin. Example: target 5 and
        // sweep 0.3 keep a resting companion stopped until the gap exceeds 7.
        if (sameFloor && gap <= targetGap + (state.Resting ? Mathf.Max(ResumeMargin, forwardSweep) : forwardSweep))
        {
            state.Resting = true;
            __instance.StopMoving();
            return false;
        }
        state.Resting = false;
        bool acrossFloors = followingAcrossFloors;
        followingAcrossFloors = !sameFloor;
        // The previous flag is restored in finally, so a throwing MoveTo can't leave it set.
        // Running starts beyond the target plus RunMargin plus the slide at the remembered run
        // speed.
        try { SummonedFollowers.MoveTo(__instance, dt, go.transform.position, 0f, gap > targetGap + RunMargin + Slide(ai, state.RunSpeed)); }
        finally { followingAcrossFloors = acrossFloors; }
        return false;
    }

    // Native arrival is planar; same-floor destinations and waypoints stay planar.
    private static bool followingAcrossFloors;

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
    private static class Arrival
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(typeof(Utils), nameof(Utils.DistanceXZ))), AccessTools.Method(typeof(Arrival), nameof(Distance)), 2, "The navigation destination or waypoint arrival check changed.");
        }

        private static float Distance(Vector3 first, Vector3 second)
        {
            // Planar unless this is an across-floors follow and the height difference exceeds 1.
            // Otherwise a companion directly below its target would count as arrived.
            if (!followingAcrossFloors || !(Mathf.Abs(first.y - second.y) > 1f)) return Utils.DistanceXZ(first, second);
            return Vector3.Distance(first, second);
        }
    }
}
