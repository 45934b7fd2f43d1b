/*
 * When the sailing plugin is loaded, binds its AddZDO postfix so placed ships can be given the
 * plugin's health bonus on demand.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class SailingShipHealth
{
    private static Action<WearNTear>? addShipBonus;

    internal static void Initialize()
    {
        if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out PluginInfo info)) return;
        addShipBonus = AccessTools.MethodDelegate<Action<WearNTear>>(
          AccessTools.Method(info.Instance.GetType().GetNestedType("AddZDO", BindingFlags.NonPublic), "Postfix"));
    }

    internal static void OnPlaced(WearNTear piece)
    {
        // Runs the bonus only for ship pieces whose network data has no "Sailing Skill Level"
        // float yet, so a ship is never boosted twice.
        if (addShipBonus is not null && (bool)piece.GetComponent<Ship>() &&
          !piece.GetComponent<ZNetView>().GetZDO().GetFloat("Sailing Skill Level", out _)) addShipBonus(piece);
    }
}
