/*
 * Decides which peer owns bounty spawner ZDOs, and changes how EpicLoot completes and describes
 * bounties. A peer qualifies for a spawner when the game's own active area covers it, or when the
 * spawner lies within Reach of the peer and its whole 3×3 zone block is near and loaded for that
 * peer. A current owner gets an extra KeepMargin, so ownership does not flip at the edge. A set
 * Slain flag now completes a bounty, already slain bounties still in progress are completed when
 * save data is read, and either path refreshes Andvaranaut tracking.
 */
using System.Linq;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BountyArrivalRange
{
    private const float BeyondCircle = 50f;
    private const float KeepMargin = 32f;

    private static readonly int SpawnerPrefab = "EL_SpawnController".GetStableHashCode();

    internal static bool IsSpawner(ZDO data) => data.GetPrefab() == SpawnerPrefab;

    /// <summary>
    /// Example: with a treasure map configured and an area radius R, a new owner must be within R +
    /// 50 and a current one within R + 82; without a map these become 50 and 82.
    /// </summary>
    internal static float Reach => (AdventureDataManager.Config?.TreasureMap == null
                                       ? 0f
                                       : MinimapController.AreaRadius)
                                   + BeyondCircle;

    internal static bool Keeps(ZDO spawner) => Qualifies(spawner, spawner.GetOwner(), true);

    /// <summary>
    /// Unlike Claim, this can release: if the candidate already owns the spawner but no longer
    /// qualifies, the owner is set to 0.
    /// </summary>
    internal static void Choose(ZDO spawner, long candidate)
    {
        long current = spawner.GetOwner();
        if (current == candidate) {
            if (!Qualifies(spawner, current, true))
                spawner.SetOwner(0);
            return;
        }
        // Otherwise the candidate takes over only when there is no owner or the owner no longer
        // qualifies, and it must pass the stricter test without the margin.
        if (current == 0 || !Qualifies(spawner, current, true))
            if (Qualifies(spawner, candidate, false))
                spawner.SetOwner(candidate);
    }

    internal static void Claim(ZDO spawner, long candidate)
    {
        long current = spawner.GetOwner();
        // Never releases ownership; a qualifying owner is left in place.
        if (current == candidate
            || (current != 0 && Qualifies(spawner, current, true)))
            return;
        if (Qualifies(spawner, candidate, false))
            spawner.SetOwner(candidate);
    }

    private static bool Qualifies(ZDO spawner, long uid, bool keeping)
    {
        if (uid == 0 || ZNet.instance == null || ZoneSystem.instance == null)
            return false;
        Vector3 target = spawner.GetPosition();
        bool local = uid == ZDOMan.GetSessionID();
        // A remote uid must be a connected peer, because its reference position comes from that
        // peer.
        var peer = local ? null : ZNet.instance.GetPeer(uid);
        if (!local && peer == null)
            return false;
        if (CreatureOwnership.NativeActiveArea(target,
            ZoneSystem.GetZone(local ? ZNet.instance.GetReferencePosition() : peer.GetRefPos()),
            uid))
            return true;

        // Fallback when the native test fails: ground-plane distance first, then every zone in the
        // 3×3 block around the spawner must be near the owner's zone and loaded.
        if (!CreatureOwnership.TryOwner(uid, out Vector3 owner,
            out SimulationDistance distance, out ZDO me))
            return false;
        if (Utils.DistanceXZ(target, owner) > Reach + (keeping ? KeepMargin : 0))
            return false;
        var ownerZone = ZoneSystem.GetZone(owner);
        var targetZone = ZoneSystem.GetZone(target);
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++) {
                var zone = new Vector2s(targetZone.x + dx, targetZone.y + dy);
                if (!CreatureOwnership.InNearArea(ownerZone, zone, distance)
                    || !CreatureOwnership.Loaded(me, zone))
                    return false;
            }
        return true;
    }
}

[HarmonyPatch(typeof(BountiesAdventureFeature), "OnBountyTargetSlain", typeof(AdventureSaveData),
    typeof(string), typeof(string), typeof(bool))]
internal static class BountyCompletion
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var slain = AccessTools.Field(typeof(BountyInfo), nameof(BountyInfo.Slain));
        int countStart = code.FindIndex(instruction => instruction.LoadsField(slain));
        int countEnd = code.FindIndex(instruction =>
            instruction.operand is System.Reflection.MethodInfo method
            && method.DeclaringType == typeof(System.Linq.Enumerable)
            && method.Name == nameof(System.Linq.Enumerable.Sum)
            && method.ReturnType == typeof(int)
            && method.IsGenericMethod
            && method.GetGenericArguments().SequenceEqual(
                new[] { typeof(BountyTargetInfo) }));
        // Expects the Slain load followed by brfalse, and the int Enumerable.Sum over
        // BountyTargetInfo followed by ldc.i4.0, ceq and br; any other shape throws rather than
        // emit broken IL.
        if (countStart < 0 || countEnd <= countStart + 2 || countEnd + 3 >= code.Count
            || (code[countStart + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse
                && code[countStart + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse_S)
            || code[countEnd + 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_0
            || code[countEnd + 2].opcode != System.Reflection.Emit.OpCodes.Ceq
            || (code[countEnd + 3].opcode != System.Reflection.Emit.OpCodes.Br
                && code[countEnd + 3].opcode != System.Reflection.Emit.OpCodes.Br_S))
            throw new System.InvalidOperationException(
                "EpicLoot's bounty completion condition changed.");
        // Everything after the brfalse up to and including the ceq becomes one ldc.i4.1, so the
        // value carried by the br is true whenever Slain was set. Example: Slain loaded at 10 and
        // Sum at 20 remove indices 12 through 22, leaving the br right after the new instruction.
        int outerLoopStart = countStart + 2;
        int outerLoopLength = countEnd + 3 - outerLoopStart;
        var unqualified = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_1);
        // Labels and exception blocks from removed instructions move to the new one, so branches
        // into the removed span still land.
        foreach (var label in code.GetRange(outerLoopStart, outerLoopLength)) {
            unqualified.labels.AddRange(label.labels);
            unqualified.blocks.AddRange(label.blocks);
        }
        code.RemoveRange(outerLoopStart, outerLoopLength);
        code.Insert(outerLoopStart, unqualified);
        return code;
    }

    /// <summary>
    /// Only a bounty that was in progress before the call can count as newly completed.
    /// </summary>
    private static void Prefix(AdventureSaveData saveData, string bountyID, out bool __state)
        => __state = saveData?.GetBountyInfoByID(bountyID)?.State == BountyState.InProgress;

    private static void Postfix(AdventureSaveData saveData, string bountyID, bool __state)
    {
        if (__state && saveData.GetBountyInfoByID(bountyID)?.State == BountyState.Complete)
            AndvaranautTracking.RefreshTarget();
    }
}

[HarmonyPatch(typeof(PlayerExtensions_Adventure), nameof(PlayerExtensions_Adventure.GetAdventureSaveData))]
internal static class ExistingBountyCompletion
{
    /// <summary>
    /// Binds EpicLoot's private pin removal once.
    /// </summary>
    private static readonly System.Action<BountyInfo> RemovePin
        = AccessTools.MethodDelegate<System.Action<BountyInfo>>(
            AccessTools.Method(typeof(BountiesAdventureFeature), "RemoveMinimapPin"));

    private static void Postfix(Player player, AdventureSaveData __result)
    {
        // Runs only for the local player with a world loaded.
        if (player != Player.m_localPlayer || ZNet.instance == null
            || ZNet.instance.GetWorldUID() == 0)
            return;
        long uid = player.GetPlayerID();
        bool completed = false;
        foreach (var bounty in __result.Bounties)
            if (bounty.PlayerID == uid && bounty.State == BountyState.InProgress
                && bounty.Slain) {
                bounty.State = BountyState.Complete;
                RemovePin(bounty);
                completed = true;
            }
        // Saving and refreshing happen only when at least one bounty changed.
        if (!completed)
            return;
        PlayerExtensions_Adventure.SaveAdventureSaveData(player);
        AndvaranautTracking.RefreshTarget();
    }
}

[HarmonyPatch(typeof(BountyListElement), nameof(BountyListElement.GetTooltip))]
internal static class BountyObjectiveText
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        int changes = 0;
        foreach (var instruction in instructions) {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldstr
                && (string)instruction.operand == "$mod_epicloot_bounties_tooltip_slaymultiple") {
                instruction.operand = "$mod_epicloot_bounties_tooltip_slay";
                changes++;
            }
            yield return instruction;
        }
        // Exactly one replacement is required; the check runs after the last instruction is
        // yielded, once Harmony has read the whole sequence.
        if (changes != 1)
            throw new System.InvalidOperationException(
                "EpicLoot's bounty objective text changed.");
    }
}
