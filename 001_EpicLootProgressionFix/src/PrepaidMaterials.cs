/*
 * Three independent sets of Harmony patches. PrepaidMaterials makes item counts on the acting
 * player's inventory include what the current Execution has already taken as payment. Executions
 * nest through Current and Previous, so they must be disposed innermost first.
 * QueuedBowCancellation watches the local player's latest bow attack and cancels it when the
 * player, the attack or the weapon changes, or when the player blocks. QuickStackDragonEggs, when
 * Quick Stack is loaded, changes that plugin's stack-size read so dragon eggs qualify.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class PrepaidMaterials
{
    /// <summary>
    /// Innermost open Execution, or null. Each constructor pushes itself here and Dispose pops back
    /// to Previous.
    /// </summary>
    internal static Execution Current;

    [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "CountItems", typeof(string), typeof(int), typeof(bool))]
    private static void ReservedCount(Inventory __instance, string name, int quality, ref int __result)
    {
        Execution execution = Current;
        // Only the acting player's own inventory is adjusted; other inventories keep their real
        // counts.
        if (execution == null || __instance != execution.Player.GetInventory()) return;
        // Adds every reserved cost whose prefab's shared name matches, and a negative quality on
        // either side matches any quality. Example: a cost of 5 at quality -1 adds 5 to a query
        // for quality 2, but a cost at quality 3 adds nothing to it.
        __result += execution.Requirements.Where(cost => (quality < 0 || cost.Quality < 0 || quality == cost.Quality) &&
                ObjectDB.instance.GetItemPrefab(cost.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name == name)
            .Sum(cost => cost.Amount);
    }

    internal sealed class Execution : IDisposable
    {
        internal readonly Player Player;
        internal readonly ConfirmedMaterials.Reservation Payment;
        internal readonly List<ConfirmedMaterials.Cost> Requirements;
        internal readonly Execution Previous;
        internal bool Committed;
        private readonly bool refundUnused;

        internal Execution(Player player, ConfirmedMaterials.Reservation payment,
            IEnumerable<ConfirmedMaterials.Cost> requirements, bool refund = true)
        {
            Player = player;
            Payment = payment;
            Requirements = requirements.ToList();
            // Keeping the outer execution lets Dispose restore it, which is what allows nesting.
            Previous = Current;
            Current = this;
            refundUnused = refund;
        }

        internal void Commit()
        {
            // Commit is idempotent, so the Reservation is committed at most once.
            if (Committed) return;
            Payment.Commit();
            Committed = true;
        }

        public void Dispose()
        {
            Current = Previous;
            // Current is restored first. An uncommitted payment is refunded only when the refund
            // flag was true; otherwise it stays taken.
            if (!Committed && refundUnused) Payment.Refund();
        }
    }
}

[HarmonyPatch]
internal static class QueuedBowCancellation
{
    /// <summary>
    /// Marked attacks are refused at trigger time. The weak table lets a finished Attack be
    /// collected without being removed here.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, object> Cancelled = new();
    private static readonly object CancelledMarker = new();
    private static Player queuedPlayer;
    private static Attack queuedAttack;

    internal static void Track(Player player, Attack attack)
    {
        queuedPlayer = player;
        queuedAttack = attack;
    }

    private static void ClearPending()
    {
        queuedPlayer = null;
        queuedAttack = null;
    }

    /// <summary>
    /// Marks the attack without aborting it. The TryGetValue check avoids a duplicate key, which
    /// ConditionalWeakTable.Add rejects.
    /// </summary>
    internal static void Abandon(Attack attack)
    {
        if (!Cancelled.TryGetValue(attack, out _)) Cancelled.Add(attack, CancelledMarker);
        if (attack == queuedAttack) ClearPending();
    }

    private static void CheckCancellation()
    {
        if (queuedAttack == null) return;
        // The attack survives only while its player still exists, is local, is alive, still runs
        // this same attack with the same weapon, and is not blocking.
        if (queuedPlayer && queuedPlayer == Player.m_localPlayer && !queuedPlayer.IsDead() &&
            GameFields.CurrentAttack(queuedPlayer) == queuedAttack &&
            queuedPlayer.GetCurrentWeapon() == queuedAttack.GetWeapon() && !GameFields.Blocking(queuedPlayer))
            return;
        CancelPending();
    }

    private static void CancelPending()
    {
        if (queuedAttack == null) return;
        // The mark is set before the abort so that BeforeTrigger refuses this attack if it fires
        // later.
        Cancelled.Add(queuedAttack, CancelledMarker);
        queuedAttack.Abort();
        queuedAttack.Stop();
        ClearPending();
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPostfix]
    private static void Started(Humanoid __instance, bool __result)
    {
        // Only successful bow attacks started by the local player are tracked, and each one
        // replaces the last.
        if (__result && __instance is Player player && player == Player.m_localPlayer && BowCycle.IsBow(GameFields.CurrentAttack(player)?.GetWeapon()))
            Track(player, GameFields.CurrentAttack(player));
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
    private static void Leaving() => CancelPending();

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls)), HarmonyPostfix]
    private static void ControlsUpdated(Player __instance)
    {
        // The check also runs when the watched player is no longer the local one, so a stale entry
        // is dropped.
        if (__instance == queuedPlayer || queuedPlayer != Player.m_localPlayer) CheckCancellation();
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger)), HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool BeforeTrigger(Attack __instance)
    {
        CheckCancellation();
        // Returning false skips the game's trigger for a cancelled attack. A normal trigger of the
        // watched attack ends the tracking.
        if (Cancelled.TryGetValue(__instance, out _)) return false;
        if (__instance == queuedAttack) ClearPending();
        return true;
    }

    [HarmonyPatch(typeof(MultiShot), nameof(MultiShot.Attack_OnAttackTrigger_Prefix)), HarmonyPrefix,
     HarmonyPriority(Priority.VeryHigh)]
    private static bool BeforeMultiShot(Attack __0) => !Cancelled.TryGetValue(__0, out _);
}

internal static class QuickStackDragonEggs
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet(PluginIds.QuickStack, out PluginInfo plugin)) return;
        harmony.Patch(
            AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("QuickStackStore.QuickStackModule", true),
                "ShouldQuickStackItem"),
            transpiler: new HarmonyMethod(typeof(QuickStackDragonEggs), nameof(IncludeEggs)));
    }

    /// <summary>
    /// Each m_maxStackSize field load becomes a call to StackLimit on the same SharedData
    /// reference, and it still returns an int, so the stack layout is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> IncludeEggs(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.LoadsField(AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_maxStackSize))),
            AccessTools.Method(typeof(QuickStackDragonEggs), nameof(StackLimit)), 1,
            "Quick Stack's stackable item check changed.");

    /// <summary>
    /// Dragon eggs report 2, which is above one, and every other item keeps its real limit.
    /// </summary>
    private static int StackLimit(ItemDrop.ItemData.SharedData shared) =>
        shared.m_name == "$item_dragonegg" ? 2 : shared.m_maxStackSize;
}
