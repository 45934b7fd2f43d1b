/*
 * Narrows ItemDrop.InTar. When the original reports tar, the postfix probes the liquid colliders
 * at the item body's center of mass and keeps true only if one of them is tar with the center
 * below its surface. Plain water volumes are checked directly, and liquid surfaces are checked
 * through private members reached by reflection.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.InTar))]
internal static class TarPickup
{
  /// <summary>
  /// Limits the overlap probe to colliders on the water volume layer.
  /// </summary>
  private static readonly int LiquidLayers = LayerMask.GetMask("WaterVolume");

  private static readonly AccessTools.FieldRef<LiquidSurface, LiquidVolume>
    VolumeOf = AccessTools.FieldRefAccess<LiquidSurface, LiquidVolume>("m_liquid");

  private static readonly Func<LiquidVolume, Vector3, Vector2> WorldToLocal =
    AccessTools.MethodDelegate<Func<LiquidVolume, Vector3, Vector2>>(
      AccessTools.Method(typeof(LiquidVolume), "WorldToLocal"));

  private static readonly Func<LiquidVolume, float, float, float> GetDepth =
    AccessTools.MethodDelegate<Func<LiquidVolume, float, float, float>>(
      AccessTools.Method(typeof(LiquidVolume), "GetDepth",
        [typeof(float), typeof(float)]));

  private static void Postfix(Rigidbody ___m_body, ref bool __result)
  {
    if (!__result)
    {
      return;
    }

    Vector3 center = ___m_body.worldCenterOfMass;
    // A zero-radius sphere finds the colliders that contain the center point, including triggers.
    foreach (Collider collider in Physics.OverlapSphere(center, 0f, LiquidLayers,
      QueryTriggerInteraction.Collide))
    {
      WaterVolume water = collider.GetComponent<WaterVolume>();
      if (water)
      {
        if (water.GetLiquidType() == LiquidType.Tar &&
          center.y < water.GetWaterSurface(center, 1f))
        {
          return;
        }
        // A collider with a WaterVolume is decided here and is never checked as a LiquidSurface.
        continue;
      }

      LiquidSurface surface = collider.GetComponent<LiquidSurface>();
      if (!surface || surface.GetLiquidType() != LiquidType.Tar)
      {
        continue;
      }

      LiquidVolume volume = VolumeOf(surface);
      Vector2 local = WorldToLocal(volume, center);
      // A depth above 0.001 rules out spots where the tar volume holds nothing; being below the
      // surface is not enough on its own.
      if (GetDepth(volume, local.x, local.y) > 0.001f &&
        center.y < surface.GetSurface(center))
      {
        return;
      }
    }

    // No overlapping tar contains the center, so the item counts as out of tar even though the
    // original said otherwise.
    __result = false;
  }
}
