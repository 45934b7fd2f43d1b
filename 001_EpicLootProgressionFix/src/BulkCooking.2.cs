/*
 * Turns one interaction with a supported cooking station into a batch run over the supported
 * stations within the harvest radius. The batch either collects finished food or fills empty slots
 * with a single ingredient. Prefixes on OnInteract and OnUseItem start the Run coroutine, which
 * calls the native methods again with nativeCall set. Transpilers then divert those methods'
 * InvokeRPC calls, so each placement or collection goes to the station's ZDO owner under a
 * numbered request and Run waits up to five seconds for the answer. The owner answers through RPCs
 * registered in Awake and remembers the last request per sender, so a repeated request gets the
 * same answer. A rejected placement returns the charged unit to the player's inventory, to the
 * AzuCraftyBoxes container it came from, or to the ground.
 */
using BepInEx.Bootstrap;
using EpicLoot.CraftingV2;
using HarmonyLib;
using Jotunn.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class BulkCooking
{
    /// <summary>
    /// Custom RPC names registered on each supported station in RegisterReplies. Add and Collect go
    /// from the requester to the owner; Reply and Pickup come back to the requester.
    /// </summary>
    private const string AddRpc = "ProgressionFixAddCookingItem";
    private const string ReplyRpc = "ProgressionFixCookingReply";
    private const string CollectRpc = "ProgressionFixCollectCookingItem";
    private const string PickupRpc = "ProgressionFixCookingPickup";
    /// <summary>
    /// Delegates bound to CookingStation's non-public methods, so Run and the RPC handlers can call
    /// them directly. Calling Interact or UseItem re-enters the prefixes below, and nativeCall
    /// makes those prefixes let the call through.
    /// </summary>
    private static readonly Func<CookingStation, Humanoid, bool> Interact = AccessTools.MethodDelegate<Func<CookingStation, Humanoid, bool>>(AccessTools.Method(typeof(CookingStation), "OnInteract"));
    private static readonly Func<CookingStation, Humanoid, ItemDrop.ItemData, bool> UseItem = AccessTools.MethodDelegate<Func<CookingStation, Humanoid, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(CookingStation), "OnUseItem"));
    private static readonly Func<CookingStation, Inventory, ItemDrop.ItemData> FindIngredient = AccessTools.MethodDelegate<Func<CookingStation, Inventory, ItemDrop.ItemData>>(AccessTools.Method(typeof(CookingStation), "FindCookableItem"));
    private static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    private static readonly Func<CookingStation, string, bool> ItemAllowed = AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(AccessTools.Method(typeof(CookingStation), "IsItemAllowed", [typeof(string)]));
    private static readonly Func<CookingStation, string, bool> ItemDone = AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(AccessTools.Method(typeof(CookingStation), "IsItemDone"));
    private static readonly Action<CookingStation, long, string, bool> AddItem = AccessTools.MethodDelegate<Action<CookingStation, long, string, bool>>(AccessTools.Method(typeof(CookingStation), "RPC_AddItem"));
    private static readonly Action<CookingStation, long, Vector3, int> RemoveItem = AccessTools.MethodDelegate<Action<CookingStation, long, Vector3, int>>(AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem"));
    /// <summary>
    /// Reflected AzuCraftyBoxes members, set only by Initialize when that plugin is loaded.
    /// Otherwise they stay null, and every use below is guarded by a null check or by a value that
    /// only exists when they are set.
    /// </summary>
    private static FieldInfo chestItem, chestSource, queryFrameId;
    private static MethodInfo chestInventory, saveChest;
    private static readonly MethodInfo InvokeRpc = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC), [typeof(string), typeof(object[])]);
    /// <summary>
    /// running is true for the whole Run coroutine. nativeCall is true only around the native calls
    /// Run makes, so the prefixes step aside for them.
    /// </summary>
    private static bool running, nativeCall;
    /// <summary>
    /// One counter serves both placements and collections, so the ids a client sends only grow. The
    /// owner-side receipts rely on that to tell repeats from new requests.
    /// </summary>
    private static int nextRequest;
    /// <summary>
    /// Requests waiting for the owner's answer, keyed by request id. A timed-out placement stays
    /// here until a late reply removes it, but PlacementWaiting ignores it.
    /// </summary>
    private static readonly Dictionary<int, Placement> Pending = [];
    private static readonly Dictionary<int, Collection> PendingCollections = [];
    /// <summary>
    /// Set only while Run is inside a native call. RememberCharge, SendAddition and SendCollection
    /// read them to tell Run's calls apart from ordinary play.
    /// </summary>
    private static Placement currentPlacement;
    private static Collection currentCollection;
    /// <summary>
    /// Non-null only while the owner runs the native removal for a collection request, so
    /// RememberOutput records just that removal's spawned items.
    /// </summary>
    private static List<GameObject> collectionOutputs;
    /// <summary>
    /// Owner-side memory of the last request and its result per sender. Each table is keyed weakly
    /// by station, so the entries go away with the station.
    /// </summary>
    private static readonly ConditionalWeakTable<CookingStation, Dictionary<long, (int Request, bool Accepted)>> Receipts = [];
    private static readonly ConditionalWeakTable<CookingStation, Dictionary<long, (int Request, ZDOID[] Outputs)>> CollectionReceipts = [];

    /// <summary>
    /// Returns quietly when AzuCraftyBoxes is absent, leaving the reflected members null. When the
    /// plugin is present but any member can't be found, it throws instead of running with a partial
    /// set.
    /// </summary>
    internal static void Initialize()
    {
        if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var plugin))
        {
            return;
        }
        var assembly = plugin.Instance.GetType().Assembly;
        var source = assembly.GetType("AzuCraftyBoxes.Patches.CookingStationFindCookableItemPatch", true);
        chestItem = AccessTools.Field(source, "Item");
        chestSource = AccessTools.Field(source, "Source");
        var container = assembly.GetType("AzuCraftyBoxes.IContainers.IContainer", true);
        chestInventory = AccessTools.Method(container, "GetInventory", Type.EmptyTypes);
        saveChest = AccessTools.Method(container, "Save", Type.EmptyTypes);
        queryFrameId = AccessTools.Field(assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes+QueryFrame", true), "FrameId");
        if (chestItem == null || chestSource == null || chestInventory == null || saveChest == null || queryFrameId == null)
        {
            throw new InvalidOperationException("AzuCraftyBoxes' cooking supply changed.");
        }
    }

    private static bool Supported(CookingStation station) => station != null && Utils.GetPrefabName(station.gameObject) is "piece_cookingstation" or "piece_cookingstation_iron";

    private static ItemDrop.ItemData IngredientFor(CookingStation station, Inventory inventory)
    {
        // The static FrameId is set to -1 before every lookup, so repeated lookups made by one Run
        // are not tied to a stored frame. Without AzuCraftyBoxes the field is null and only the
        // native lookup runs.
        queryFrameId?.SetValue(null, -1);
        return FindIngredient(station, inventory);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "OnInteract")]
    private static bool OnInteract(CookingStation __instance, Humanoid user, ref bool __result)
    {
        // Falls back to the native interaction for Run's own calls, other players, unsupported
        // stations, or when no harvest radius is granted.
        if (nativeCall || user != Player.m_localPlayer || user is not Player player || !Supported(__instance) || !BulkPickup.TryGetHarvestRadius(out var radius, take: false))
        {
            return true;
        }
        // While a batch or an unanswered request is outstanding, the press is swallowed: the
        // original is skipped and reports failure, so the two batches can't interleave.
        if (running || PlacementWaiting() || PendingCollections.Count > 0)
        {
            __result = false;
            return false;
        }
        // Finished food on the target decides the mode. A null ingredient makes Run collect;
        // otherwise it fills with the ingredient the native lookup would pick from the player's
        // inventory.
        var wouldCollect = FinishedCount(__instance) > 0;
        var ingredient = wouldCollect ? null : IngredientFor(__instance, user.GetInventory());
        if (!wouldCollect && (ingredient == null || !CanFill(__instance, ingredient.m_dropPrefab.name)))
        {
            return true;
        }
        __result = true;
        player.StartCoroutine(Run(__instance, player, radius, ingredient?.m_dropPrefab.name, awardSkill: true));
        return false;
    }

    /// <summary>
    /// Timed-out placements are excluded so a lost reply can't block bulk cooking forever.
    /// </summary>
    private static bool PlacementWaiting() => Pending.Values.Any(placement => !placement.TimedOut);

    [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "OnUseItem")]
    private static bool OnUseItem(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (nativeCall || user != Player.m_localPlayer || user is not Player player || item == null || !Supported(__instance) || !BulkPickup.TryGetHarvestRadius(out var radius, take: false) || !CanFill(__instance, item.m_dropPrefab.name))
        {
            return true;
        }
        if (running || PlacementWaiting() || PendingCollections.Count > 0)
        {
            __result = false;
            return false;
        }
        __result = true;
        player.StartCoroutine(Run(__instance, player, radius, item.m_dropPrefab.name, awardSkill: false));
        return false;
    }

    /// <summary>
    /// Several colliders can belong to one station; the set keeps each station once, and the target
    /// is always included even if the sphere misses it.
    /// </summary>
    private static List<CookingStation> Nearby(CookingStation target, float radius)
    {
        HashSet<CookingStation> stations = [target];
        foreach (var collider in Physics.OverlapSphere(target.transform.position, radius))
        {
            var station = collider.GetComponentInParent<CookingStation>();
            if (Supported(station))
            {
                stations.Add(station);
            }
        }
        // The target is ordered first with -1, then the rest by squared distance. For example,
        // stations 2 m and 3 m away sort by 4 and 9.
        return stations.OrderBy(station => station == target ? -1f : (station.transform.position - target.transform.position).sqrMagnitude).ToList();
    }

    private static int FinishedCount(CookingStation station)
    {
        var view = station.GetComponent<ZNetView>();
        // A slot counts as finished when its ZDO string "slotN" names a done item. An invalid view
        // counts as zero.
        return view.IsValid() ? Enumerable.Range(0, station.m_slots.Length).Count(slot => ItemDone(station, view.GetZDO().GetString("slot" + slot, ""))) : 0;
    }

    private static int EmptyCount(CookingStation station)
    {
        var view = station.GetComponent<ZNetView>();
        // An empty string in "slotN" marks an empty slot.
        return view.IsValid() ? Enumerable.Range(0, station.m_slots.Length).Count(slot => view.GetZDO().GetString("slot" + slot, "") == "") : 0;
    }

    private static int FirstFinishedSlot(CookingStation station)
    {
        var view = station.GetComponent<ZNetView>();
        if (!view.IsValid())
        {
            return -1;
        }
        for (var slot = 0; slot < station.m_slots.Length; slot++)
        {
            if (ItemDone(station, view.GetZDO().GetString("slot" + slot, "")))
            {
                return slot;
            }
        }
        return -1;
    }

    /// <summary>
    /// The fire check applies only to stations that require fire.
    /// </summary>
    private static bool CanFill(CookingStation station, string ingredient) => station.GetComponent<ZNetView>().IsValid() && ItemAllowed(station, ingredient) && EmptyCount(station) > 0 && (!station.m_requireFire || FireLit(station));

    private static IEnumerator Run(CookingStation target, Player player, float radius, string ingredient, bool awardSkill)
    {
        running = true;
        try
        {
            foreach (var station in Nearby(target, radius))
            {
                if (station == null || player == null || player.IsDead())
                {
                    yield break;
                }
                if (ingredient == null)
                {
                    // Collects at most one item per slot. Each pass re-reads the first finished
                    // slot, because the previous pickup changed the ZDO.
                    for (var item = 0; item < station.m_slots.Length; item++)
                    {
                        var finished = FirstFinishedSlot(station);
                        if (finished < 0)
                        {
                            break;
                        }
                        var view = station.GetComponent<ZNetView>();
                        var beforeCollection = view.GetZDO().GetString("slot" + finished, "");
                        var collection = new Collection { Station = station, Player = player };
                        currentCollection = collection;
                        nativeCall = true;
                        try { Interact(station, player); }
                        finally { nativeCall = false; currentCollection = null; }
                        var collectionDeadline = Time.time + 5f;
                        // Waits for the owner to report nothing collected, or for the pickup to
                        // finish and the slot string to change, for at most five seconds.
                        // Otherwise the next pass could pick the same slot again.
                        while (station != null && view.IsValid() && !collection.Empty && !(collection.Complete && view.GetZDO().GetString("slot" + finished, "") != beforeCollection) && Time.time < collectionDeadline)
                        {
                            yield return null;
                        }
                        PendingCollections.Remove(collection.Request);
                        // Any failed, empty or unconfirmed collection ends the whole run rather
                        // than moving on to the next station.
                        if (station == null || !view.IsValid() || collection.Empty || !collection.Complete || view.GetZDO().GetString("slot" + finished, "") == beforeCollection)
                        {
                            yield break;
                        }
                    }
                    continue;
                }
                if (!CanFill(station, ingredient))
                {
                    continue;
                }
                // The loop count is fixed from the empty slots at the start, but CanFill is
                // checked again each pass, since a reply may have filled a slot.
                var room = EmptyCount(station);
                for (var item = 0; item < room; item++)
                {
                    if (station == null || player == null || player.IsDead() || !CanFill(station, ingredient))
                    {
                        break;
                    }
                    var originalConversion = station.m_conversion;
                    // The recipe list is narrowed to the chosen ingredient, so the native lookup
                    // can't return a different cookable. The finally block restores the list even
                    // if the lookup throws.
                    station.m_conversion = station.m_conversion.Where(recipe => recipe.m_from.name == ingredient).ToList();
                    ItemDrop.ItemData instance;
                    try
                    {
                        instance = IngredientFor(station, player.GetInventory());
                    }
                    finally
                    {
                        station.m_conversion = originalConversion;
                    }
                    if (instance == null)
                    {
                        break;
                    }
                    // The placement is kept in a local because currentPlacement is cleared as soon
                    // as the native call returns, while the reply arrives later.
                    currentPlacement = new Placement { Station = station, Player = player, AwardSkill = awardSkill };
                    var placement = currentPlacement;
                    nativeCall = true;
                    bool accepted;
                    try { accepted = UseItem(station, player, instance); }
                    finally { nativeCall = false; currentPlacement = null; }
                    // False means the native OnUseItem declined, so no RPC was sent and there is
                    // nothing to wait for.
                    if (!accepted)
                    {
                        break;
                    }
                    var deadline = Time.time + 5f;
                    while (!placement.Accepted.HasValue && Time.time < deadline)
                    {
                        yield return null;
                    }
                    // A missing reply ends the run. The placement is marked TimedOut so it stops
                    // blocking new runs, but a late reply can still settle it through
                    // ReceiveReply.
                    if (!placement.Accepted.HasValue)
                    {
                        placement.TimedOut = true;
                        player.Message(MessageHud.MessageType.Center, "The cooking station did not confirm placement.");
                        yield break;
                    }
                    if (!placement.Accepted.Value)
                    {
                        break;
                    }
                    // Yields one frame between placements before checking the station again.
                    yield return null;
                }
            }
        }
        finally
        {
            // Clears the shared flags however the coroutine ends, so a broken run can't lock out
            // later interactions.
            running = nativeCall = false;
            currentPlacement = null;
            currentCollection = null;
        }
    }

    /// <summary>
    /// Runs before the local player is replaced. Setting the same player again keeps state; a
    /// different player drops every in-flight request and flag.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    private static void ResetForNewPlayer(Player __instance)
    {
        if (Player.m_localPlayer == __instance)
        {
            return;
        }
        running = nativeCall = false;
        currentPlacement = null;
        currentCollection = null;
        Pending.Clear();
        PendingCollections.Clear();
    }

    /// <summary>
    /// Replaces OnInteract's InvokeRPC(string, object[]) call with SendCollection, which takes the
    /// same receiver and arguments.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(CookingStation), "OnInteract")]
    private static IEnumerable<CodeInstruction> CollectIntoInventory(IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(instructions, x => x.Calls(InvokeRpc), AccessTools.Method(typeof(BulkCooking), nameof(SendCollection)), 1, "CookingStation's remove-item RPC changed.");

    private static void SendCollection(ZNetView view, string method, object[] arguments)
    {
        if (currentCollection == null)
        {
            view.InvokeRPC(method, arguments);
            return;
        }
        // With no owner there would be no peer to address. Claiming ownership makes this client
        // the one to handle the request.
        if (view.GetZDO().GetOwner() == 0)
        {
            view.ClaimOwnership();
        }
        currentCollection.Owner = view.GetZDO().GetOwner();
        var request = ++nextRequest;
        currentCollection.Request = request;
        PendingCollections.Add(request, currentCollection);
        // Arguments 0 and 1 are the point and amount that CookingStation's remove-item RPC takes.
        // They are forwarded with the request id to the owner alone.
        view.InvokeRPC(currentCollection.Owner, CollectRpc, request, (Vector3)arguments[0], (int)arguments[1]);
    }

    /// <summary>
    /// Diverts the objects SpawnItem instantiates to RememberOutput, so the owner learns which
    /// drops a collection created.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    private static IEnumerable<CodeInstruction> CaptureOutputs(IEnumerable<CodeInstruction> instructions) => HarvestOutputPickup.CaptureInstantiate(instructions, AccessTools.Method(typeof(BulkCooking), nameof(RememberOutput)), "CookingStation's output creation changed.");

    private static void RememberOutput(GameObject output) => collectionOutputs?.Add(output);

    /// <summary>
    /// Owner side. The helper gets this station's receipts and the reply RPC name. The callback
    /// runs the native removal with collectionOutputs pointing at the helper's list, and the
    /// finally block clears it so later spawns are not recorded.
    /// </summary>
    private static void ReceiveCollection(CookingStation station, ZNetView view, long sender, int request, Vector3 point, int amount)
    {
        HarvestOutputPickup.ReceiveCollection(view, CollectionReceipts.GetOrCreateValue(station), sender, request, PickupRpc, outputs =>
        {
            collectionOutputs = outputs;
            try { RemoveItem(station, sender, point, amount); }
            finally { collectionOutputs = null; }
        });
    }

    private static void ReceivePickup(CookingStation station, long sender, int request, ZPackage package)
    {
        // Ignores replies that are unknown or stale, for another station, or from a peer that is
        // not the owner the request went to.
        if (!PendingCollections.TryGetValue(request, out var collection) || collection.Station != station || collection.Owner != sender)
        {
            return;
        }
        var ids = HarvestOutputPickup.ReadIds(package);
        PendingCollections.Remove(request);
        // No ids means the owner collected nothing. Setting Empty makes Run stop waiting and end
        // the batch.
        if (ids.Count == 0)
        {
            collection.Empty = true;
            return;
        }
        collection.Player.StartCoroutine(PickupOutputs(collection, ids));
    }

    /// <summary>
    /// Steps through the shared pickup routine on the player's coroutine, then sets Complete, which
    /// Run waits for.
    /// </summary>
    private static IEnumerator PickupOutputs(Collection collection, List<ZDOID> ids)
    {
        var pickup = HarvestOutputPickup.Pickup(collection.Player, ids);
        while (pickup.MoveNext())
        {
            yield return pickup.Current;
        }
        collection.Complete = true;
    }

    /// <summary>
    /// Runs first among CookItem prefixes to record the single unit about to be charged: a clone
    /// with its stack set to 1, refunded to the user's inventory by default.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(CookingStation), "CookItem")]
    private static void RememberCharge(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
    {
        if (currentPlacement == null || currentPlacement.Station != __instance)
        {
            return;
        }
        currentPlacement.Item = item.Clone();
        currentPlacement.Item.m_stack = 1;
        currentPlacement.Inventory = user.GetInventory();
        // If AzuCraftyBoxes supplied this exact item from a container, the refund goes back to
        // that container's inventory instead.
        if (chestItem?.GetValue(null) == item)
        {
            var source = chestSource.GetValue(null);
            if (source != null)
            {
                currentPlacement.Chest = source;
                currentPlacement.Inventory = (Inventory)chestInventory.Invoke(source, null);
            }
        }
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(CookingStation), "CookItem")]
    private static IEnumerable<CodeInstruction> ConfirmAdditions(IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(instructions, x => x.Calls(InvokeRpc), AccessTools.Method(typeof(BulkCooking), nameof(SendAddition)), 1, "CookingStation's add-item RPC changed.");

    /// <summary>
    /// Calls made outside a placement go out unchanged. Otherwise the add-item arguments, the
    /// ingredient name and a flag, go to the current ZDO owner under a new request id.
    /// </summary>
    private static void SendAddition(ZNetView view, string method, object[] arguments)
    {
        if (currentPlacement == null)
        {
            view.InvokeRPC(method, arguments);
            return;
        }
        var placement = currentPlacement;
        placement.Owner = view.GetZDO().GetOwner();
        var request = ++nextRequest;
        placement.Request = request;
        Pending.Add(request, placement);
        view.InvokeRPC(placement.Owner, AddRpc, request, (string)arguments[0], (bool)arguments[1]);
    }

    /// <summary>
    /// Registers the four RPCs only on supported stations with a valid view. Each handler captures
    /// its station.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "Awake")]
    private static void RegisterReplies(CookingStation __instance, ZNetView ___m_nview)
    {
        if (!Supported(__instance) || !___m_nview.IsValid())
        {
            return;
        }
        ___m_nview.Register<int, string, bool>(AddRpc, (sender, request, ingredient, cheated) => ReceiveAddition(__instance, ___m_nview, sender, request, ingredient, cheated));
        ___m_nview.Register<int, bool>(ReplyRpc, (sender, request, accepted) => ReceiveReply(__instance, sender, request, accepted));
        ___m_nview.Register<int, Vector3, int>(CollectRpc, (sender, request, point, amount) => ReceiveCollection(__instance, ___m_nview, sender, request, point, amount));
        ___m_nview.Register<int, ZPackage>(PickupRpc, (sender, request, package) => ReceivePickup(__instance, sender, request, package));
    }

    /// <summary>
    /// Owner side. If the last receipt from this sender is (7, true), request 7 is answered true
    /// again without adding an item, request 5 is ignored, and request 8 is evaluated fresh.
    /// </summary>
    private static void ReceiveAddition(CookingStation station, ZNetView view, long sender, int request, string ingredient, bool cheated)
    {
        var completed = Receipts.GetOrCreateValue(station);
        if (completed.TryGetValue(sender, out var receipt) && request <= receipt.Request)
        {
            if (request == receipt.Request)
            {
                view.InvokeRPC(sender, ReplyRpc, request, receipt.Accepted);
            }
            return;
        }
        // Only the owning peer adds the item, and only if the ingredient is allowed and a slot is
        // still empty. Otherwise the answer is a rejection.
        var accepted = view.IsOwner() && view.IsValid() && ItemAllowed(station, ingredient) && EmptyCount(station) > 0;
        if (accepted)
        {
            AddItem(station, sender, ingredient, cheated);
        }
        completed[sender] = (request, accepted);
        view.InvokeRPC(sender, ReplyRpc, request, accepted);
    }

    /// <summary>
    /// Requester side. The reply is matched by request id, station and the owner it was sent to,
    /// and is then removed from Pending.
    /// </summary>
    private static void ReceiveReply(CookingStation station, long sender, int request, bool accepted)
    {
        if (!Pending.TryGetValue(request, out var placement) || placement.Station != station || placement.Owner != sender)
        {
            return;
        }
        Pending.Remove(request);
        placement.Accepted = accepted;
        // Acceptance may raise the station's skill, only for interactions started by OnInteract.
        // Rejection refunds the unit, saving the container when the refund went into one, or drops
        // it above the player if the inventory is full.
        if (accepted)
        {
            if (placement.AwardSkill && placement.Player != null && station.m_skill != Skills.SkillType.None)
            {
                placement.Player.RaiseSkill(station.m_skill, 0.4f);
            }
        }
        else if (placement.Inventory.AddItem(placement.Item))
        {
            if (placement.Chest != null)
            {
                saveChest.Invoke(placement.Chest, null);
            }
        }
        else
        {
            ItemDrop.DropItem(placement.Item, 1, placement.Player.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    /// <summary>
    /// Requester-side state of one collection request. Run polls Complete and Empty while
    /// ReceivePickup and PickupOutputs set them.
    /// </summary>
    private sealed class Collection
    {
        internal CookingStation Station;
        internal Player Player;
        internal long Owner;
        internal int Request;
        internal bool Complete;
        internal bool Empty;
    }

    /// <summary>
    /// Requester-side state of one placement, from the charge recorded in RememberCharge to the
    /// answer in ReceiveReply. Accepted stays null until a reply arrives.
    /// </summary>
    private sealed class Placement
    {
        internal CookingStation Station;
        internal Player Player;
        internal ItemDrop.ItemData Item;
        internal Inventory Inventory;
        internal object Chest;
        internal long Owner;
        internal int Request;
        internal bool? Accepted;
        internal bool AwardSkill;
        internal bool TimedOut;
    }
}
