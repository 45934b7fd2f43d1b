/*
 * Lets other code clean up after a chest is destroyed. Track patches the chest's Awake so each
 * chest gets a watcher component, and passes IntegrationChanges.Defer a pair of actions that add
 * and remove a cleanup callback. When the chest is destroyed, its watcher hands the chest to every
 * registered callback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal sealed class ContainerLifetime : MonoBehaviour {
  static readonly List<Action<Container>> Cleanups = new();
  Container container;

  internal static void Track(IntegrationPatches harmony, Action<Container> cleanup) {
    harmony.Patch(
      AccessTools.Method(typeof(Container), "Awake"),
      postfix: new HarmonyMethod(typeof(ContainerLifetime), nameof(Watch)));
    IntegrationChanges.Defer(() => { Cleanups.Add(cleanup); }, () => Cleanups.Remove(cleanup));
  }

  static void Watch(Container __instance) {
    var watcher = __instance.GetComponent<ContainerLifetime>();
    // Reusing an existing watcher keeps one component per chest, even if this postfix runs more
    // than once.
    if (!watcher) watcher = __instance.gameObject.AddComponent<ContainerLifetime>();
    watcher.container = __instance;
  }

  void OnDestroy() {
    if (container is null) return;
    foreach (var cleanup in Cleanups) {
      // Each callback is wrapped on its own, so a failure is logged and the remaining callbacks
      // still run.
      try { cleanup(container); }
      catch (Exception error) { Debug.LogWarning("Chest cleanup failed: " + error.GetBaseException().Message); }
    }
  }
}
