/*
 * Integrates with the Ship Stats plugin, when it is loaded, so that its rudder panel stays shown
 * while the local player steers. Prefixes on that plugin's two trigger-exit postfixes skip them
 * while a ship is controlled. A postfix on Hud.UpdateShipHud turns the panel back on if it is
 * hidden during steering. Initialize finds the panel field and methods through reflection and
 * throws if any are missing or have changed type.
 */
using System;
using HarmonyLib;
using UnityEngine;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

internal static class ShipStatsHelm
{
  private static AccessTools.FieldRef<GameObject> panel;

  internal static void Initialize(IntegrationPatches harmony)
  {
    // Without Ship Stats, nothing is patched and the panel accessor stays unset.
    if (!PluginIds.TryGet("Azumatt.ShipStats", out BepInEx.PluginInfo plugin)) return;
    System.Reflection.Assembly assembly = plugin.Instance.GetType().Assembly;
    System.Reflection.FieldInfo panelField = AccessTools.Field(assembly.GetType("ShipStats.HudAwakePatch"), "Go");
    Type destroyed = assembly.GetType("ShipStats.ShipOnTriggerExitDestroyedPatch");
    System.Reflection.MethodInfo destroyedGrounded = AccessTools.Method(destroyed, "Postfix1");
    System.Reflection.MethodInfo destroyedEntity = AccessTools.Method(destroyed, "Postfix2");
    if (panelField?.FieldType != typeof(GameObject) || destroyedGrounded is null || destroyedEntity is null)
      throw new InvalidOperationException("Ship Stats' rudder panel changed.");
    panel = AccessTools.StaticFieldRefAccess<GameObject>(panelField);
    harmony.Patch(destroyedGrounded, prefix: new(typeof(ShipStatsHelm), nameof(Unsteered)));
    harmony.Patch(destroyedEntity, prefix: new(typeof(ShipStatsHelm), nameof(Unsteered)));
    harmony.Patch(AccessTools.Method(typeof(Hud), nameof(Hud.UpdateShipHud)),
      postfix: new(typeof(ShipStatsHelm), nameof(ShowWhileSteering)));
  }

  /// <summary>
  /// Used as a prefix, so returning false skips the plugin's postfix while the local player
  /// controls a ship.
  /// </summary>
  private static bool Unsteered() => !Player.m_localPlayer || !Player.m_localPlayer.GetControlledShip();

  private static void ShowWhileSteering(Player player)
  {
    // The field may still be null before the plugin creates the panel; the Unity bool check below
    // covers that.
    GameObject rudderPanel = panel();
    if (rudderPanel && !rudderPanel.activeSelf && player.GetControlledShip())
      rudderPanel.SetActive(true);
  }
}
