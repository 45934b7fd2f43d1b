/*
 * Skips CenterOnItem whenever no gamepad is active, because a Harmony prefix that returns false
 * cancels the original method.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// The item lists recentre on the selected item only while a gamepad is in use, so a mouse user
/// keeps the scroll position they chose.
/// </summary>
[HarmonyPatch(typeof(MultiSelectItemList), nameof(MultiSelectItemList.CenterOnItem))]
internal static class EnchantingListScroll
{
    static bool Prefix() => ZInput.IsGamepadActive();
}
