/*
 * Replaces EpicLoot's Quickdraw loading-time postfix, so the bonus shortens loading only for
 * weapons whose primary or secondary attack requires a reload.
 */
using HarmonyLib;
using EpicLoot;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MagicItemEffects.Quickdraw_Player_GetWeaponLoadingTime), nameof(MagicItemEffects.Quickdraw_Player_GetWeaponLoadingTime.Postfix))]
internal static class CrossbowReload
{
  private static bool Prefix(ItemDrop.ItemData __0, ref float __1)
  {
    Player player = Player.m_localPlayer;
    if (player != null && (__0.m_shared.m_attack.m_requiresReload ||
                __0.m_shared.m_secondaryAttack.m_requiresReload))
      __1 *= 1f - player.GetTotalActiveMagicEffectValue(MagicEffectType.QuickDraw, 0.01f);
    return false;
  }
}
