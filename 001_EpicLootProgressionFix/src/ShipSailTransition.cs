/*
 * Makes Ship.UpdateSailSize tolerate a missing player or character. A transpiler replaces its
 * calls to Player.GetPlayerID and Character.GetZDOID with the static wrappers below, which return
 * 0 or ZDOID.None instead of dereferencing a null or destroyed object.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Ship), nameof(Ship.UpdateSailSize))]
internal static class ShipSailTransition
{
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    System.Reflection.MethodInfo playerId = AccessTools.Method(typeof(Player), nameof(Player.GetPlayerID));
    System.Reflection.MethodInfo networkId = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
    return instructions
      .CallInstead(instruction => instruction.Calls(playerId), AccessTools.Method(typeof(ShipSailTransition), nameof(PlayerId)), 1,
        "The ship sail effect's player attribution changed.")
      .CallInstead(instruction => instruction.Calls(networkId), AccessTools.Method(typeof(ShipSailTransition), nameof(NetworkId)), 1,
        "The ship sail effect's network attribution changed.");
  }

  /// <summary>
  /// Unity's bool conversion is also false for destroyed objects, so both null and destroyed
  /// players yield 0.
  /// </summary>
  private static long PlayerId(Player player) => player ? player.GetPlayerID() : 0;

  /// <summary>
  /// Same check as PlayerId, with ZDOID.None as the fallback.
  /// </summary>
  private static ZDOID NetworkId(Character character) => character ? character.GetZDOID() : ZDOID.None;
}
