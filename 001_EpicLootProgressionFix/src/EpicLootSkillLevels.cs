/*
 * Makes skill levels read in tooltips and in SkilledCarryWeight's carry bonus include levels from
 * gear. Initialize rewrites each listed tooltip method so its Character.GetSkillLevel call goes
 * through InTooltip, which sets HandOverride as if the item were equipped and then restores the
 * previous override. When SkilledCarryWeight is loaded, its per-skill settings are copied by
 * reflection and its carry method is replaced by a prefix that adds worn skill bonuses. Those
 * bonuses are cached per skill for one second of game time and dropped when EpicLoot's equipment
 * effect cache resets. A second patch lets EquipmentAndQuickSlots' drop rules accept the item at
 * the landing cell when it shares an original with the dragged data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using static EpicLootProgressionFix.Transpilers;

namespace EpicLootProgressionFix;

/// <summary>
/// Reads skill levels in item tooltips as if the item were equipped,
/// and adds worn skill bonuses to SkilledCarryWeight's carry weight bonus.
/// </summary>
internal static class EpicLootSkillLevels
{
  /// <summary>
  /// Methods that read skill levels for a tooltip, with the number of reads in each.
  /// </summary>
  private static readonly Dictionary<MethodBase, int> Reads = [];

  /// <summary>
  /// Reads the private m_player field of a Skills instance, so the carry code can tell whose skills
  /// it is given.
  /// </summary>
  private static readonly AccessTools.FieldRef<Skills, Player> PlayerOf = AccessTools.FieldRefAccess<Skills, Player>("m_player");
  private static readonly MethodInfo CharacterLevel = AccessTools.Method(typeof(Character), nameof(Character.GetSkillLevel));
  /// <summary>
  /// Worn bonus per skill for the local player, valid while Time.time is below carryBonusesUntil.
  /// </summary>
  private static readonly Dictionary<Skills.SkillType, int> CarryBonuses = [];
  /// <summary>
  /// Filled once from SkilledCarryWeight's own map, so its live config values are read on every
  /// use.
  /// </summary>
  private static readonly Dictionary<Skills.SkillType, (ConfigEntry<bool> enabled, ConfigEntry<float> coefficient, ConfigEntry<float> power)> CarrySettings = [];
  /// <summary>
  /// Zero means expired, which forces the next carry read to recompute.
  /// </summary>
  private static float carryBonusesUntil;

  /// <summary>
  /// Any failed lookup throws before the tooltip transpilers are applied, so nothing from this
  /// class is patched in that case.
  /// </summary>
  internal static void Initialize(IntegrationPatches harmony)
  {
    Add(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)]), reads: 1);
    Add(AccessTools.PropertyGetter(MagicTooltipContext.Renderer, "SkillLevel"), reads: 1);
    if (PluginIds.TryGet("Searica.Valheim.SkilledCarryWeight", out var skilledCarryWeight))
    {
      var assembly = skilledCarryWeight!.Instance.GetType().Assembly;
      var carryBonus = AccessTools.Method(assembly.GetType("SkilledCarryWeight.Patches.PlayerPatch")!, "GetMaxCarryWeight");
      var skillSettings = AccessTools.Field(skilledCarryWeight.Instance.GetType(), "SkillConfigsMap")?.GetValue(null) as IDictionary;
      var settingsType = assembly.GetType("SkilledCarryWeight.SkilledCarryWeight+SkillConfig")!;
      var enabled = AccessTools.Field(settingsType, "enabledConfig");
      var coefficient = AccessTools.Field(settingsType, "coeffConfig");
      var power = AccessTools.Field(settingsType, "powConfig");
      if (carryBonus == null || skillSettings == null || enabled == null || coefficient == null || power == null)
        throw new InvalidOperationException("SkilledCarryWeight's carry weight bonus or skill settings moved.");
      // The casts assume the map's keys are skill types and its fields hold these config entries;
      // anything else throws InvalidCastException.
      foreach (DictionaryEntry settings in skillSettings)
        CarrySettings.Add((Skills.SkillType)settings.Key, ((ConfigEntry<bool>)enabled.GetValue(settings.Value), (ConfigEntry<float>)coefficient.GetValue(settings.Value), (ConfigEntry<float>)power.GetValue(settings.Value)));
      // The prefix returns false, so the add-on's own calculation never runs.
      harmony.Patch(carryBonus, prefix: new HarmonyMethod(typeof(EpicLootSkillLevels), nameof(AddCarryBonus)));
      // Equipment changes reset EpicLoot's cache, so the stale worn bonuses are expired at the
      // same time.
      harmony.Patch(AccessTools.Method(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.Reset)), postfix: new HarmonyMethod(typeof(EpicLootSkillLevels), nameof(ForgetCarryBonuses)));
    }
    foreach (var method in Reads.Keys)
      harmony.Patch(method, transpiler: new HarmonyMethod(typeof(EpicLootSkillLevels), nameof(Transpiler)));
  }

  /// <summary>
  /// A null method throws, and registering the same method twice throws from Dictionary.Add.
  /// </summary>
  private static void Add(MethodBase? method, int reads)
  {
    if (method == null)
      throw new InvalidOperationException("A skill level reader for EpicLoot's skill bonuses changed.");
    Reads.Add(method, reads);
  }

  /// <summary>
  /// Swaps each call to Character.GetSkillLevel for InTooltip, passing the expected call count for
  /// that method and a message naming it.
  /// </summary>
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
    instructions.CallInstead(
      x => x.Calls(CharacterLevel),
      AccessTools.Method(typeof(EpicLootSkillLevels), nameof(InTooltip)),
      Reads[__originalMethod],
      $"Skill level reads changed: {__originalMethod.DeclaringType}.{__originalMethod.Name}");

  /// <summary>
  /// Adds to the incoming weight per enabled skill using coefficient times level to the power. For
  /// example, coefficient 0.25 and power 2 with level 20 plus worn bonus 10 adds 0.25 × 900 = 225.
  /// An infinite sum is clamped to float.MaxValue and the loop stops.
  /// </summary>
  private static bool AddCarryBonus(Player __0, ref float __1)
  {
    var skills = __0.GetSkills();
    if (skills == null)
      return false;
    var local = LocalOwner(skills);
    foreach (var skill in skills.m_skills)
    {
      if (!CarrySettings.TryGetValue(skill.m_skill, out var settings) || !settings.enabled.Value)
        continue;
      __1 += settings.coefficient.Value * Mathf.Pow(InCarryWeight(skills, skill.m_skill, local), settings.power.Value);
      if (float.IsInfinity(__1))
      {
        __1 = float.MaxValue;
        break;
      }
    }
    return false;
  }

  /// <summary>
  /// Gives one skill's share by the same formula; weight stays 0 and false is returned when the
  /// skill has no setting or it is disabled.
  /// </summary>
  internal static bool CarryContribution(Skills skills, Skills.SkillType skill, out float weight)
  {
    weight = 0f;
    if (!CarrySettings.TryGetValue(skill, out var settings) || !settings.enabled.Value)
      return false;
    weight = settings.coefficient.Value * Mathf.Pow(InCarryWeight(skills, skill, LocalOwner(skills)), settings.power.Value);
    return true;
  }

  /// <summary>
  /// Takes the character first so it can stand in for the instance call; the finally restores the
  /// earlier override even if the read throws.
  /// </summary>
  private static float InTooltip(Character character, Skills.SkillType skill)
  {
    var restore = WeaponTooltip.AsIfEquipped(WeaponTooltipRange.Item);
    try
    {
      return character.GetSkillLevel(skill);
    }
    finally
    {
      HandOverride.Active = restore;
    }
  }

  private static Player? LocalOwner(Skills skills)
  {
    var player = PlayerOf(skills);
    // Unity's bool test treats a destroyed player as missing.
    return player && player == Player.m_localPlayer ? player : null;
  }

  /// <summary>
  /// Other players get their plain level. The cache is cleared as a whole once its window passes: a
  /// read at time 10.2 sets expiry 11.2, and reads before then reuse stored bonuses.
  /// </summary>
  private static float InCarryWeight(Skills skills, Skills.SkillType skill, Player? local)
  {
    if (local is null)
      return skills.GetSkillLevel(skill);
    var time = Time.time;
    if (time >= carryBonusesUntil)
    {
      CarryBonuses.Clear();
      carryBonusesUntil = time + 1f;
    }

    if (!CarryBonuses.TryGetValue(skill, out var bonus))
      CarryBonuses[skill] = bonus = WornBonus(local, skill);
    return skills.GetSkillLevel(skill) + bonus;
  }

  private static void ForgetCarryBonuses() =>
    carryBonusesUntil = 0f;

  /// <summary>
  /// WornOnly with the player's ammo makes EpicLoot's skill increase count only worn gear; the
  /// previous override is always restored.
  /// </summary>
  private static int WornBonus(Player player, Skills.SkillType skill)
  {
    var restore = HandOverride.Active;
    HandOverride.Active = new()
    {
      Player = player,
      Ammo = player.GetAmmoItem(),
      WornOnly = true
    };
    try
    {
      return AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, skill);
    }
    finally
    {
      HandOverride.Active = restore;
    }
  }
}

[HarmonyPatch]
internal static class EquipmentSlotDrops
{
  /// <summary>
  /// Throws when EquipmentAndQuickSlots is absent, so Harmony fails to apply this patch.
  /// </summary>
  private static MethodBase TargetMethod()
  {
    if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var plugin))
      throw new InvalidOperationException("EquipmentAndQuickSlots is not loaded.");
    var type = plugin!.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.InventoryPatches+InventoryGui_OnSelectedItem_DragRules", throwOnError: true)!;
    return AccessTools.Method(type, "LandedItem", [typeof(Vector2i), typeof(ItemDrop.ItemData.SharedData)]) ?? throw new MissingMethodException(type.FullName, "LandedItem");
  }

  /// <summary>
  /// Acts only when the drop rules found no item; comparing originals lets a copy match the item it
  /// was copied from.
  /// </summary>
  private static void Postfix(Vector2i __0, ItemDrop.ItemData.SharedData __1, ref ItemDrop.ItemData? __result)
  {
    if (__result != null || __1 == null)
      return;
    var item = Player.m_localPlayer?.GetInventory()?.GetItemAt(__0.x, __0.y);
    if (item?.m_shared != null && CopiedIndestructibleItems.Original(item.m_shared) == CopiedIndestructibleItems.Original(__1))
      __result = item;
  }
}
