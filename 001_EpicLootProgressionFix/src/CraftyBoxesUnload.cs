/*
 * Narrows AzuCraftyBoxes' per-piece cleanup to building pieces that were once attached to a
 * container, and only when that plugin is loaded. A postfix on Container.Awake records each
 * WearNTear found above or below the container. A prefix on the plugin's own WearNTear removal
 * patch then lets that patch run only for a recorded piece.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EpicLootProgressionFix
{
  internal static class CraftyBoxesUnload
  {
    /// <summary>
    /// Grows as containers wake. It shrinks only when HadChest takes a piece out.
    /// </summary>
    private static readonly HashSet<WearNTear> PiecesWithChests = new();
    private static readonly List<WearNTear> Found = new();

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
      if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo info)) return;

      Type patch = info.Instance.GetType().Assembly.GetType("AzuCraftyBoxes.Patches.WearNTearOnDestroyPatch");
      MethodInfo collect = patch == null
        ? null
        : AccessTools.Method(patch, "Prefix", new[] { typeof(WearNTear) });
      if (collect == null) throw new InvalidOperationException("AzuCraftyBoxes' piece removal changed.");

      harmony.Patch(
        original: AccessTools.Method(typeof(Container), nameof(Container.Awake)),
        postfix: new HarmonyMethod(typeof(CraftyBoxesUnload), nameof(RecordPieces)));
      harmony.Patch(original: collect, prefix: new HarmonyMethod(typeof(CraftyBoxesUnload), nameof(HadChest)));
      log.LogInfo("AzuCraftyBoxes searches only pieces that held a chest as they unload.");
    }

    private static void RecordPieces(Container __instance)
    {
      // Found is reused as the result buffer for both lookups, so no new list is made per
      // container.
      __instance.GetComponentsInParent(true, Found);
      PiecesWithChests.UnionWith(Found);
      __instance.GetComponentsInChildren(true, Found);
      PiecesWithChests.UnionWith(Found);
    }

    // Only pieces that remember a chest are worth their global search; false skips the
    // original method.
    private static bool HadChest(WearNTear __0)
    {
      // Remove answers and forgets in one step, so a recorded piece runs the search at most once
      // per recording.
      return PiecesWithChests.Remove(__0);
    }
  }
}
