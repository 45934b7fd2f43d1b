/*
 * Intercepts EpicLoot's enchanting-table upgrade requests, which are kept in a static list.
 * Register records the local player's ID against each request as it is added. Before native
 * expiry, an overdue request has its timer restarted if that player is absent; otherwise its
 * requester is refreshed and, if the table level is still short, its key is remembered. Before a
 * reply is handled, the reply is skipped while a matching request belongs to an absent player. A
 * successful reply for a remembered, no-longer-pending request takes the cost again and settles
 * the request. Initialize applies all three patches.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Upgrade requests expire only after ReplyTimeout while the requesting player is present. An expired
// request whose level was not applied is remembered, so a late successful reply takes the cost again.
internal static class TableUpgradeSettlement
{
    /// <summary>
    /// Seconds, compared against differences in Time.time.
    /// </summary>
    private const float ReplyTimeout = 20f;

    private static readonly Type Pending = AccessTools.Inner(typeof(EnchantingTable), "PendingUpgrade");
    private static readonly System.Reflection.FieldInfo Request = AccessTools.Field(Pending, "Request");
    private static readonly System.Reflection.FieldInfo Requester = AccessTools.Field(Pending, "Requester");
    private static readonly System.Reflection.FieldInfo SentTime = AccessTools.Field(Pending, "SentTime");
    private static readonly IList Requests =
        (IList)AccessTools.Field(typeof(EnchantingTable), "_upgradeRequests").GetValue(null);
    private static readonly Func<ZDOID, EnchantingFeature, int> ReadLevel =
        AccessTools.MethodDelegate<Func<ZDOID, EnchantingFeature, int>>(
            AccessTools.Method(typeof(EnchantingTable), "ReadFeatureLevel"));

    private static readonly Action<EnchantingFeatureUpgradeRequest, bool> Settle =
        AccessTools.MethodDelegate<Action<EnchantingFeatureUpgradeRequest, bool>>(
            AccessTools.Method(typeof(EnchantingTable), "SettleUpgradeRequest"));
    /// <summary>
    /// Boxed player ID per pending request; weak keys let entries vanish with their request
    /// objects.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> PlayerIds =
        new();
    /// <summary>
    /// Keys are the table, feature and target level that a reply carries.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<(ZDOID, EnchantingFeature, int)> Refunded = new();

    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(EnchantingTable), "RequestTableUpgrade"), transpiler: AccessTools.Method(typeof(TableUpgradeSettlement), nameof(RegisterBeforeSending)));
        harmony.Patch(AccessTools.Method(typeof(EnchantingTable), "ExpireUpgradeRequests"), prefix: AccessTools.Method(typeof(TableUpgradeSettlement), nameof(BeforeExpiry)));
        harmony.Patch(AccessTools.Method(typeof(EnchantingTable), "RPC_TableUpgradeResponse"), prefix: AccessTools.Method(typeof(TableUpgradeSettlement), nameof(BeforeReply)));
    }

    /// <summary>
    /// The single Add on the request list becomes a call to Register, which takes the same list and
    /// item from the stack.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> RegisterBeforeSending(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) =>
        instructions.CallInstead(instruction => instruction.Calls(AccessTools.Method(Requests.GetType(), "Add")),
                                 AccessTools.Method(typeof(TableUpgradeSettlement), nameof(Register)), occurrences: 1,
                                 fallback: "EpicLoot's table upgrade request registration changed.");

    /// <summary>
    /// The ID is stored before the request joins the list, so Present can always find it for
    /// requests added this way.
    /// </summary>
    private static void Register(IList requests, object pending)
    {
        PlayerIds.Add(pending, Player.m_localPlayer.GetPlayerID());
        requests.Add(pending);
    }

    /// <summary>
    /// Present means a live local player whose ID matches the one recorded; a request with no
    /// recorded ID counts as absent.
    /// </summary>
    private static bool Present(object pending)
    {
        Player player = Player.m_localPlayer;
        return player && !player.IsDead() && PlayerIds.TryGetValue(pending, out object id) && (long)id == player.GetPlayerID();
    }

    private static void BeforeExpiry()
    {
        if (Requests.Count == 0) return;

        float now = Time.time;
        foreach (object pending in Requests)
        {
            // Example: a request sent at 100 is overdue at 125; if its player is absent, SentTime
            // becomes 125 and it is not checked again before 145.
            if (now - (float)SentTime.GetValue(pending) < ReplyTimeout) continue;
            if (!Present(pending))
            {
                SentTime.SetValue(pending, now);
                continue;
            }

            // Points the request at the current local Player object before the native expiry
            // handles it.
            Requester.SetValue(pending, Player.m_localPlayer);
            EnchantingFeatureUpgradeRequest request = (EnchantingFeatureUpgradeRequest)Request.GetValue(pending);
            if (ReadLevel(request.TableZDO, request.Feature) < request.ToLevel)
                Refunded.Add((request.TableZDO, request.Feature, request.ToLevel));
        }
    }

    /// <summary>
    /// Returning false skips the native reply handler for this reply when a matching request
    /// belongs to an absent player.
    /// </summary>
    private static bool BeforeReply(ZDOID tableZDO, int featureI, int toLevel, bool success)
    {
        EnchantingFeature feature = (EnchantingFeature)featureI;
        bool pending = false;
        foreach (object item in Requests)
        {
            EnchantingFeatureUpgradeRequest request = (EnchantingFeatureUpgradeRequest)Request.GetValue(item);
            if (request.TableZDO != tableZDO || request.Feature != feature || request.ToLevel != toLevel) continue;
            if (!Present(item)) return false;

            pending = true;
        }

        // The cost is taken again only if no matching request is still pending and the key was
        // remembered; Remove makes this happen once per key, and a failed reply just forgets the
        // key.
        if (!pending && Refunded.Remove((tableZDO, feature, toLevel)) && success) TakeCostAgain(tableZDO, feature, toLevel);
        return true;
    }

    /// <summary>
    /// Removes each cost item unless the no-cost cheat is on, then settles the request as a
    /// success.
    /// </summary>
    private static void TakeCostAgain(ZDOID table, EnchantingFeature feature, int level)
    {
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

        if (!Player.m_localPlayer.NoCostCheat())
        {
            foreach (InventoryItemListElement element in EnchantingTableUpgrades.GetUpgradeCost(feature, level))
                InventoryManagement.Instance.RemoveItem(element.GetItem());
        }

        Settle(new EnchantingFeatureUpgradeRequest { TableZDO = table, Feature = feature, ToLevel = level }, true);
    }
}
