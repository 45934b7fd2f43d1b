/*
 * Routes every first access to a pending chest into one roll on the chest's owner. A client
 * remembers its own open or take-all request, and the owner notes when it grants a peer access.
 * The granted client either rolls at once as owner or sends the player's access history to the
 * owner, then waits in case ownership moves to it. Take-all claims ownership and rolls locally,
 * and a chest destroyed by the local player's hit rolls as it goes. Every route ends in Collect,
 * which rolls only while the ZDO's pending flag is set and then clears it, so a chest rolls at
 * most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Rolls a magic chest's loot when it is first opened, emptied or destroyed, instead of at placement.
//
// The roll is EpicLoot's own, run on the chest's owner with the access history of the player who caused it.
static class DeferredChestLoot
{
    /// <summary>
    /// Registered only on chests pending at Awake; the client sends and the owner receives under
    /// this name.
    /// </summary>
    const string HistoryRpc = "valheim.epiclootprogressionfix.chest-opener";

    // On the owner: when each peer was granted access. On a client: the request it last sent for the chest.
    static readonly ConditionalWeakTable<Container, Dictionary<long, float>> Grants = new();
    /// <summary>
    /// Keyed weakly by the container, so entries vanish with the chest and need no cleanup on
    /// destruction.
    /// </summary>
    static readonly ConditionalWeakTable<Container, OpenRequest> Requests = new();

    sealed class OpenRequest
    {
        internal long Peer;
        internal bool TakeAll;
    }

    static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    static ManualLogSource logger = null!;
    /// <summary>
    /// Set only while WearNTear.Destroy runs. BeforeDestroy keeps the outer value in __state, and
    /// the finalizer restores it even if Destroy throws, so nested destructions each see their own
    /// hit.
    /// </summary>
    static HitData? destroyingHit;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        logger = log;
        // EpicLoot's own deferred-roll prefixes are removed; this class rolls the chest instead.
        foreach (var suppress in new[] { ("GetInventory", typeof(Container_GetInventory_Patch)),
                                         ("GetHoverText", typeof(Container_GetHoverText_Patch)),
                                         ("Interact", typeof(Container_Interact_Patch)),
                                         ("OnDestroyed", typeof(Container_OnDestroyed_Patch)),
                                         ("RPC_TakeAllResponse", typeof(Container_RPC_TakeAllRespons_Patch)) })
        {
            var original = AccessTools.Method(typeof(Container), suppress.Item1);
            var method = AccessTools.Method(suppress.Item2, "Prefix");
            // A missing target throws rather than leave EpicLoot's roll running beside this one.
            if (original is null || method is null) throw new MissingMethodException("EpicLoot's deferred chest roll changed.");
            harmony.Unpatch(original, method);
        }

        // The overload without a peer id is watched for the client's requests, and the one with a
        // peer id for the owner's answers.
        harmony.Patch(AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC), new[] { typeof(string), typeof(object[]) }), prefix: Patch(nameof(Requesting)));
        harmony.Patch(AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC), new[] { typeof(long), typeof(string), typeof(object[]) }), prefix: Patch(nameof(SendingResponse)));
        harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: Patch(nameof(Register)));
        harmony.Patch(AccessTools.Method(typeof(Container), "RPC_OpenResponse"), prefix: Patch(nameof(Opened)));
        harmony.Patch(AccessTools.Method(typeof(Container), "RPC_TakeAllResponse"), prefix: Patch(nameof(TakingAll)));
        harmony.Patch(AccessTools.Method(typeof(Container), "OnDestroyed"), prefix: Patch(nameof(Destroying)));
        // Remembers the hit that is destroying a piece while its container is destroyed.
        harmony.Patch(AccessTools.Method(typeof(WearNTear), "Destroy"),
            prefix: Patch(nameof(BeforeDestroy)), finalizer: Patch(nameof(AfterDestroy)));
    }

    static HarmonyMethod Patch(string name) => new(typeof(DeferredChestLoot), name);

    // Chests with pending loot tables accept the opener's access history.
    static void Register(Container __instance)
    {
        var view = GameFields.ContainerView(__instance);
        if (view != null && view.GetZDO() != null && PendingChestLoot.TryGetLootTables(__instance, out _, out _))
            view.Register<long, ZPackage>(HistoryRpc, (sender, playerId, package) => ReceiveHistory(__instance, sender, playerId, package));
    }

    static void Requesting(ZNetView __instance, string __0)
    {
        if (__0 != "RPC_RequestOpen" && __0 != "RPC_RequestTakeAll") return;
        Container container = __instance.GetComponent<Container>();
        if (container && Pending(container, out var data))
        {
            var request = Requests.GetOrCreateValue(container);
            // The owner at request time is stored, and Requested later matches it against the
            // answering peer. An answer from another peer, or to the other kind of request,
            // triggers no roll.
            request.Peer = data.GetOwner();
            request.TakeAll = __0 == "RPC_RequestTakeAll";
        }
    }

    static bool Requested(Container chest, long peer, bool takeAll)
    {
        if (!Requests.TryGetValue(chest, out var request) || request.Peer != peer || request.TakeAll != takeAll) return false;
        // Consumed on a match, so one request allows one roll attempt.
        Requests.Remove(chest);
        return true;
    }

    // The owner remembers when it granted a peer access to a pending chest.
    static void SendingResponse(ZNetView __instance, long __0, string __1, object[] __2)
    {
        // Only a granting answer, a single true argument, sent by the owner is recorded, keyed by
        // the receiving peer.
        if (__1 != "RPC_OpenResponse" || __2.Length != 1 || __2[0] is not true || !__instance.IsOwner()) return;
        Container container = __instance.GetComponent<Container>();
        if (container && Pending(container, out _))
            Grants.GetOrCreateValue(container)[__0] = Time.realtimeSinceStartup;
    }

    static void Opened(Container __instance, bool granted, long __0)
    {
        if (!Requested(__instance, __0, false) || !granted || !Player.m_localPlayer || !Pending(__instance, out _)) return;
        if (GameFields.ContainerView(__instance).IsOwner())
        {
            Collect(__instance, "opened", TreasureProgression.Capture(Player.m_localPlayer.GetPlayerID()));
            return;
        }
        __instance.StartCoroutine(WaitForOwner(__instance, __0, Player.m_localPlayer));
    }

    // Sends the opener's access history to the owner that granted access, then rolls here if this client becomes the
    // owner within ten seconds.
    static System.Collections.IEnumerator WaitForOwner(Container chest, long grantingPeer, Player player)
    {
        var history = TreasureProgression.Capture(player.GetPlayerID());
        // In crafting mode Collect refuses a null history, so nothing is sent.
        if (Eligibility.CraftingMode && history is null) yield break;
        var view = GameFields.ContainerView(chest);
        var package = new ZPackage(history?.Encode() ?? Array.Empty<byte>());
        view.InvokeRPC(grantingPeer, HistoryRpc, player.GetPlayerID(), package);
        var deadline = Time.realtimeSinceStartup + 10f;
        // Polled once a frame. It stops when the chest or its view is gone, the local player
        // changes, the owner has already rolled the chest, or ten seconds pass.
        while (chest && view.IsValid() && player == Player.m_localPlayer && Pending(chest, out _) && Time.realtimeSinceStartup < deadline)
        {
            if (view.IsOwner())
            {
                Collect(chest, "opened", history);
                yield break;
            }
            yield return null;
        }
    }

    static void ReceiveHistory(Container chest, long sender, long playerId, ZPackage package)
    {
        // The history is accepted only from a peer this owner granted within the last ten seconds,
        // and that grant is removed so it serves once.
        if (!GameFields.ContainerView(chest).IsOwner() || !Pending(chest, out _) ||
            !Grants.TryGetValue(chest, out var granted) || !granted.TryGetValue(sender, out var start) ||
            Time.realtimeSinceStartup - start > 10f) return;
        granted.Remove(sender);
        // Outside crafting mode the history is discarded and Collect rolls with none.
        var history = Eligibility.CraftingMode ? TreasureProgression.BuyerHistory.Decode(package.GetArray(), playerId) : null;
        Collect(chest, "opened", history);
    }

    static void TakingAll(Container __instance, long __0, bool granted)
    {
        if (!Requested(__instance, __0, true) || !granted || Player.m_localPlayer == null || !Pending(__instance, out _)) return;
        // This client takes ownership before the items are moved, so the roll happens here.
        GameFields.ContainerView(__instance).ClaimOwnership();
        Collect(__instance, "took everything from", TreasureProgression.Capture(Player.m_localPlayer.GetPlayerID()));
    }

    static void BeforeDestroy(HitData hitData, out HitData? __state)
    {
        __state = destroyingHit;
        destroyingHit = hitData;
    }

    static void AfterDestroy(HitData? __state) => destroyingHit = __state;

    /// <summary>
    /// Only the client whose local player struck the destroying blow tries to roll, and Collect
    /// still demands ownership.
    /// </summary>
    static void Destroying(Container __instance)
    {
        Player player = Player.m_localPlayer;
        if (player != null && destroyingHit != null && destroyingHit.GetAttacker() == player)
            Collect(__instance, "destroyed", TreasureProgression.Capture(player.GetPlayerID()));
    }

    static bool Pending(Container chest, out ZDO data)
    {
        var view = GameFields.ContainerView(chest);
        // data is null for a missing or invalid view, which counts as not pending. The flag lives
        // on the ZDO, so a roll on any peer clears it for all.
        data = view != null && view.IsValid() ? view.GetZDO() : null;
        return data != null && data.GetBool("EpicLoot.ChestLootPending");
    }

    // Rolls the pending chest once, on its owner, with the accessing player's history.
    static void Collect(Container chest, string action, TreasureProgression.BuyerHistory? history)
    {
        if (!GameFields.ContainerView(chest).IsOwner() || !Pending(chest, out ZDO data) ||
            !PendingChestLoot.TryGetLootTables(chest, out string name, out List<LootTable> lists)) return;
        if (Eligibility.CraftingMode && history is null) return;

        // Current holds the accessing player's history only for the roll, and finally restores it
        // when the roll fails or the method returns early.
        TreasureProgression.BuyerHistory previous = TreasureProgression.Current;
        try
        {
            TreasureProgression.Current = history;
            List<ItemDrop.ItemData> items;
            try
            {
                items = LootRoller.RollLootTable(lists, 1, chest.GetComponent<Piece>().name, chest.transform.position);
            }
            catch (Exception exception)
            {
                // The chest stays pending, so a later access retries the roll.
                logger.LogError($"{name} at {chest.transform.position:F0} stays unrolled; its roll when {action} failed: {exception}");
                return;
            }
            // The flag is cleared only after the items are in the chest, so a throw before that
            // leaves the chest pending for a later access.
            Load(chest);
            ContainerCapacity.AddItems(chest, items, 0);
            data.Set("EpicLoot.ChestLootPending", false);
            Grants.Remove(chest);
            logger.LogInfo($"Rolled {name} when {action}: {string.Join(", ", items.Select(Describe))}.");
        }
        finally { TreasureProgression.Current = previous; }
    }

    /// <summary>
    /// Logs the prefab name, " xN" for a stack above one, and the rarity of magic items.
    /// </summary>
    static string Describe(ItemDrop.ItemData item) => item.m_dropPrefab.name + (item.m_stack > 1 ? " x" + item.m_stack : "") +
        (item.IsMagic() ? " " + item.GetRarity() : "");
}
