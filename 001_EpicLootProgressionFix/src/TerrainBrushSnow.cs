/*
 * Runs only when a plugin that resizes terrain brushes is loaded. It reads that plugin's private
 * brush tables by reflection and adds a postfix to Player.UpdatePlacementGhost. For the local
 * player's otherwise valid ghost in the Deep North, a piece not allowed in deep snow whose paint
 * radius has been enlarged has its widened footprint sampled on the heightmap. If any covered Deep
 * North point has a cultivation mask above the player's deep-snow limit, placement is marked
 * invalid. The sample is cached by center, radius and time so it is not redone every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class TerrainBrushSnow
{
  /// <summary>
  /// The status written into the player's placement state when the widened footprint hits deep
  /// snow.
  /// </summary>
  private const Player.PlacementStatus TooDeepSnow = (Player.PlacementStatus)13;

  /// <summary>
  /// Reflection handles that Initialize sets once. CheckSnow is patched in only after every one of
  /// them has been found with the expected type.
  /// </summary>
  private static FieldInfo activeModule;
  private static FieldInfo brushes;
  private static FieldInfo radii;
  private static PropertyInfo kind;
  private static PropertyInfo vanillaRadius;
  private static PropertyInfo terrainOp;
  private static PropertyInfo selectedRadius;
  /// <summary>
  /// Cache of the last snow sample: its center, radius, time and result.
  /// </summary>
  private static Vector3 lastCenter;
  private static float lastRadius;
  /// <summary>
  /// Negative infinity makes the first time test pass whatever Time.time is.
  /// </summary>
  private static float lastTime = float.NegativeInfinity;
  private static bool lastTooDeep;

  private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
    AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

  private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
    AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

  private static readonly List<Heightmap> heightmaps = [];

  internal static void Initialize(IntegrationPatches harmony)
  {
    // Without the plugin nothing is patched and these fields stay null.
    if (!PluginIds.TryGet("com.jstack424.treadwell", out PluginInfo plugin))
    {
      return;
    }

    Assembly assembly = plugin.Instance.GetType().Assembly;
    // Passing true makes a missing type throw. Missing fields and properties come back null and
    // are caught by the check below.
    Type module = assembly.GetType("Treadwell.RoadFeatureModule", true);
    Type binding = AccessTools.Inner(module, "TerrainBrushBinding");
    Type selection = assembly.GetType("Treadwell.Core.TerrainRadiusSelection", true);
    activeModule = AccessTools.Field(module, "_activeModule");
    brushes = AccessTools.Field(module, "_terrainBrushes");
    radii = AccessTools.Field(module, "_terrainRadii");
    kind = binding == null ? null : AccessTools.Property(binding, "Kind");
    vanillaRadius = binding == null ? null : AccessTools.Property(binding, "VanillaRadius");
    terrainOp = binding == null ? null : AccessTools.Property(binding, "TerrainOp");
    selectedRadius = AccessTools.Property(selection, "Radius");
    // Both tables must be dictionaries and the radii must be floats. If any member is missing or
    // has the wrong type, Initialize throws instead of patching.
    if (activeModule == null ||
      !typeof(IDictionary).IsAssignableFrom(brushes?.FieldType) ||
      !typeof(IDictionary).IsAssignableFrom(radii?.FieldType) ||
      kind == null || vanillaRadius?.PropertyType != typeof(float) ||
      terrainOp?.PropertyType != typeof(TerrainOp) ||
      selectedRadius?.PropertyType != typeof(float))
    {
      throw new InvalidOperationException("Treadwell's terrain brush sizes changed.");
    }

    harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), null,
      new HarmonyMethod(typeof(TerrainBrushSnow), nameof(CheckSnow)));
  }

  private static void CheckSnow(Player __instance, bool flashGuardStone)
  {
    // Only the local player's ghost is examined, only when it is already valid, and only when the
    // player's current biome is the Deep North.
    if (__instance != Player.m_localPlayer ||
      Status(__instance) != Player.PlacementStatus.Valid ||
      __instance.GetCurrentBiome() != Heightmap.Biome.DeepNorth)
    {
      return;
    }

    GameObject ghost = Ghost(__instance);
    Piece piece = ghost ? ghost.GetComponent<Piece>() : null;
    // Pieces allowed in deep snow, and brushes not enlarged past their normal size, are not
    // checked here.
    if (!piece || piece.m_allowedInDeepSnow ||
      !PaintRadius(__instance, out TerrainOp.Settings settings, out float radius))
    {
      return;
    }

    Vector3 center = ghost.transform.position;
    // A half offset shifts the sample center by half a unit on x and z, so a ghost at (10, y, 20)
    // is sampled around (9.5, y, 19.5).
    if (settings.m_halfOffset)
    {
      center.x -= 0.5f;
      center.z -= 0.5f;
    }

    // The sample is redone after a guard-stone flash, a radius change, a move of more than 0.25
    // units (0.0625 squared), or once 0.25 seconds have passed; otherwise the cached result is
    // reused.
    if (flashGuardStone || radius != lastRadius ||
      (center - lastCenter).sqrMagnitude > 0.0625f ||
      Time.time - lastTime > 0.25f)
    {
      lastTooDeep = DeepSnow(center, radius, __instance.m_deepSnowBuildHeight);
      lastCenter = center;
      lastRadius = radius;
      lastTime = Time.time;
    }

    if (!lastTooDeep)
    {
      return;
    }

    // The postfix overwrites the status after the original ran and turns on the piece's
    // invalid-placement highlight.
    Status(__instance) = TooDeepSnow;
    piece.SetInvalidPlacementHeightlight(true);
  }

  private static bool PaintRadius(Player player, out TerrainOp.Settings settings,
    out float radius)
  {
    settings = null;
    radius = 0f;
    object module = activeModule.GetValue(null);
    Piece piece = player.GetBuildTool()?.GetSelectedPiece();
    // Returns false when there is no module, no selected piece, or no brush binding for that
    // piece.
    if (module == null || !piece ||
      brushes.GetValue(module) is not IDictionary bindings ||
      bindings[piece] is not { } binding)
    {
      return false;
    }

    TerrainOp op = (TerrainOp)terrainOp.GetValue(binding);
    float vanilla = (float)vanillaRadius.GetValue(binding);
    // Only ops that clear paint and whose normal radius is positive qualify. The chosen size is
    // looked up by the binding's kind.
    if (!op || !op.m_settings.m_paintCleared || vanilla <= 0f ||
      radii.GetValue(module) is not IDictionary sizes ||
      sizes[kind.GetValue(binding)] is not { } selected)
    {
      return false;
    }

    float size = (float)selectedRadius.GetValue(selected);
    // A size within 0.01 of the normal radius counts as unchanged, so only enlarged brushes go on.
    if (size <= vanilla + 0.01f)
    {
      return false;
    }

    settings = op.m_settings;
    // The paint radius scales by the same ratio as the brush. A paint radius of 3, a normal radius
    // of 2 and a chosen size of 4 give a sampled radius of 6.
    radius = settings.m_paintRadius * size / vanilla;
    return true;
  }

  private static bool DeepSnow(Vector3 center, float radius, float limit)
  {
    heightmaps.Clear();
    Heightmap.FindHeightmap(center, radius, heightmaps);
    // Distant LOD heightmaps are removed, so sampling uses only the remaining maps.
    heightmaps.RemoveAll(map => map.IsDistantLod);
    if (heightmaps.Count == 0)
    {
      return false;
    }

    // Grid spacing comes from the first heightmap's scale, and points are taken at whole steps
    // strictly inside the circle. With radius 3 and scale 1, extent is 3 and offsets with x² + z²
    // < 9 are tested, so edge points like (3, 0) are left out.
    float scale = heightmaps[0].m_scale;
    float cells = radius / scale;
    int extent = Mathf.CeilToInt(cells);
    for (int z = -extent; z <= extent; z++)
    {
      for (int x = -extent; x <= extent; x++)
      {
        if (x * x + z * z >= cells * cells)
        {
          continue;
        }

        Vector3 point = new(center.x + x * scale, center.y, center.z + z * scale);
        // The first map that contains the point decides it. The break stops any overlapping map
        // from checking the same point again.
        foreach (Heightmap map in heightmaps)
        {
          if (!map.IsPointInside(point, 0f))
          {
            continue;
          }

          // One Deep North point above the limit makes the whole footprint too deep.
          if (map.GetBiome(point, 0.02f, false) == Heightmap.Biome.DeepNorth &&
            map.GetCultivationMask(point) > limit)
          {
            return true;
          }
          break;
        }
      }
    }

    return false;
  }
}
