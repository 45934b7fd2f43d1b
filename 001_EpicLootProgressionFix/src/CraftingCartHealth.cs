/*
 * Multiplies a cart's health by 1 plus the configured bonus times its builder's crafting share.
 * The share is stored in the cart's ZDO when the cart is placed and applied again each time the
 * cart's WearNTear awakes.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Raises a placed cart's health according to its builder's crafting skill. The bonus is restored whenever the cart loads.</summary>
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
        // A stored factor means the cart was already handled, so the multiplier is applied only
        // once per cart.
        if (zdo == null || zdo.GetFloat(CraftingFactor, out float existing))
        {
            return;
        }
        float factor = BuilderFactor(Player.m_localPlayer);
        zdo.Set(CraftingFactor, factor);
        piece.m_health *= HealthFactor(factor);
        zdo.Set(ZDOVars.s_health, piece.m_health);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    private static void RestoreHealth(WearNTear __instance)
    {
        if (__instance.GetComponent<Vagon>())
        {
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            if (zdo != null && zdo.GetFloat(CraftingFactor, out float factor))
            {
                // With a bonus of 0.5 and a stored factor of 0.6, health is multiplied by 1.3;
                // Clamp01 keeps a stored value within 0 to 1.
                __instance.m_health *= HealthFactor(Mathf.Clamp01(factor));
            }
        }
    }

    internal static float HealthFactor(float skill)
    {
        return 1 + Plugin.CartHealthBonus.Value * skill;
    }

    internal static float BuilderFactor(Player player)
    {
        float level = player.GetSkills().GetSkillList().FirstOrDefault(x => x.m_info.m_skill == Skills.SkillType.Crafting)?.m_level ?? 0;
        player.GetSEMan().ModifySkillLevel(Skills.SkillType.Crafting, ref level);
        // Uses the skill level after status-effect modifiers: level 60 gives 0.6, and level 120 is
        // clamped to 1.
        return Mathf.Clamp01(level / 100);
    }
}
