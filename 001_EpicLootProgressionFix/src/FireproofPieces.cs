/*
 * After ZNetScene sets up its prefabs, clears the burnable flag on each listed piece's WearNTear,
 * so instances created from those prefabs afterwards start unburnable.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Makes the listed pieces fireproof once the prefabs are loaded.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class FireproofPieces
{
  // Prefab name and display name of each piece made fireproof.
  private static readonly (string prefab, string item)[] Pieces = [("crystal_wall_1x1", "Crystal wall"), ("piece_bathtub", "Hot tub")];
  /// <summary>
  /// Runs after the other postfixes on Awake.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(ZNetScene __instance)
  {
    foreach ((string name, string item) in Pieces)
    {
      GameObject prefab = __instance.GetPrefab(name);
      // A missing prefab or component throws rather than skipping the piece.
      if ((prefab ? prefab.GetComponent<WearNTear>() : null) is not { } wear) throw new InvalidOperationException(item + "'s building component is missing.");
      wear.m_burnable = false;
    }
  }
}
