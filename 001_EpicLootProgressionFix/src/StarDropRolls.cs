/*
 * Finds Drop That's drop-instance table and, through reflection, the properties that lead from a
 * drop's configuration to its minimum and maximum level conditions. UseIndependentRoll is called
 * in CharacterDrop.GenerateDropList with the result of the NoPseudoDrops global-key check and the
 * current drop, and its return value replaces that result, so true skips the pseudo-drop gate.
 * Initialize must run first to fill the fields that UseIndependentRoll reads.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;

namespace EpicLootProgressionFix;

/// <summary>
/// Reflection adapter for Drop That's character-drop definitions and their
/// level conditions.
/// </summary>
internal static class StarDropRolls
{
  private static object dropInstances;
  private static MethodInfo findDrop;
  private static PropertyInfo template;
  private static PropertyInfo conditions;
  private static PropertyInfo minimumLevel;
  private static PropertyInfo maximumLevel;

  internal static void Initialize()
  {
    // Without Drop That the fields stay null, and UseIndependentRoll then returns false unless the
    // key is set or the drop uses the level multiplier.
    if (!PluginIds.TryGet("asharppen.valheim.drop_that", out PluginInfo plugin))
      return;

    Assembly assembly = plugin.Instance.GetType().Assembly;
    Type sessions = assembly.GetType(
        "DropThat.Drop.CharacterDropSystem.Managers.CharacterDropSessionManager");
    // The table is read once from a static property and kept; TryGetValue is looked up on the
    // table's runtime type.
    dropInstances = sessions?.GetProperty("DropInstanceTable")
        ?.GetValue(null, null);
    findDrop = dropInstances?.GetType().GetMethod("TryGetValue");
    template = assembly.GetType(
            "DropThat.Drop.CharacterDropSystem.Models.DropConfigInfo")
        ?.GetProperty("DropTemplate");
    conditions = assembly.GetType(
            "DropThat.Drop.CharacterDropSystem.Models.CharacterDropDropTemplate")
        ?.GetProperty("Conditions");
    minimumLevel = assembly.GetType(
            "DropThat.Drop.CharacterDropSystem.Conditions.ConditionLevelMin")
        ?.GetProperty("MinLevel");
    maximumLevel = assembly.GetType(
            "DropThat.Drop.CharacterDropSystem.Conditions.ConditionLevelMax")
        ?.GetProperty("MaxLevel");
    // Any missing piece stops initialization with an error instead of failing later on each drop.
    if (findDrop == null || template == null || conditions == null ||
        minimumLevel == null || maximumLevel == null)
      throw new InvalidOperationException(
          "Unsupported Drop That API: cannot recognize level-conditioned drop chances.");
  }

  internal static bool UseIndependentRoll(bool globallyDisabled,
      CharacterDrop.Drop drop)
  {
    // True whenever the global key is already set or the drop uses the level multiplier, so those
    // cases skip the gate just as before.
    if (globallyDisabled || drop.m_levelMultiplier)
      return true;
    if (dropInstances == null)
      return false;

    // MethodInfo.Invoke writes TryGetValue's out argument back into parameters[1].
    object[] parameters = { drop, null };
    if (!(bool)findDrop.Invoke(dropInstances, parameters))
      return false;
    object dropTemplate = template.GetValue(parameters[1]);
    if (dropTemplate == null ||
        !(conditions.GetValue(dropTemplate) is IEnumerable conditionList))
      return false;

    foreach (object condition in conditionList)
    {
      // A level condition counts only if its bound is zero or more; e.g. MinLevel 3 enables the
      // independent roll, while a negative value is passed over.
      if (minimumLevel.DeclaringType.IsInstanceOfType(condition) &&
          minimumLevel.GetValue(condition) is int minimum && minimum >= 0)
        return true;
      if (maximumLevel.DeclaringType.IsInstanceOfType(condition) &&
          maximumLevel.GetValue(condition) is int maximum && maximum >= 0)
        return true;
    }
    return false;
  }
}
