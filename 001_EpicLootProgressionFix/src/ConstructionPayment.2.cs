/*
 * Turns local build placement into a two-stage paid transaction. Fund intercepts TryPlacePiece,
 * applies EpicLoot's lucky-craft prefix to the recipe, reserves the costs through
 * ConfirmedMaterials and records the ghost pose as a pending Placement, placing nothing on that
 * call. On a later UpdatePlacement, Resume promotes a ready pending placement to executing, and
 * the native pass re-enters Fund. PlacePiece's Instantiate then goes to Create, which commits
 * payment and stores the refundable amounts on the piece's ZDO. ConsumeResources goes to Deduct,
 * which only checks consistency. Finished clears executing after each executed pass, and
 * DropResources later refunds from the stored record.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ConstructionPayment {
  private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
    AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
  private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
    AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
  private static readonly AccessTools.FieldRef<Player, float> Pressed =
    AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
  private static readonly AccessTools.FieldRef<Player, float> LastUse =
    AccessTools.FieldRefAccess<Player, float>("m_lastToolUseTime");
  private static readonly AccessTools.FieldRef<Player, float> Delay =
    AccessTools.FieldRefAccess<Player, float>("m_placeDelay");
  private static readonly Action<Player, bool> UpdateGhost =
    AccessTools.MethodDelegate<Action<Player, bool>>(
      AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), null, true);
  private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
    AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
      AccessTools.Method(typeof(Humanoid), "GetRightItem"), null, true);
  /// <summary>
  /// Prefix of EpicLoot's LuckyCraft ConsumeResources patch, invoked directly in Fund so that its
  /// rewrite of the requirements array is applied before the costs are reserved.
  /// </summary>
  private static readonly MethodInfo LuckyRoll = AccessTools.Method(
    typeof(EpicLoot.MagicItemEffects.Shards.LuckyCraft).GetNestedType(
      "Player_ConsumeResources_Patch",
      BindingFlags.NonPublic),
    "Prefix");
  /// <summary>
  /// One placement request: the pose, tool, piece and free status it was funded for, its costs and
  /// refund record, and progress flags from Ready (materials spent) through Attempted (native
  /// TryPlacePiece admitted) to Created (object instantiated).
  /// </summary>
  private sealed class Placement {
    internal Player Player;
    internal Piece Piece;
    internal ItemDrop.ItemData Tool;
    internal GameObject Ghost;
    internal Vector3 Position;
    internal Quaternion Rotation;
    internal List<ConfirmedMaterials.Cost> Requirements;
    internal string Refund;
    internal bool Ready;
    internal bool Free;
    internal bool Cheated;
    internal bool Created;
    internal bool Attempted;
    internal ConfirmedMaterials.Reservation Payment;
    internal PrepaidMaterials.Execution Scope;
    /// <summary>
    /// Rejects the placement once anything it was funded for has changed: local player, alive
    /// state, open menus, held tool, selected piece or free-build status. A rebuilt ghost is
    /// refreshed and adopted, but its pose must stay within 0.05 units and 1 degree of the recorded
    /// one, so moving or rotating the ghost invalidates the request.
    /// </summary>
    internal bool Valid() {
      if (!Player || Player != Player.m_localPlayer || Player.IsDead() || !Piece ||
          InventoryGui.IsVisible() || Menu.IsVisible() || Hud.IsPieceSelectionVisible() ||
          RightItem(Player) != Tool || Player.GetBuildTool()?.GetSelectedPiece() != Piece ||
          (Player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(Piece.FreeBuildKey())) != Free) {
        return false;
      }

      var current = ConstructionPayment.Ghost(Player);
      if (!current) {
        return false;
      }

      if (current != Ghost) {
        UpdateGhost(Player, false);
        Ghost = current;
      }

      return Vector3.Distance(Ghost.transform.position, Position) < 0.05f &&
             Quaternion.Angle(Ghost.transform.rotation, Rotation) < 1f;
    }
  }

  private const string PaidKey = "valheim.epiclootprogressionfix.paid-construction";
  /// <summary>
  /// pending waits across frames for payment and readiness; executing is set only for the one
  /// UpdatePlacement call that carries the placement out.
  /// </summary>
  private static Placement pending;
  private static Placement executing;

  /// <summary>
  /// Keeps rows with an item, a positive amount and an upgrader flag that matches the current
  /// station, one Cost per row; unlike the refund map in Fund, duplicate items are not merged.
  /// </summary>
  private static List<ConfirmedMaterials.Cost> Costs(
      IEnumerable<Piece.Requirement> requirements,
      bool upgrader) => requirements
    .Where(row => row?.m_resItem && row.m_upgraderResource == upgrader && row.GetAmount() > 0)
    .Select(row => new ConfirmedMaterials.Cost {
      Prefab = row.m_resItem.name,
      Amount = row.GetAmount()
    })
    .ToList();

  [HarmonyPatch(typeof(Player), "TryPlacePiece")]
  [HarmonyPrefix]
  private static bool Fund(Player __instance, Piece piece, ref bool __result) {
    if (__instance != Player.m_localPlayer)
      return true;
    // An executing placement gets one native attempt, and any further TryPlacePiece in the same
    // pass, or after creation, is refused.
    if (executing != null && (executing.Attempted || executing.Created)) {
      __result = false;
      return false;
    }

    UpdateGhost(__instance, true);
    // Approved materials are a BuildPiece transaction. Any other placement
    // status keeps the native validator in sole control.
    if (Status(__instance) != Player.PlacementStatus.Valid)
      return true;
    // Inside the executing pass, only the same player and piece with a still-valid placement may
    // run native placement; Attempted makes a second call fall into the refusal above.
    if (executing != null) {
      if (executing.Player == __instance && executing.Piece == piece && executing.Valid()) {
        executing.Attempted = true;
        pending = null;
        return true;
      }

      __result = false;
      return false;
    }

    // From here, native placement is always skipped: the call only starts funding, and only one
    // funding request may be pending at a time.
    __result = false;
    if (pending != null)
      return false;

    var ghost = Ghost(__instance);
    if (!ghost)
      return false;
    var station = __instance.GetCurrentCraftingStation();
    var upgrader = station && station.m_upgrader;
    var free = __instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
    var requirements = Array.Empty<Piece.Requirement>();
    if (!free) {
      var arguments = new object[] { __instance, piece.m_resources };
      // MethodInfo.Invoke copies ref arguments back into the array, so arguments[1] holds whatever
      // requirements array the prefix left behind.
      LuckyRoll.Invoke(null, arguments);
      requirements = (Piece.Requirement[])arguments[1];
    }
    // Recoverable rows are summed per prefab name, e.g. Wood rows of 2 and 3 become {"Wood":5},
    // which is serialized as the piece's refund record.
    var refundable = requirements
      .Where(row => row?.m_resItem && row.m_upgraderResource == upgrader &&
                    row.m_recover && row.GetAmount() > 0)
      .GroupBy(row => row.m_resItem.name)
      .ToDictionary(group => group.Key, group => group.Sum(row => row.GetAmount()));
    var work = new Placement {
      Player = __instance,
      Piece = piece,
      Tool = RightItem(__instance),
      Ghost = ghost,
      Position = ghost.transform.position,
      Rotation = ghost.transform.rotation,
      Free = free,
      Requirements = Costs(piece.m_resources, upgrader),
      Refund = JsonConvert.SerializeObject(refundable),
      Cheated = __instance.GetInventory().ItemCheated(piece.m_resources)
    };
    pending = work;
    // work.Valid is handed to Begin as the check; the cancel callback drops this request only if
    // it is still the pending one, and a false return means no funding started.
    var committed = ConfirmedMaterials.Begin(
      Costs(requirements, upgrader),
      work.Valid,
      payment => {
        work.Payment = payment;
        // Ready is set only if this request is still pending and still valid when spending
        // completes.
        payment.SpendForPlacement(() => {
          if (pending == work && work.Valid())
            work.Ready = true;
        });
      },
      () => { if (pending == work) pending = null; });
    if (!committed)
      pending = null;
    return false;
  }

  [HarmonyPatch(typeof(Player), "UpdatePlacement")]
  [HarmonyPrefix]
  private static void Resume(Player __instance, bool takeInput, out Placement __state) {
    __state = null;
    if (__instance != Player.m_localPlayer || pending == null)
      return;
    var work = pending;
    // A placement that becomes invalid while waiting returns any reserved materials and is
    // dropped.
    if (!work.Valid()) {
      work.Payment?.Refund();
      pending = null;
      return;
    }
    // Spending is retried on each frame until it marks the placement Ready.
    if (!work.Ready && work.Payment != null)
      work.Payment.SpendForPlacement(() => {
        if (pending == work && work.Valid())
          work.Ready = true;
      });
    // Execution waits for input, for the native place delay to pass since the last tool use, and
    // for enough stamina for the tool's attack.
    if (!work.Ready || !takeInput || Hud.IsPieceSelectionVisible() ||
        Time.time - LastUse(__instance) <= Delay(__instance) ||
        !__instance.HaveStamina(work.Tool.m_shared.m_attack.m_attackStamina))
      return;
    // Opens the prepaid scope and publishes the placement as executing before native
    // UpdatePlacement runs, so its TryPlacePiece call takes Fund's executing branch; __state hands
    // the placement to Finished.
    work.Scope = new PrepaidMaterials.Execution(
      __instance, work.Payment, work.Requirements, true);
    executing = work;
    __state = work;
    Pressed(__instance) = Time.time;
  }

  [HarmonyPatch(typeof(Player), "UpdatePlacement")]
  [HarmonyFinalizer]
  private static void Finished(Placement __state) {
    if (__state == null)
      return;
    try {
      __state.Scope.Dispose();
    } finally {
      if (pending == __state)
        pending = null;
      executing = null;
      Game.instance.SavePlayerProfile(false, false);
    }
  }

  /// <summary>
  /// Stands in for ConsumeResources but takes nothing from the inventory, because the materials
  /// were already spent through the reservation; it throws unless the call is the single
  /// default-argument consumption for a created, committed placement.
  /// </summary>
  private static void Deduct(
      Player player, Piece.Requirement[] requirements, int quality, int itemQuality, int count) {
    var work = executing;
    if (work == null || player != work.Player || requirements != work.Piece.m_resources ||
        quality != 0 || itemQuality != -1 || count != 1 || !work.Created ||
        !work.Scope.Committed)
      throw new InvalidOperationException("Construction consumption does not match its funded placement.");
  }

  /// <summary>
  /// Routes UpdatePlacement's ConsumeResources call to Deduct.
  /// </summary>
  [HarmonyPatch(typeof(Player), "UpdatePlacement")]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> PaidDeduction(
      IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
    instruction => instruction.Calls(AccessTools.Method(typeof(Player), "ConsumeResources")),
    AccessTools.Method(typeof(ConstructionPayment), nameof(Deduct)),
    1,
    "Native construction deduction moved.");

  /// <summary>
  /// Stands in for Instantiate in PlacePiece. Only the first instantiation of an executing
  /// placement is checked against the funded prefab and pose; later calls, or calls with nothing
  /// executing, pass straight through.
  /// </summary>
  private static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation) {
    var work = executing;
    if (work == null || work.Created)
      return Object.Instantiate(prefab, position, rotation);
    if (prefab != work.Piece.gameObject || Vector3.Distance(position, work.Position) >= 0.05f ||
        Quaternion.Angle(rotation, work.Rotation) >= 1f)
      throw new InvalidOperationException("The created piece does not match its funded placement.");
    // Created is set before instantiating, so a throwing Instantiate still leaves the placement
    // unable to retry in this pass.
    work.Created = true;
    var created = Object.Instantiate(prefab, position, rotation);
    // Settlement is irreversible once the object exists; never refund its materials.
    work.Scope.Commit();
    var id = created.GetComponent<ZNetView>();
    if (id) {
      if (!id.IsValid())
        throw new InvalidOperationException("The placed piece has no persistent network record for its payment.");
      // Stores the refund JSON on the network record, so that dismantling later returns the funded
      // recoverable amounts.
      id.GetZDO().Set(PaidKey, work.Refund);
    }
    return created;
  }

  private static bool CheatedInputs(
      Inventory inventory, Piece.Requirement[] requirements, int quality, bool matchWorldLevel) {
    if (executing == null)
      return inventory.ItemCheated(requirements, quality, matchWorldLevel);
    // While executing, the piece counts as cheated if the recipe was flagged at funding or any
    // reserved item is flagged, in addition to the native inventory check.
    return executing.Cheated || executing.Payment.Items.Any(item => item.m_cheated) ||
      inventory.ItemCheated(requirements, quality, matchWorldLevel);
  }

  [HarmonyPatch(typeof(Player), "TryPlacePiece")]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> Provenance(
      IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
    instruction => instruction.Calls(AccessTools.Method(
      typeof(Inventory), nameof(Inventory.ItemCheated),
      new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) })),
    AccessTools.Method(typeof(ConstructionPayment), nameof(CheatedInputs)),
    1,
    "Native construction provenance moved.");

  /// <summary>
  /// Matches the Instantiate(GameObject, Vector3, Quaternion) call by declaring type, name, return
  /// type and parameter types, and routes it to Create.
  /// </summary>
  [HarmonyPatch(typeof(Player), "PlacePiece")]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> RecordBeforeCallbacks(
      IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
    instruction => instruction.operand is MethodInfo method &&
      method.DeclaringType == typeof(Object) && method.Name == nameof(Object.Instantiate) &&
      method.ReturnType == typeof(GameObject) && method.GetParameters().Select(parameter => parameter.ParameterType)
        .SequenceEqual(new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }),
    AccessTools.Method(typeof(ConstructionPayment), nameof(Create)),
    1,
    "Native construction creation moved.");

  [HarmonyPatch(typeof(Piece), "DropResources")]
  [HarmonyPrefix]
  private static void PaidRefund(Piece __instance, out Piece.Requirement[] __state) {
    __state = null;
    var id = __instance.GetComponent<ZNetView>();
    var refund = id && id.IsValid() ? id.GetZDO().GetString(PaidKey) : "";
    if (refund.Length == 0)
      return;
    var amounts = JsonConvert.DeserializeObject<Dictionary<string, int>>(refund);
    var requirements = amounts.Select(row => new Piece.Requirement {
      m_resItem = ObjectDB.instance.GetItemPrefab(row.Key).GetComponent<ItemDrop>(),
      m_amount = row.Value,
      m_recover = true
    }).ToArray();
    __state = __instance.m_resources;
    __instance.m_resources = requirements;
  }

  [HarmonyPatch(typeof(Piece), "DropResources")]
  [HarmonyFinalizer]
  private static void RestoreRequirements(Piece __instance, Piece.Requirement[] __state) {
    if (__state != null)
      __instance.m_resources = __state;
  }
}
