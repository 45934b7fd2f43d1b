/*
 * Keeps the game's cache of original label text in weak tables rather than strong dictionaries, so
 * destroyed labels can be collected. The transpiler runs on each of five localization methods. It
 * redirects Dictionary calls keyed by Text or TMP_Text labels to WeakTextCache methods of the same
 * shape, in which the dictionary instance becomes the first argument. WeakTextCache uses the
 * game's dictionary only as the key that finds its weak table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class LocalizedTextLifetime {
  static IEnumerable<MethodBase> TargetMethods() {
    yield return AccessTools.Method(typeof(Localization), nameof(Localization.Localize), new[] { typeof(Transform) });
    yield return AccessTools.Method(typeof(Localization), nameof(Localization.RemoveTextFromCache), new[] { typeof(UnityEngine.UI.Text) });
    yield return AccessTools.Method(typeof(Localization), nameof(Localization.RemoveTextFromCache), new[] { typeof(TMPro.TMP_Text) });
    yield return AccessTools.Method(typeof(Localization), nameof(Localization.ReLocalizeAll));
    yield return AccessTools.Method(typeof(Localization), nameof(Localization.ReLocalizeVisible));
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    var changed = 0;
    foreach (var instruction in instructions) {
      foreach (var component in new[] { typeof(UnityEngine.UI.Text), typeof(TMPro.TMP_Text) }) {
        var dictionary = typeof(Dictionary<,>).MakeGenericType(component, typeof(string));
        foreach (var method in new[] { "set_Item", "TryGetValue", "ContainsKey", "Remove" }) {
          var arguments = method == "set_Item" ? new[] { component, typeof(string) }
            : method == "TryGetValue" ? new[] { component, typeof(string).MakeByRefType() }
            : new[] { component };
          // The parameter types select the exact overload each redirect matches, such as the
          // one-argument Remove.
          if (instruction.Calls(AccessTools.Method(dictionary, method, arguments))) {
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(WeakTextCache<>).MakeGenericType(component),
              method == "set_Item" ? "Remember" : method);
            changed++;
          }
        }
      }
      yield return instruction;
    }
    // Harmony runs this once per target method, so each of the five must contain exactly two such
    // calls, or patching throws.
    if (changed != 2) throw new InvalidOperationException("The game's localized label cache changed.");
  }

  static class WeakTextCache<T> where T : Component {
    /// <summary>
    /// One weak table exists per game dictionary. StrongBox gives GetOrCreateValue a holder whose
    /// text can be replaced in place, which gives the table indexer-like overwriting.
    /// </summary>
    static readonly ConditionalWeakTable<Dictionary<T, string>, ConditionalWeakTable<T, StrongBox<string>>> caches = new();

    static ConditionalWeakTable<T, StrongBox<string>> Cache(Dictionary<T, string> previous) {
      var cache = caches.GetOrCreateValue(previous);
      // Any entries still in the dictionary are copied into the weak table, overwriting earlier
      // text. The dictionary is then cleared so it holds no labels strongly.
      if (previous.Count == 0) return cache;
      foreach (var entry in previous) cache.GetOrCreateValue(entry.Key).Value = entry.Value;
      previous.Clear();
      return cache;
    }

    static void Remember(Dictionary<T, string> previous, T label, string original) =>
      Cache(previous).GetOrCreateValue(label).Value = original;

    static bool TryGetValue(Dictionary<T, string> previous, T label, out string original) {
      var found = Cache(previous).TryGetValue(label, out var stored);
      // A missing label yields null, as Dictionary.TryGetValue does for a string value.
      original = found ? stored.Value : null;
      return found;
    }

    static bool ContainsKey(Dictionary<T, string> previous, T label) =>
      TryGetValue(previous, label, out _);

    static bool Remove(Dictionary<T, string> previous, T label) =>
      Cache(previous).Remove(label);
  }
}
