/*
 * Scales the block power and deflection force of every shield that has an enabled recipe, raises
 * the parry bonus of most shields, and sets the players' stagger damage factor from configuration.
 * A postfix on ObjectDB.Awake and CopyOtherDB records each shield's native stats once, then Apply
 * recomputes the live values from those records. Because every result comes from the stored native
 * values, running Apply again or changing a setting never compounds earlier scaling. Initialize
 * hooks the settings so edits apply at once.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ShieldBalance
{
  /// <summary>
  /// Snapshot of a shield's unscaled stats, taken before Apply first changes them.
  /// </summary>
  private struct NativeStats
  {
    internal float Block;
    internal float BlockPerQuality;
    internal float Force;
    internal float ForcePerQuality;
    internal float Parry;
  }

  /// <summary>
  /// Native parry bonuses at or above this value get the buckler increase; lower values above 1 get
  /// the round-shield increase.
  /// </summary>
  private const float BucklerParry = 2.5f;
  /// <summary>
  /// Keyed by the SharedData object itself, so each shield definition is recorded only once.
  /// </summary>
  private static readonly Dictionary<ItemDrop.ItemData.SharedData, NativeStats> Shields = [];

  internal static void Initialize()
  {
    ConfigEntry<float>[] settings =
    [
      Plugin.ShieldBlockArmorMultiplier,
      Plugin.ShieldBlockForceMultiplier,
      Plugin.RoundShieldParryIncrease,
      Plugin.BucklerParryIncrease
    ];
    foreach (ConfigEntry<float> setting in settings)
      setting.SettingChanged += (sender, arguments) => Apply();
    // Players that already exist are updated here; players created later get the value through
    // StaggerShare.
    Plugin.StaggerHealthShare.SettingChanged += (sender, arguments) =>
    {
      foreach (Player player in Player.GetAllPlayers())
        player.m_staggerDamageFactor = Plugin.StaggerHealthShare.Value;
    };
  }

  /// <summary>
  /// These targets are used by the class-level Postfix below.
  /// </summary>
  private static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake));
    yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
  private static class StaggerShare
  {
    private static void Postfix(Player __instance)
    {
      __instance.m_staggerDamageFactor = Plugin.StaggerHealthShare.Value;
    }
  }

  private static void Postfix(ObjectDB __instance)
  {
    foreach (Recipe recipe in __instance.m_recipes)
    {
      ItemDrop.ItemData.SharedData shared = recipe.m_item?.m_itemData?.m_shared;
      // The ContainsKey check matters: without it, a second ObjectDB pass would record
      // already-scaled values as native, and the scaling would compound.
      if (recipe.m_enabled && shared is not null && shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !Shields.ContainsKey(shared))
        Shields[shared] = new()
        {
          Block = shared.m_blockPower,
          BlockPerQuality = shared.m_blockPowerPerLevel,
          Force = shared.m_deflectionForce,
          ForcePerQuality = shared.m_deflectionForcePerLevel,
          Parry = shared.m_timedBlockBonus
        };
    }
    Apply();
  }

  private static void Apply()
  {
    foreach (KeyValuePair<ItemDrop.ItemData.SharedData, NativeStats> entry in Shields)
    {
      ItemDrop.ItemData.SharedData shared = entry.Key;
      NativeStats native = entry.Value;
      shared.m_blockPower = native.Block * Plugin.ShieldBlockArmorMultiplier.Value;
      shared.m_blockPowerPerLevel = native.BlockPerQuality * Plugin.ShieldBlockArmorMultiplier.Value;
      shared.m_deflectionForce = native.Force * Plugin.ShieldBlockForceMultiplier.Value;
      shared.m_deflectionForcePerLevel = native.ForcePerQuality * Plugin.ShieldBlockForceMultiplier.Value;
      // Examples: a native 1 stays 1. A native 1.5 with a round increase of 0.5 becomes 2. A
      // native 2.5 with a buckler increase of 0.5 becomes 3.
      shared.m_timedBlockBonus = native.Parry <= 1f
        ? native.Parry
        : native.Parry + (native.Parry >= BucklerParry ? Plugin.BucklerParryIncrease.Value : Plugin.RoundShieldParryIncrease.Value);
    }
  }
}
