using HarmonyLib;

namespace EpicLootProgressionFix;

// With Logout Tweaks installed, drop its cached logout data when a dead player is saved, so the respawned
// character starts cleanly.
[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class DeadLogoutEffects
{
    private static bool Prepare() => PluginIds.TryGet("com.orianaventure.mod.LogoutTweaks", out _);

    [HarmonyAfter("com.orianaventure.mod.LogoutTweaks")]
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Player __instance)
    {
        if (__instance.IsDead())
            __instance.m_customData.Remove("VV_LogoutData");
    }
}
