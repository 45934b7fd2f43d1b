/*
 * When the add-on with this plugin id is loaded, removes each destroyed chest from that add-on's
 * static chest list. The list field is checked once at start, and a type mismatch throws there
 * rather than inside a later cleanup.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class QuickStackUnload {
  internal static void Initialize(IntegrationPatches harmony) {
    if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out var plugin)) return;
    var finder = plugin.Instance.GetType().Assembly.GetType("QuickStackStore.ContainerFinder");
    var field = finder is null ? null : AccessTools.Field(finder, "AllContainers");
    if (field?.FieldType != typeof(List<Container>))
      throw new InvalidOperationException("Quick Stack's chest list changed.");
    ContainerLifetime.Track(harmony, chest => {
      // The field is read on every cleanup, so the list currently held in the field is the one
      // edited.
      var chests = (List<Container>)field.GetValue(null);
      // The cast to object compares references and avoids Unity's overloaded equality. Only the
      // first match is removed.
      var index = chests.FindIndex(entry => (object)entry == chest);
      if (index >= 0) chests.RemoveAt(index);
    });
  }
}
