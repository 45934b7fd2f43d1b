/*
 * Replaces the backstab figure in Epic Loot's tooltip with one computed while the item is treated
 * as equipped. After the gatherer runs, the postfix reads its item and tooltip data through the
 * fields MagicTooltipContext exposes. It scales the base backstab bonus by the weapon's active
 * backstab effects and restores the hand override in a finally block.
 */
namespace EpicLootProgressionFix;

using System.Reflection;
using HarmonyLib;

[HarmonyPatch]
internal static class MagicTooltipBackstab
{
    static MethodBase TargetMethod() =>
        AccessTools.Method(MagicTooltipContext.Gatherer, "GatherBackstab");

    // Recomputes the backstab stat from the item's own bonus and its backstab magic effects,
    // read as though the item were equipped.
    static void Postfix(object __instance)
    {
        EpicLoot.TooltipStat stat =
            ((EpicLoot.ItemTooltipData)MagicTooltipContext.Data.GetValue(__instance))
                .GetStat("$item_backstab");
        // Without a gathered backstab row there is nothing to correct.
        if (stat == null)
            return;

        ItemDrop.ItemData item = (ItemDrop.ItemData)MagicTooltipContext.Item.GetValue(__instance);
        HandOverride.Hands as_if_equipped = WeaponTooltip.AsIfEquipped(item);
        try
        {
            float multiplier = EpicLoot.src.Magic.MagicItemEffects.Helpers.MagicEffectsHelper
                .GetTotalActiveMagicEffectValueForWeapon(Player.m_localPlayer, item,
                    EpicLoot.MagicEffectType.ModifyBackstab, 0.01f);
            // A multiplier of 0.5 turns a base bonus of 3 into 3 × 1.5 = 4.5; a multiplier of 0
            // keeps the base value and leaves the stat unmarked.
            stat.Value = item.m_shared.m_backstabBonus * (1f + multiplier);
            stat.Modified = multiplier != 0f;
        }
        finally
        {
            HandOverride.Active = as_if_equipped;
        }
    }
}
