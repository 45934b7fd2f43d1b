/*
 * Zeroes the last LOD transition height of every LODGroup under root, inactive ones included, so
 * distance never culls the lowest detail.
 */
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class LastLod
{
  internal static void Keep(Component root)
  {
    foreach (var group in root.GetComponentsInChildren<LODGroup>(true))
    {
      var lods = group.GetLODs();
      if (lods.Length == 0) continue;
      lods[lods.Length - 1].screenRelativeTransitionHeight = 0f;
      group.SetLODs(lods);
    }
  }
}
