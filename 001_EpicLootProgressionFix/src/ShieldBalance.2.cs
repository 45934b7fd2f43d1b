/*
 * Scales shield block power and deflection force by config multipliers and raises parry bonuses.
 * Values are always computed from recorded native stats, so repeated application does not
 * compound. The postfix on ObjectDB Awake and CopyOtherDB records shields not seen before, then
 * calls Apply. Initialize hooks the same Apply to setting changes. It also keeps every player's
 * stagger damage factor equal to a setting, both at Awake and when the setting changes.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ShieldBalance
{
    /// <summary>
    /// A native parry bonus at or above this value marks a buckler. Values above 1 and below it get
    /// the round-shield increase.
    /// </summary>
    private const float BucklerParry = 2.5f;
    private struct NativeStats
    {
        internal float Block;
        internal float BlockPerQuality;
        internal float Force;
        internal float ForcePerQuality;
        internal float Parry;
    }

    /// <summary>
    /// Keyed by the shared data object, so each shield's native stats are stored once and reused by
    /// every later Apply.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, NativeStats> Shields = new Dictionary<ItemDrop.ItemData.SharedData, NativeStats>();

    internal static void Initialize()
    {
        foreach (ConfigEntry<float> setting in new[] { Plugin.ShieldBlockArmorMultiplier,
            Plugin.ShieldBlockForceMultiplier, Plugin.RoundShieldParryIncrease, Plugin.BucklerParryIncrease })
        {
            // Apply starts from native values, so changing a multiplier from 2 back to 1 restores
            // the original instead of halving an already doubled value.
            setting.SettingChanged += (_, _) => Apply();
        }
        Plugin.StaggerHealthShare.SettingChanged += (_, _) =>
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                // Reaches only players that already exist. New players get the value from the
                // Awake postfix below.
                player.m_staggerDamageFactor = Plugin.StaggerHealthShare.Value;
            }
        };
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
    }

    private static void Postfix(ObjectDB __instance)
    {
        // Native stats are recorded once for each shield with an enabled recipe.
        foreach (Recipe recipe in __instance.m_recipes)
        {
            ItemDrop.ItemData.SharedData item = recipe.m_item?.m_itemData?.m_shared;
            // The ContainsKey check stops a second postfix run from recording already scaled
            // values as native. Disabled recipes and non-shield items are skipped.
            if (recipe.m_enabled && item is not null &&
                item.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                !Shields.ContainsKey(item))
            {
                Shields[item] = new NativeStats {
                    Block = item.m_blockPower, BlockPerQuality = item.m_blockPowerPerLevel,
                    Force = item.m_deflectionForce, ForcePerQuality = item.m_deflectionForcePerLevel,
                    Parry = item.m_timedBlockBonus };
            }
        }
        Apply();
    }

    private static void Apply()
    {
        foreach (KeyValuePair<ItemDrop.ItemData.SharedData, NativeStats> pair in Shields)
        {
            (ItemDrop.ItemData.SharedData item, NativeStats native) = (pair.Key, pair.Value);
            item.m_blockPower = native.Block * Plugin.ShieldBlockArmorMultiplier.Value;
            item.m_blockPowerPerLevel = native.BlockPerQuality * Plugin.ShieldBlockArmorMultiplier.Value;
            item.m_deflectionForce = native.Force * Plugin.ShieldBlockForceMultiplier.Value;
            item.m_deflectionForcePerLevel = native.ForcePerQuality * Plugin.ShieldBlockForceMultiplier.Value;
            // A parry of 1 or below is left unchanged. For example, 1.5 with a round increase of
            // 0.5 becomes 2.0, and 2.5 with a buckler increase of 1 becomes 3.5.
            item.m_timedBlockBonus = native.Parry <= 1f ? native.Parry : native.Parry +
                (native.Parry >= BucklerParry ?
                    Plugin.BucklerParryIncrease.Value : Plugin.RoundShieldParryIncrease.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class StaggerShare
    {
        private static void Postfix(Player __instance)
        {
            __instance.m_staggerDamageFactor = Plugin.StaggerHealthShare.Value;
        }
    }
}
