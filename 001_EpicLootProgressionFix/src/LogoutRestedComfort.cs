/*
 * Carries the rested-comfort counter of the carry-weight effect across a save and load of the
 * local player, using a key in the player's custom data. Save writes the counter only while the
 * active rested effect is the same instance the effect tracks and the counter is positive. Load
 * reads the key, deletes it and can only raise the counter. Both patches run only when Prepare
 * finds the other plugin's id.
 */
using System.Globalization;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Preserve the effect's counter (and any recalculated carry weight)
// through an unannounced reconnect while keeping LogoutTweaks' own
// comfort value intact.
[HarmonyPatch]
internal static class LogoutRestedComfort
{
    /// <summary>
    /// Harmony skips every patch in this class when this returns false.
    /// </summary>
    private static bool Prepare() => PluginIds.TryGet(
        PluginIds.LogoutTweaks, out _);

    private const string ComfortKey =
        "valheim.epiclootprogressionfix.rested-comfort";
    /// <summary>
    /// Static field accessors on the effect type, which is looked up by name; both fields are read
    /// and written in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<SE_Rested> TrackedRested =
        AccessTools.StaticFieldRefAccess<SE_Rested>(AccessTools.Field(
            ResourcePools.Effect("GainMaxCarryWeightFromRested"),
            "RestedEffect"));
    private static readonly AccessTools.FieldRef<int> TrackedComfort =
        AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(
            ResourcePools.Effect("GainMaxCarryWeightFromRested"),
            "RestedComfort"));

    /// <summary>
    /// True only for the local player whose current rested status effect is the very instance the
    /// effect holds, so a comfort value from another rested instance is never saved or raised.
    /// </summary>
    private static bool Tracked(Player player)
    {
        if (player != Player.m_localPlayer) return false;
        var active = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested)
            as SE_Rested;
        return active != null && active == TrackedRested();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    private static void Remember(Player __instance)
    {
        // Removing the key in every other case stops an earlier value from being saved and then
        // restored later.
        if (Tracked(__instance) && TrackedComfort() > 0)
            __instance.m_customData[ComfortKey] =
                TrackedComfort().ToString(CultureInfo.InvariantCulture);
        else
            __instance.m_customData.Remove(ComfortKey);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyAfter(PluginIds.LogoutTweaks)]
    [HarmonyPriority(Priority.Last)]
    private static void Restore(Player __instance)
    {
        // Runs after the other plugin's Load postfix. NumberStyles.None accepts only plain digits,
        // so a signed or padded value leaves the counter alone. Example: a remembered 5 over a
        // counter of 3 sets 5, and a remembered 2 keeps 3.
        if (!__instance.m_customData.TryGetValue(ComfortKey, out string text))
            return;
        __instance.m_customData.Remove(ComfortKey);  // runtime only

        // Take the larger of the cross-reconnect memory and LogoutTweaks'
        // normal comfort before SE_Rested.Setup restores it as a cap.
        if (Tracked(__instance) &&
            int.TryParse(text, NumberStyles.None,
                CultureInfo.InvariantCulture, out int remembered) &&
            remembered > TrackedComfort())
            TrackedComfort() = remembered;
    }
}
