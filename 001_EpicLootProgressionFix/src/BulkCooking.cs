/*
 * Makes one use of a cooking station act on every station of the same kind within a radius: it
 * either collects all finished food or fills empty slots with one ingredient. Prefixes on
 * OnInteract and OnUseItem send the local player's action into the Run coroutine. Run then calls
 * the game's own OnInteract or OnUseItem for each station, with nativeCall set so the prefixes
 * step aside. Transpilers send the resulting add and remove RPCs through SendAddition and
 * SendCollection, which number each request, park it in Pending or PendingCollections and address
 * it to the station owner. Run waits up to five seconds for the owner's reply before moving on,
 * and a further transpiler and postfix move crafting credit to the collecting player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
  [HarmonyPatch]
  static class BulkCooking {
    /// <summary>
    /// Delegates bound to the station's private methods, so they can be called directly with the
    /// station as first argument.
    /// </summary>
    private static readonly Func<CookingStation, Humanoid, bool> Interact = AccessTools.MethodDelegate<Func<CookingStation, Humanoid, bool>>(AccessTools.Method(typeof(CookingStation), "OnInteract"));
    private static readonly Func<CookingStation, Humanoid, ItemDrop.ItemData, bool> UseItem = AccessTools.MethodDelegate<Func<CookingStation, Humanoid, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(CookingStation), "OnUseItem"));
    private static readonly Func<CookingStation, Inventory, ItemDrop.ItemData> FindIngredient = AccessTools.MethodDelegate<Func<CookingStation, Inventory, ItemDrop.ItemData>>(AccessTools.Method(typeof(CookingStation), "FindCookableItem"));
    private static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    private static readonly Func<CookingStation, string, bool> ItemAllowed = AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new[] { typeof(string) }));
    private static readonly Func<CookingStation, string, bool> ItemDone = AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(AccessTools.Method(typeof(CookingStation), "IsItemDone"));
    private static readonly Action<CookingStation, long, string, bool> AddItem = AccessTools.MethodDelegate<Action<CookingStation, long, string, bool>>(AccessTools.Method(typeof(CookingStation), "RPC_AddItem"));
    private static readonly Action<CookingStation, long, Vector3, int> RemoveItem = AccessTools.MethodDelegate<Action<CookingStation, long, Vector3, int>>(AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem"));
    /// <summary>
    /// The broadcast overload of InvokeRPC (name plus arguments), the call the OnInteract and
    /// CookItem transpilers swap out.
    /// </summary>
    private static readonly MethodInfo InvokeRpc = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC), new[] { typeof(string), typeof(object[]) });
    private static readonly MethodInfo CraftCredit = AccessTools.Method(typeof(PlayerProfile), nameof(PlayerProfile.IncrementStatItemCraft));
    /// <summary>
    /// These RPC names are registered on every station in RegisterReplies, so sender and owner must
    /// both run this code.
    /// </summary>
    private const string AddRpc = "ProgressionFixAddCookingItem";
    private const string ReplyRpc = "ProgressionFixCookingReply";
    private const string CollectRpc = "ProgressionFixCollectCookingItem";
    private const string PickupRpc = "ProgressionFixCookingPickup";
    private const string CreditRpc = "ProgressionFixCookingCredit";
    private static bool running;
    /// <summary>
    /// True only while Run is inside a direct game call; the prefixes then return true, letting the
    /// game's code run unchanged.
    /// </summary>
    private static bool nativeCall;
    /// <summary>
    /// Pre-incremented before each use, so the first request is 1; a Request of 0 therefore means
    /// nothing was sent.
    /// </summary>
    private static int nextRequest;
    /// <summary>
    /// Set only for the length of one synchronous UseItem or Interact call, so SendAddition and
    /// SendCollection can tell a bulk step from a normal one.
    /// </summary>
    private static Placement currentPlacement;
    private static Collection currentCollection;
    /// <summary>
    /// Non-null only inside ReceiveCollection's callback, where it gathers the objects that
    /// SpawnItem instantiates.
    /// </summary>
    private static List<GameObject> collectionOutputs;
    /// <summary>
    /// Set by the RPC_RemoveDoneItem prefix and cleared by its finalizer; Credit reads them while
    /// SpawnItem runs inside that RPC.
    /// </summary>
    private static ZNetView collectedStation;
    private static long collector;
    private static readonly Dictionary<int, Placement> Pending = new Dictionary<int, Placement>();
    private static readonly Dictionary<int, Collection> PendingCollections = new Dictionary<int, Collection>();
    /// <summary>
    /// Owner-side memory of the last request and answer per sender and station, used to answer
    /// repeats without adding twice; the weak table lets destroyed stations drop out.
    /// </summary>
    private static readonly ConditionalWeakTable<CookingStation, Dictionary<long, (int Request, bool Accepted)>> Receipts = new ConditionalWeakTable<CookingStation, Dictionary<long, (int, bool)>>();
    private static readonly ConditionalWeakTable<CookingStation, Dictionary<long, (int Request, ZDOID[] Ids)>> CollectionReceipts = new ConditionalWeakTable<CookingStation, Dictionary<long, (int, ZDOID[])>>();
    /// <summary>
    /// A null or destroyed station fails the Unity bool check and counts as unsupported.
    /// </summary>
    internal static bool Supported(CookingStation station) { if (!station) return false; string name = Utils.GetPrefabName(station.gameObject); return name == "piece_cookingstation" || name == "piece_cookingstation_iron" || name == "piece_oven" || name == "piece_FrostFoundry"; }
    internal static bool AreaAction(CookingStation station, Humanoid user) { return !nativeCall && user == Player.m_localPlayer && Supported(station) && BulkPickup.TryGetHarvestRadius(out float radius, false) && Nearby(station, radius).Any(candidate => EmptyCount(candidate) > 0); }
    /// <summary>
    /// Wooden and iron cooking stations form one group; every other supported type matches only
    /// itself. Example: piece_cookingstation with piece_cookingstation_iron is true, piece_oven
    /// with piece_cookingstation is false.
    /// </summary>
    private static bool SameGroup(CookingStation target, CookingStation station) {
      if (!Supported(station)) return false;
      string left = Utils.GetPrefabName(target.gameObject), right = Utils.GetPrefabName(station.gameObject);
      return left == right || ((left == "piece_cookingstation" || left == "piece_cookingstation_iron") && (right == "piece_cookingstation" || right == "piece_cookingstation_iron"));
    }
    /// <summary>
    /// A null ingredient accepts any recipe. The whole bag is searched first, matching by shared
    /// item name and skipping favourites; chests of the station are tried only if the bag has
    /// nothing. Returns null when neither source has a match.
    /// </summary>
    internal static Supply IngredientFor(CookingStation station, Player player, string ingredient) {
      Inventory inventory = player.GetInventory();
      var conversions = station.m_conversion.Where(recipe => recipe.m_from && (ingredient == null || recipe.m_from.name == ingredient)).ToList();
      foreach (var recipe in conversions) {
        var item = inventory.GetAllItems().FirstOrDefault(candidate => candidate.m_shared.m_name == recipe.m_from.m_itemData.m_shared.m_name && !FavoriteProtection.IsFavorite(player, candidate));
        if (item != null) return new Supply { Inventory = inventory, Item = item };
      }
      foreach (var recipe in conversions) if (BulkProcessing.CanPull(station, recipe.m_from.name)) {
        var chest = BulkProcessing.ChestSupply(station, recipe.m_from.name); if (chest.Item != null) return new Supply { Inventory = chest.Inventory, Item = chest.Item, Chest = chest.Chest };
      }
      return null;
    }
    internal static bool Busy => running || PlacementWaiting() || PendingCollections.Count > 0;
    /// <summary>
    /// A placement whose reply timed out stays in Pending for a late reply but no longer holds up
    /// a new run.
    /// </summary>
    private static bool PlacementWaiting() => Pending.Values.Any(placement => !placement.TimedOut);
    /// <summary>
    /// Counts the bag plus the chests of every nearby station that may pull this ingredient.
    /// </summary>
    internal static int Stock(CookingStation target, Player player, string ingredient, float radius) { return BulkProcessing.BagStock(player, ingredient, true) + BulkProcessing.ChestStock(Nearby(target, radius).Where(station => BulkProcessing.CanPull(station, ingredient)), ingredient, true); }
    /// <summary>
    /// Walks stations nearest first, skipping full or unlit ones, and returns the first supply
    /// found; its prefab name then fixes the ingredient for the whole run.
    /// </summary>
    internal static Supply FirstSupply(CookingStation target, Player player, float radius) { foreach (var station in Nearby(target, radius)) if (EmptyCount(station) > 0 && (!station.m_requireFire || FireLit(station))) { var supply = IngredientFor(station, player, null); if (supply != null) return supply; } return null; }
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    static bool OnInteract(CookingStation __instance, Humanoid user, ref bool __result) {
      // Calls from Run, from other players, on unsupported stations or without a harvest radius
      // fall through to the game.
      if (nativeCall || user != Player.m_localPlayer || !Supported(__instance) || !BulkPickup.TryGetHarvestRadius(out float radius, false)) return true;
      // While a run or any reply is outstanding, the interaction is swallowed so two runs never
      // overlap.
      if (running || PlacementWaiting() || PendingCollections.Count > 0) { __result = false; return false; }
      // Finished food at the target wins: supply stays null and Run is started in collection mode.
      bool finished = FinishedCount(__instance) > 0; Supply supply = finished ? null : FirstSupply(__instance, (Player)user, radius); bool filtered = false;
      // Asks the game's own FindCookableItem, which does not skip favourites; a hit here with no
      // supply above means only favourites could be used.
      if (!finished && supply == null) foreach (var station in Nearby(__instance, radius)) if (EmptyCount(station) != 0 && (!station.m_requireFire || FireLit(station))) filtered |= FindIngredient(station, user.GetInventory()) != null;
      if (!finished && supply == null) {
        // Nothing cookable at all, so the game handles the interaction itself.
        if (!filtered) return true;
        user.Message(MessageHud.MessageType.Center, "Only favorited ingredients are available.");
        __result = false; return false;
      }
      // A null ingredient selects collection mode; only this path awards cooking skill.
      __result = true; ((Player)(object)user).StartCoroutine(Run(__instance, (Player)(object)user, radius, supply == null ? null : supply.Item.m_dropPrefab.name, true)); return false;
    }
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
    static bool OnUseItem(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
      // Items the target cannot cook are left to the game.
      if (nativeCall || user != Player.m_localPlayer || item == null || !Supported(__instance) || !BulkPickup.TryGetHarvestRadius(out float radius, false) || !ItemAllowed(__instance, item.m_dropPrefab.name)) return true;
      if (running || PlacementWaiting() || PendingCollections.Count > 0) { __result = false; return false; }
      __result = true; ((Player)(object)user).StartCoroutine(Run(__instance, (Player)(object)user, radius, item.m_dropPrefab.name, false)); return false;
    }
    /// <summary>
    /// The target is always first because its key of -1 sorts below any squared distance; the set
    /// removes duplicates when one station has several colliders. GetComponentInParent may return
    /// null, which SameGroup rejects.
    /// </summary>
    internal static List<CookingStation> Nearby(CookingStation target, float radius) { var found = new HashSet<CookingStation> { target }; foreach (var collider in Physics.OverlapSphere(target.transform.position, radius)) { CookingStation station = collider.GetComponentInParent<CookingStation>(); if (SameGroup(target, station)) found.Add(station); } return found.OrderBy(station => station == target ? -1F : (station.transform.position - target.transform.position).sqrMagnitude).ToList(); }
    /// <summary>
    /// Slot contents live in the ZDO as strings "slot0" up to one less than the slot count; an
    /// invalid view counts as zero.
    /// </summary>
    internal static int FinishedCount(CookingStation station) { ZNetView view = station.GetComponent<ZNetView>(); return view.IsValid() ? Enumerable.Range(0, station.m_slots.Length).Count(slot => ItemDone(station, view.GetZDO().GetString("slot" + slot, ""))) : 0; }
    internal static int EmptyCount(CookingStation station) { ZNetView view = station.GetComponent<ZNetView>(); return view.IsValid() ? Enumerable.Range(0, station.m_slots.Length).Count(slot => view.GetZDO().GetString("slot" + slot, "") == "") : 0; }
    /// <summary>
    /// Returns -1 when no slot is done or the view is invalid.
    /// </summary>
    private static int FirstFinishedSlot(CookingStation station) { ZNetView view = station.GetComponent<ZNetView>(); if (!view.IsValid()) return -1; for (int slot = 0; slot < station.m_slots.Length; slot++) if (ItemDone(station, view.GetZDO().GetString("slot" + slot, ""))) return slot; return -1; }
    private static bool CanFill(CookingStation station, string ingredient) { return station.GetComponent<ZNetView>().IsValid() && ItemAllowed(station, ingredient) && EmptyCount(station) > 0 && (!station.m_requireFire || FireLit(station)); }
    /// <summary>
    /// Collection mode empties each station up to its slot count; fill mode places one ingredient
    /// per empty slot, waiting for the owner's reply each time.
    /// </summary>
    private static IEnumerator Run(CookingStation target, Player player, float radius, string ingredient, bool awardSkill) {
      running = true;
      // The finally block resets the shared flags on every exit, including each yield break.
      try { foreach (var station in Nearby(target, radius)) {
        if (station == null || player == null || player.IsDead()) yield break;
        if (ingredient == null) {
          for (int i = 0; i < station.m_slots.Length; i++) {
            // Re-read on every pass, because the previous collection changed which slot is done.
            int slot = FirstFinishedSlot(station); if (slot < 0) break;
            // The slot's current string is kept so the wait can tell when the owner has cleared
            // it.
            ZNetView view = station.GetComponent<ZNetView>(); string before = view.GetZDO().GetString("slot" + slot, "");
            Collection collection = new Collection { Station = station, Player = player }; currentCollection = collection; nativeCall = true;
            // Interact reaches SendCollection, which fills in collection.Request before this call
            // returns.
            try { Interact(station, player); } finally { nativeCall = false; currentCollection = null; }
            float deadline = Time.time + 5F;
            while (station != null && view.IsValid() && !collection.Empty && (!collection.Complete || view.GetZDO().GetString("slot" + slot, "") == before) && Time.time < deadline) yield return null;
            // Removes the request if it is still pending after a timeout.
            PendingCollections.Remove(collection.Request);
            // Any failure stops the whole run instead of moving on to the next station.
            if (station == null || !view.IsValid() || collection.Empty || !collection.Complete || view.GetZDO().GetString("slot" + slot, "") == before) yield break;
          }
          continue;
        }
        // Room is taken once, and CanFill is checked again on each pass because slots can fill
        // meanwhile.
        if (!CanFill(station, ingredient)) continue; int room = EmptyCount(station);
        for (int i = 0; i < room; i++) {
          if (station == null || player == null || player.IsDead() || !CanFill(station, ingredient)) break;
          Supply supply = IngredientFor(station, player, ingredient); if (supply == null) break;
          currentPlacement = new Placement { Station = station, Player = player, AwardSkill = awardSkill, Item = supply.Item, Inventory = supply.Inventory, Chest = supply.Chest };
          Placement current = currentPlacement; nativeCall = true; bool used;
          try { used = UseItem(station, player, supply.Item); } finally { nativeCall = false; currentPlacement = null; }
          // Request 0 means SendAddition sent nothing, for example because a chest item turned
          // favourite or could not be removed.
          if (!used || current.Request == 0) break;
          float deadline = Time.time + 5F;
          while (current.Accepted == null && Time.time < deadline) yield return null;
          // On timeout the request stays in Pending, so a late refusal still gives the item back.
          if (current.Accepted == null) { current.TimedOut = true; player.Message(MessageHud.MessageType.Center, "The cooking station did not respond."); yield break; }
          // A refused placement moves on to the next station; ReceiveReply has already put the
          // item back.
          if (!current.Accepted.Value) break;
          yield return null;
        }
      } } finally { running = false; nativeCall = false; currentPlacement = null; currentCollection = null; }
    }
    /// <summary>
    /// When a different player becomes local, all run state and pending requests are cleared so
    /// Busy does not stay true.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    static void ResetForNewPlayer(Player __instance) { if (Player.m_localPlayer == __instance) return; running = nativeCall = false; currentPlacement = null; currentCollection = null; Pending.Clear(); PendingCollections.Clear(); }
    /// <summary>
    /// Swaps OnInteract's broadcast InvokeRPC for SendCollection.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    static IEnumerable<CodeInstruction> CollectIntoInventory(IEnumerable<CodeInstruction> instructions) { return Transpilers.CallInstead(instructions, x => x.Calls(InvokeRpc), AccessTools.Method(typeof(BulkCooking), nameof(SendCollection)), 1, "CookingStation's remove-item RPC changed."); }
    /// <summary>
    /// Outside a bulk step the call is forwarded unchanged. Otherwise the original position and
    /// amount are sent as CollectRpc to the owner alone, tagged with a new request number.
    /// </summary>
    private static void SendCollection(ZNetView view, string method, object[] arguments) { if (currentCollection == null) { view.InvokeRPC(method, arguments); return; } StationOwnership.TakeOver(view); currentCollection.Owner = view.GetZDO().GetOwner(); Collection collection = currentCollection; int request; collection.Request = request = ++nextRequest; PendingCollections.Add(request, currentCollection); view.InvokeRPC(currentCollection.Owner, CollectRpc, new object[] { request, (Vector3)arguments[0], (int)arguments[1] }); }
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    static IEnumerable<CodeInstruction> CaptureOutputs(IEnumerable<CodeInstruction> instructions) { return HarvestOutputPickup.CaptureInstantiate<GameObject>(instructions, AccessTools.Method(typeof(BulkCooking), nameof(RememberOutput)), "CookingStation's output creation changed."); }
    private static void RememberOutput(GameObject output) { collectionOutputs?.Add(output); }
    /// <summary>
    /// The sender is the peer that asked for the finished food.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
    static void RememberCollector(ZNetView ___m_nview, long sender) { collectedStation = ___m_nview; collector = sender; }
    /// <summary>
    /// The finalizer runs even if the RPC throws, so a later SpawnItem never credits a stale
    /// collector.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
    static void ForgetCollector() { collectedStation = null; collector = 0; }
    /// <summary>
    /// Finds the "RPC_SetCrafterStat" literal and the one targeted InvokeRPC after it, plus at most
    /// one IncrementStatItemCraft call, and swaps both for empty statics with matching parameters
    /// so the stack stays balanced.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    static IEnumerable<CodeInstruction> CreditCollector(IEnumerable<CodeInstruction> instructions) {
      var list = instructions.ToList(); var send = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC), new[] { typeof(long), typeof(string), typeof(object[]) });
      int rpc = list.FindIndex(x => x.opcode == OpCodes.Ldstr && x.operand as string == "RPC_SetCrafterStat"), adder = list.FindIndex(x => x.Calls(send)), owner = list.FindIndex(x => x.Calls(CraftCredit));
      // With no IncrementStatItemCraft call, owner and its last index are both -1, so the check
      // passes and only the RPC is replaced.
      if (rpc < 0 || adder < rpc || list.FindLastIndex(x => x.Calls(send)) != adder || list.FindLastIndex(x => x.Calls(CraftCredit)) != owner) throw new InvalidOperationException("CookingStation's craft credit changed.");
      list[adder].opcode = OpCodes.Call; list[adder].operand = AccessTools.Method(typeof(BulkCooking), nameof(SkipAdderCredit));
      if (owner >= 0) { list[owner].opcode = OpCodes.Call; list[owner].operand = AccessTools.Method(typeof(BulkCooking), nameof(SkipOwnerCredit)); }
      return list;
    }
    /// <summary>
    /// The first parameter takes the instance the original call was made on.
    /// </summary>
    private static void SkipAdderCredit(ZNetView view, long target, string method, object[] parameters) { }
    private static void SkipOwnerCredit(PlayerProfile profile, string item, float amount, bool cheated) { }
    /// <summary>
    /// Gives one craft credit for each SpawnItem, looked up by the item's shared name.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    static void CreditCollection(string name) { var prefab = ObjectDB.instance.GetItemPrefab(name); ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null; if (drop) Credit(Game.instance.GetPlayerProfile(), drop.m_itemData.m_shared.m_name, 1F, false); }
    /// <summary>
    /// Credits locally when no collector was recorded or when it is this session; otherwise asks
    /// the collector to credit itself, and that handler always adds 1.
    /// </summary>
    private static void Credit(PlayerProfile profile, string item, float amount, bool cheated) { if (collector == 0 || collector == ZDOMan.GetSessionID()) profile.IncrementStatItemCraft(item, amount, cheated); else collectedStation.InvokeRPC(collector, CreditRpc, new object[] { item }); }
    /// <summary>
    /// Owner side: runs the game's remove with collectionOutputs set, so RememberOutput records
    /// what was spawned for HarvestOutputPickup to report back.
    /// </summary>
    private static void ReceiveCollection(CookingStation station, ZNetView view, long sender, int request, Vector3 point, int amount) {
      HarvestOutputPickup.ReceiveCollection(view, CollectionReceipts.GetOrCreateValue(station), sender, request, PickupRpc, outputs => { collectionOutputs = outputs; try { RemoveItem(station, sender, point, amount); } finally { collectionOutputs = null; } });
    }
    private static void ReceivePickup(CookingStation station, long sender, int request, ZPackage package) {
      // Replies for another station or from a peer other than the addressed owner are ignored.
      if (!PendingCollections.TryGetValue(request, out Collection collection) || collection.Station != station || collection.Owner != sender) return;
      List<ZDOID> ids = HarvestOutputPickup.ReadIds(package); PendingCollections.Remove(request);
      // No outputs means Empty, which ends the run.
      if (ids.Count == 0) { collection.Empty = true; return; }
      collection.Player.StartCoroutine(PickupOutputs(collection, ids));
    }
    /// <summary>
    /// Complete is set only after the whole pickup enumerator has finished.
    /// </summary>
    private static IEnumerator PickupOutputs(Collection collection, List<ZDOID> ids) { IEnumerator pickup = HarvestOutputPickup.Pickup(collection.Player, ids, false); while (pickup.MoveNext()) yield return pickup.Current; collection.Complete = true; }
    /// <summary>
    /// Swaps CookItem's broadcast InvokeRPC for SendAddition.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CookingStation), "CookItem")]
    static IEnumerable<CodeInstruction> ConfirmAdditions(IEnumerable<CodeInstruction> instructions) { return Transpilers.CallInstead(instructions, x => x.Calls(InvokeRpc), AccessTools.Method(typeof(BulkCooking), nameof(SendAddition)), 1, "CookingStation's add-item RPC changed."); }
    private static void SendAddition(ZNetView view, string method, object[] arguments) {
      if (currentPlacement == null) { view.InvokeRPC(method, arguments); return; }
      Placement placement = currentPlacement; ItemDrop.ItemData item = placement.Item;
      // Chest items are removed and the chest saved before sending; a failed removal returns
      // early, leaving Request at 0.
      if (placement.Chest != null) {
        if (FavoriteProtection.IsFavoriteInStorage(item) || !placement.Inventory.RemoveOneItem(item)) return;
        BulkProcessing.SaveChest(placement.Chest);
      }
      // The single-item clone is what ReceiveReply gives back if the owner refuses.
      placement.Item = item.Clone(); placement.Item.m_stack = 1; placement.Owner = view.GetZDO().GetOwner(); int request; placement.Request = request = ++nextRequest; Pending.Add(request, placement);
      view.InvokeRPC(placement.Owner, AddRpc, new object[] { request, (string)arguments[0], (bool)arguments[1] });
    }
    /// <summary>
    /// CreditRpc is registered on every station, because SpawnItem credit runs for all of them; the
    /// other handlers are registered only on supported types.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    static void RegisterReplies(CookingStation __instance, ZNetView ___m_nview) { if (!___m_nview.IsValid()) return; ___m_nview.Register<string>(CreditRpc, (sender, item) => Game.instance.GetPlayerProfile().IncrementStatItemCraft(item, 1F, false)); if (!Supported(__instance)) return; ___m_nview.Register<int, string, bool>(AddRpc, (sender, request, ingredient, cheated) => ReceiveAddition(__instance, ___m_nview, sender, request, ingredient, cheated)); ___m_nview.Register<int, bool>(ReplyRpc, (sender, request, accepted) => ReceiveReply(__instance, sender, request, accepted)); ___m_nview.Register<int, Vector3, int>(CollectRpc, (sender, request, point, amount) => ReceiveCollection(__instance, ___m_nview, sender, request, point, amount)); ___m_nview.Register<int, ZPackage>(PickupRpc, (sender, request, package) => ReceivePickup(__instance, sender, request, package)); }
    /// <summary>
    /// Example: the last receipt from a sender is request 7, accepted. A repeated 7 resends true
    /// without adding, 6 is ignored and 8 is judged afresh.
    /// </summary>
    private static void ReceiveAddition(CookingStation station, ZNetView view, long sender, int request, string ingredient, bool cheated) {
      var receipts = Receipts.GetOrCreateValue(station);
      if (receipts.TryGetValue(sender, out var previous) && request <= previous.Request) { if (request == previous.Request) view.InvokeRPC(sender, ReplyRpc, new object[] { request, previous.Accepted }); return; }
      // Checked again on the owner, because slots may have filled since the sender looked.
      bool accepted = view.IsOwner() && view.IsValid() && ItemAllowed(station, ingredient) && EmptyCount(station) > 0;
      if (accepted) AddItem(station, sender, ingredient, cheated);
      receipts[sender] = (request, accepted); view.InvokeRPC(sender, ReplyRpc, new object[] { request, accepted });
    }
    /// <summary>
    /// A refused item goes back to its source inventory, saving the chest; if there is no room, it
    /// drops above the player.
    /// </summary>
    private static void ReceiveReply(CookingStation station, long sender, int request, bool accepted) {
      if (!Pending.TryGetValue(request, out Placement placement) || placement.Station != station || placement.Owner != sender) return;
      Pending.Remove(request); placement.Accepted = accepted;
      if (accepted) { if (placement.AwardSkill && placement.Player != null && station.m_skill != Skills.SkillType.None) placement.Player.RaiseSkill(station.m_skill, 0.4F); return; }
      if (placement.Inventory.AddItem(placement.Item)) { if (placement.Chest != null) BulkProcessing.SaveChest(placement.Chest); } else ItemDrop.DropItem(placement.Item, 1, placement.Player.transform.position + Vector3.up, Quaternion.identity);
    }
    internal sealed class Supply { internal Inventory Inventory; internal ItemDrop.ItemData Item; internal object Chest; }
    /// <summary>
    /// Accepted stays null until the owner replies.
    /// </summary>
    private sealed class Placement { internal CookingStation Station; internal Player Player; internal ItemDrop.ItemData Item; internal Inventory Inventory; internal object Chest; internal long Owner; internal int Request; internal bool? Accepted; internal bool AwardSkill, TimedOut; }
    private sealed class Collection { internal CookingStation Station; internal Player Player; internal long Owner; internal int Request; internal bool Complete, Empty; }
  }
}
