/*
 * Keeps the planting add-on's bulk planting on the ghosts and poses the player accepted, and keeps
 * Epic Loot's Green Thumb bonus on the plants it places. Ghost resets invalidate cached status, a
 * resized grid recreates the placement ghost, and cultivator clicks re-evaluate every ghost before
 * placement. When a batch starts, Capture copies the accepted ghosts, their poses and the Green
 * Thumb amount into static state. The batch loop then reads that copy, each placement reuses the
 * stored pose, SetCreator stamps the bonus, and the wrapped coroutine clears the state when it
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class PlantingGridSafety
{
  /// <summary>
  /// ZDO key under which a plant records the Green Thumb amount already applied to it.
  /// </summary>
  private static readonly int GreenThumbStamp = StringExtensionMethods.GetStableHashCode("el-gt");
  /// <summary>
  /// Throws during type initialization if Epic Loot's AttachVfx cannot be found.
  /// </summary>
  private static readonly Action<Plant> ShowGreenThumb = AccessTools.MethodDelegate<Action<Plant>>(AccessTools.Method(typeof(GreenThumb), nameof(GreenThumb.AttachVfx))
    ?? throw new MissingMethodException("EpicLoot's Green Thumb effect moved."));
  internal static void Initialize(IntegrationPatches harmony)
  {
    if (!PluginIds.TryGet("advize.PlantEasily", out PluginInfo plugin)) return;

    Assembly assembly = plugin.Instance.GetType().Assembly;
    // Resolves add-on types by name and throws when one is missing.
    Type Type(string name) => assembly.GetType("Advize_PlantEasily." + name, true);

    Type grid = Type("GhostGrid");
    Type controller = Type("PlacementController");
    cacheType = Type("GhostCache");
    cacheVersion = AccessTools.Field(cacheType, "lastUpdatedVersion");
    extras = AccessTools.Field(grid, "ExtraGhosts");
    statuses = AccessTools.Field(grid, "GhostPlacementStatus");
    valid = AccessTools.Field(grid, "ValidExtraGhosts");
    currentPiece = AccessTools.Field(Type("PlacementState"), "Piece");
    placementGhost = AccessTools.Field(Type("PlacementState"), "PlacementGhost");
    configuration = AccessTools.Field(Type("ModContext"), "config");
    active = AccessTools.Property(configuration.FieldType, "ModActive");
    columns = AccessTools.Property(configuration.FieldType, "Columns");
    planting = AccessTools.Property(controller, "IsPlanting");
    // Boxed Status.Invalid value that Invalidate writes into every status slot.
    invalid = Enum.Parse(Type("Status"), "Invalid");
    updateGridVersion = AccessTools.Method(grid, "UpdateGridVersion");
    updateGhost = AccessTools.Method(grid, "UpdateGhost");
    activeGhosts = AccessTools.Property(grid, "MaxActiveGhosts");

    Type safety = typeof(PlantingGridSafety);
    harmony.Patch(AccessTools.Method(grid, "InitializeGhosts"),
      postfix: new(safety, nameof(Invalidate)));
    harmony.Patch(AccessTools.Method(grid, "ResizeGrid"),
      postfix: new(safety, nameof(RebuildResizedGrid)));
    harmony.Patch(AccessTools.Method(grid, "Update"),
      prefix: new(safety, nameof(RebuildResizedGrid)));
    // Patching the add-on's own placement prefix with a prefix refreshes the statuses before that
    // prefix's body runs.
    harmony.Patch(AccessTools.Method(Type("PlacementPatches+PlayerTryPlacePiece"), "Prefix"),
      prefix: new(safety, nameof(ValidateClick)));
    harmony.Patch(AccessTools.Method(controller, "StartBulkPlanting"),
      prefix: new(safety, nameof(Capture)));
    harmony.Patch(AccessTools.Method(controller, "BulkPlanting"),
      postfix: new(safety, nameof(CleanupBatch)));
    // BulkPlanting is a coroutine, so its loop lives in the enumerator's MoveNext, while the
    // postfix above only sees the returned enumerator.
    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(controller, "BulkPlanting")),
      transpiler: new(safety, nameof(UseAcceptedGhosts)));
    harmony.Patch(AccessTools.Method(controller, "PlacePiece"),
      prefix: new(safety, nameof(UseAcceptedPosition)),
      finalizer: new(safety, nameof(RemoveCarrier)));
    // Last priority, ordered after Epic Loot, so this runs after Epic Loot's own SetCreator
    // handling.
    harmony.Patch(AccessTools.Method(typeof(Piece), nameof(Piece.SetCreator)),
      postfix: new(safety, nameof(KeepBatchGreenThumb)) { priority = Priority.Last, after = ["randyknapp.mods.epicloot"] });
  }

  private static void KeepBatchGreenThumb(Piece __instance)
  {
    // Acts only during a captured batch with a positive bonus, and only on pieces that have a
    // Plant.
    if (accepted is null || batchGreenThumb <= 0f || __instance.GetComponent<Plant>() is not { } plant) return;
    ZNetView view = __instance.GetComponent<ZNetView>();
    // Only the owner writes the ZDO. A stamp already equal to the batch amount means the plant was
    // handled, so the effect is not attached twice.
    if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetFloat(GreenThumbStamp, 0f) == batchGreenThumb) return;
    view.GetZDO().Set(GreenThumbStamp, batchGreenThumb);
    ShowGreenThumb(plant);
  }

  private static void RebuildResizedGrid()
  {
    // Acts only while there is a placement ghost, a local player and the add-on is active.
    if ((GameObject?)placementGhost.GetValue(null) && Player.m_localPlayer &&
        (bool)active.GetValue(configuration.GetValue(null))!)
    {
      var candidates = (IList)statuses.GetValue(null)!;
      // The status list needs one more slot than MaxActiveGhosts. With 8 active ghosts, 9 slots
      // match, and any other count means a resize that calls for a rebuilt ghost.
      if (candidates.Count != 1 + (int)activeGhosts.GetValue(null)!) RecreateGhost(Player.m_localPlayer);
    }
  }

  private static void Invalidate()
  {
    foreach (GameObject extra in (List<GameObject>)extras.GetValue(null)!)
    {
      // Resets each extra ghost's cache version to -1 and every status to Invalid, so no earlier
      // version or status carries over.
      if (extra && extra.GetComponent(cacheType) is { } cache) cacheVersion.SetValue(cache, -1);
    }

    var candidates = (IList)statuses.GetValue(null)!;
    for (int i = 0; i < candidates.Count; i++) candidates[i] = invalid;
  }

  private static void ValidateClick(Player __0, Piece? __1)
  {
    // Revalidates only the local player's click while holding a cultivator, with the add-on
    // active, not already planting, on a plant or pickable piece.
    if (__0 != Player.m_localPlayer || !(bool)active.GetValue(configuration.GetValue(null))! || (bool)planting.GetValue(null)! ||
        !__1 || !(__1!.GetComponent<Plant>() || __1.GetComponent<Pickable>()) || GameFields.RightItem(__0)?.m_shared.m_name != "$item_cultivator") return;
    // Refreshes the placement ghost first so currentPiece holds the piece this click places.
    RefreshGhost(__0, false);
    if (currentPiece.GetValue(null) is not Piece piece || !piece || piece.m_resources.Length == 0) return;
    // First requirement's amount; the finally block restores it even if a ghost update throws.
    int resource = piece.m_resources[0].m_amount;
    int width = (int)columns.GetValue(configuration.GetValue(null))!;
    Invalidate();
    updateGridVersion.Invoke(null, null);
    try
    {
      int count = ((IList)statuses.GetValue(null)!).Count;
      for (int i = 0; i < count; i++)
      {
        // Ghost i is checked as if i+1 plants' worth were needed. At 1 seed each, ghost 0 needs 1
        // and ghost 4 needs 5. The checked block makes overflow throw instead of wrapping.
        piece.m_resources[0].m_amount = checked(resource * (i + 1));
        // Row and column come from the index: with 3 columns, i = 7 gives row 2, column 1.
        updateGhost.Invoke(null, [__0, piece, i / width, i % width, i]);
      }
    }
    finally
    {
      piece.m_resources[0].m_amount = resource;
    }
  }

  private static void Capture()
  {
    // A copy, so grid updates during the batch cannot change which ghosts get planted.
    accepted = [.. (List<GameObject>)valid.GetValue(null)!];
    // Records each ghost's pose now, so placement still has it if the ghost later moves or is
    // destroyed.
    placements = accepted.ToDictionary(static ghost => ghost, static ghost => new Placement(ghost));
    // Zero when there is no local player or Green Thumb is not active, which turns
    // KeepBatchGreenThumb off.
    batchGreenThumb = Player.m_localPlayer && Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.GreenThumb, out float amount) ? amount : 0f;
  }

  private static List<GameObject> AcceptedGhosts() => accepted!;

  private static IEnumerable<CodeInstruction> UseAcceptedGhosts(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = instructions.ToList();
    int replaced = 0;
    // Replaces each load of ValidExtraGhosts that feeds GetEnumerator with a call to
    // AcceptedGhosts, which returns the same list type. Exactly two sites must be found, or the
    // patch throws.
    for (int i = 0; i + 1 < code.Count; i++)
    {
      if (!code[i].LoadsField(valid)) continue;
      if (code[i + 1].operand is not MethodInfo { Name: "GetEnumerator" }) continue;
      code[i].opcode = OpCodes.Call;
      code[i].operand = AccessTools.Method(typeof(PlantingGridSafety), nameof(AcceptedGhosts));
      replaced++;
    }

    if (replaced != 2) throw new InvalidOperationException("PlantEasily's accepted placement enumeration changed.");
    return code;
  }

  private static void UseAcceptedPosition(ref GameObject? go, out GameObject? __state)
  {
    __state = null;
    // Leaves pieces outside the captured batch untouched. A destroyed ghost is still the same key,
    // so its stored pose is found.
    if (placements is null || !placements.TryGetValue(go!, out Placement planted)) return;
    // A destroyed ghost tests false, so a temporary carrier holds the pose, and __state hands it
    // to the finalizer.
    if (!go) go = __state = new GameObject("planting-position");
    go!.transform.SetPositionAndRotation(planted.Position, planted.Rotation);
  }

  /// <summary>
  /// The finalizer also runs when PlacePiece throws, so the carrier is destroyed either way.
  /// </summary>
  private static void RemoveCarrier(GameObject? __state)
  {
    if (__state) UnityEngine.Object.Destroy(__state);
  }

  /// <summary>
  /// Wraps the returned coroutine so the cleanup runs when it ends or is disposed.
  /// </summary>
  private static void CleanupBatch(ref IEnumerator __result) => __result = CompleteBatch(__result);

  private static IEnumerator CompleteBatch(IEnumerator batch)
  {
    try
    {
      while (batch.MoveNext()) yield return batch.Current;
    }
    finally
    {
      (batch as IDisposable)?.Dispose();
      // Clearing this state ends the batch for PlacePiece and SetCreator, which check it before
      // using any captured data.
      accepted = null;
      placements = null;
      batchGreenThumb = 0f;
    }
  }

  private static Type cacheType = null!;
  private static FieldInfo cacheVersion = null!;
  private static FieldInfo extras = null!;
  private static FieldInfo statuses = null!;
  private static FieldInfo valid = null!;
  private static FieldInfo currentPiece = null!;
  private static FieldInfo placementGhost = null!;
  private static FieldInfo configuration = null!;
  private static MethodInfo updateGridVersion = null!;
  private static MethodInfo updateGhost = null!;
  private static PropertyInfo active = null!;
  private static PropertyInfo columns = null!;
  private static PropertyInfo planting = null!;
  private static PropertyInfo activeGhosts = null!;
  private static readonly Action<Player> RecreateGhost = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), nameof(Player.SetupPlacementGhost)));
  private static readonly Action<Player, bool> RefreshGhost = AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)));
  private static object invalid = null!;
  private static List<GameObject>? accepted;
  private static Dictionary<GameObject, Placement>? placements;
  private static float batchGreenThumb;
  /// <summary>
  /// Pose taken from a ghost at capture time.
  /// </summary>
  private readonly struct Placement(GameObject ghost)
  {
    internal readonly Vector3 Position = ghost.transform.position;
    internal readonly Quaternion Rotation = ghost.transform.rotation;
  }
}
