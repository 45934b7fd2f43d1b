/*
 * Two transpiler patches on vines: one copies each grown segment's move into its networked object,
 * and the other filters the picked-state writes made by the fruit check.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

// Keeps the networked position of a grown vine segment in step with its transform.
[HarmonyPatch(typeof(Vine), "Grow")]
internal static class VineSegmentPosition
{
  /// <summary>
  /// The static replacement takes the transform, translation and space in the same order the
  /// instance call leaves them on the stack.
  /// </summary>
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
    Transpilers.CallInstead(instructions,
      instruction => instruction.Calls(AccessTools.Method(typeof(Transform), nameof(Transform.Translate), new[] { typeof(Vector3), typeof(Space) })),
      AccessTools.Method(typeof(VineSegmentPosition), nameof(Translate)), 1, "Valheim's vine growth changed; expected one segment move.");

  static void Translate(Transform segment, Vector3 translation, Space relativeTo)
  {
    segment.Translate(translation, relativeTo);
    var view = segment.GetComponent<ZNetView>();
    // Only the owning peer writes the moved position to the ZDO.
    if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().SetPosition(segment.position);
  }
}

[HarmonyPatch(typeof(Vine), "CheckBerryBlocker")]
internal static class VineRegrowth
{
  static readonly AccessTools.FieldRef<Vine, int> Branches = AccessTools.FieldRefAccess<Vine, int>("m_branches");

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
    Transpilers.CallInstead(instructions,
      instruction => instruction.Calls(AccessTools.Method(typeof(Pickable), "SetPicked")),
      AccessTools.Method(typeof(VineRegrowth), nameof(SetPicked)), 1, "Valheim's vine fruit check changed; expected one picked-state update.");

  static void SetPicked(Pickable pickable, bool picked)
  {
    // Clearing the picked state, or marking an unpicked vine as picked, always passes through.
    // Re-marking a vine that is already picked happens only when its regrowth is overdue and it
    // has at least two branches, so with one branch the call is dropped.
    if (!picked || !pickable.GetPicked() ||
        (PickableRegrowth.Overdue(pickable, pickable.GetComponent<ZNetView>()) && Branches(pickable.GetComponent<Vine>()) >= 2))
      pickable.SetPicked(picked);
  }
}
