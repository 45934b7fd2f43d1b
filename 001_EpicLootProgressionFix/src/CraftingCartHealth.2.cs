using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Freezes cart health at the crafting skill's level when the cart is placed.</summary>
[HarmonyPatch]
internal static class CraftingCartHealth
{
    private const string CraftingFactor = "ProgressionFix Cart Crafting";

    internal static void OnPlaced(WearNTear piece)
    {
        if (!piece.GetComponent<Vagon>())
        {
            return;
        }

        ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
        if (zdo == null || zdo.GetFloat(CraftingFactor, out _))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        var crafting = player.GetSkills().GetSkillList().FirstOrDefault(skill => skill.m_info.m_skill == Skills.SkillType.Crafting);
        float skill = crafting?.m_level ?? 0f;
        player.GetSEMan().ModifySkillLevel(Skills.SkillType.Crafting, ref skill);
        float factor = Mathf.Clamp01(skill / 100f);
        zdo.Set(CraftingFactor, factor);
        piece.m_health *= HealthFactor(factor);
        zdo.Set(ZDOVars.s_health, piece.m_health);
    }

    // Reapply the stored crafting factor to the cart's base health each time it awakes.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static void RestoreHealth(WearNTear __instance)
    {
        if (!__instance.GetComponent<Vagon>())
        {
            return;
        }

        ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
        if (zdo != null && zdo.GetFloat(CraftingFactor, out float factor))
        {
            __instance.m_health *= HealthFactor(Mathf.Clamp01(factor));
        }
    }

    // The bonus grows linearly with the stored skill factor.
    private static float HealthFactor(float skill)
    {
        return 1f + Plugin.CartHealthBonus.Value * skill;
    }
}
