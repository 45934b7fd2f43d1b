/*
 * Keeps egg item quality and hatched creature levels in step when StarLevelSystem is loaded, by
 * reaching its settings and methods through reflection and patching them. Initialize must run
 * first: it fills the two config entries and the cache method that every patch reads, and throws
 * if any of them can't be found, so the patches are never installed half-wired. When egg levels
 * follow item quality, setting up an egg pins a hen egg's quality to 1 and raises a stacked
 * creature egg's quality to its parent's level. Hatching stores that quality as the creature's
 * level, and hen eggs loaded from saves are reset to quality 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicLootProgressionFix {
  internal static class EggStackLevels {
    private const string ChickenEgg = "ChickenEgg";
    private static readonly int ChickenEggHash = ChickenEgg.GetStableHashCode();
    private static readonly AccessTools.FieldRef<Procreation, Character> Parent =
        AccessTools.FieldRefAccess<Procreation, Character>("m_character");
    private static ConfigEntry<bool> stacks;
    private static ConfigEntry<bool> hatchAtQuality;
    private static MethodInfo storeLevel;

    /// <summary>
    /// Returns without patching anything when StarLevelSystem is absent, leaving every field null;
    /// the patches below are only installed after all lookups succeed.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony) {
      if (!StarLevelSystem.Installed) {
        return;
      }
      Type settings = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.ValConfig");
      stacks = AccessTools.Field(settings, "LootEggsDropIncreaseStacks")?.GetValue(null)
          as ConfigEntry<bool>;
      hatchAtQuality = AccessTools.Field(settings, "EggLevelDeterminedByItemQuality")?.GetValue(null)
          as ConfigEntry<bool>;

      Type eggs = StarLevelSystem.Assembly.GetType(
          "StarLevelSystem.modules.LevelSystem.LevelPatches+SetChildLevel");
      MethodInfo setup = AccessTools.Method(eggs, "SetupEggItem",
          new[] { typeof(ItemDrop), typeof(Procreation) });
      MethodInfo hatch = AccessTools.Method(eggs, "ControlEggSpawnLevelInheritance",
          new[] { typeof(Character), typeof(EggGrow) });
      Type modifier = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects+ModifierType");
      // storeLevel stays null if the modifier type is missing, and the check below turns that into
      // an error; the parameter list must match exactly, including the dictionary type built from
      // the modifier type.
      storeLevel = modifier == null ? null : AccessTools.Method(
          StarLevelSystem.CompositeLazyCache,
          "GetAndSetLocalCache",
          new[] { typeof(Character), typeof(int),
                  typeof(Dictionary<,>).MakeGenericType(typeof(string), modifier),
                  typeof(List<string>), typeof(bool) });
      if (stacks == null || hatchAtQuality == null || setup == null || hatch == null ||
          storeLevel == null) {
        throw new InvalidOperationException("StarLevelSystem's egg stacks or egg hatching levels changed.");
      }

      harmony.Patch(setup, postfix: new HarmonyMethod(typeof(EggStackLevels), nameof(KeepParentLevel)));
      harmony.Patch(hatch, prefix: new HarmonyMethod(typeof(EggStackLevels), nameof(HatchAtEggLevel)));
      MethodInfo loadItem = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Load),
          new[] { typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item) });
      harmony.Patch(loadItem, postfix: new HarmonyMethod(typeof(EggStackLevels), nameof(LoadedItem)));
    }

    private static bool HenEgg(ItemDrop egg) =>
        Utils.GetPrefabName(egg.gameObject) == ChickenEgg;

    /// <summary>
    /// Postfix on egg setup; Harmony binds __0 and __1 to the patched method's arguments by
    /// position. It does nothing unless egg levels follow item quality.
    /// </summary>
    private static void KeepParentLevel(ItemDrop __0, Procreation __1) {
      if (!hatchAtQuality.Value || __0 == null || __1 == null) {
        return;
      }
      if (HenEgg(__0)) {
        __0.SetQuality(1);
      } else {
        KeepStackedCreatureLevel(__0, __1);
      }
    }

    /// <summary>
    /// Uses the larger of the minimum offspring level and the parent's level: a level 3 parent with
    /// a minimum of 1 gives quality 3, and with no parent the minimum is used.
    /// </summary>
    private static void KeepStackedCreatureLevel(ItemDrop egg, Procreation procreation) {
      if (!stacks.Value) {
        return;
      }
      Character parent = Parent(procreation);
      egg.SetQuality(Math.Max(procreation.m_minOffspringLevel,
          parent != null ? parent.GetLevel() : procreation.m_minOffspringLevel));
    }

    /// <summary>
    /// Prefix on hatching: writes the egg's quality into the creature's level cache before the
    /// original runs; hen eggs are skipped because their quality is pinned to 1 here.
    /// </summary>
    private static void HatchAtEggLevel(Character __0, EggGrow __1) {
      if (!hatchAtQuality.Value || __0 == null || __1 == null) {
        return;
      }
      ItemDrop egg = __1.GetComponent<ItemDrop>();
      if (egg != null && !HenEgg(egg)) {
        // The two nulls and true fill the modifier dictionary, the name list and the bool
        // parameter of the signature resolved in Initialize.
        storeLevel.Invoke(null, new object[] { __0, egg.m_itemData.m_quality, null, null, true });
      }
    }

    /// <summary>
    /// The int returned by Load is compared with the stable hash of the hen egg name, so hen eggs
    /// are recognised without looking up their prefab.
    /// </summary>
    private static void LoadedItem(int __result, ItemDrop.ItemData __1) {
      if (__result == ChickenEggHash && __1 != null && __1.m_quality != 1 && hatchAtQuality.Value) {
        __1.m_quality = 1;
      }
    }
  }
}
