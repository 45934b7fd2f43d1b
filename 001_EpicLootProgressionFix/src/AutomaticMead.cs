/*
 * Replaces EpicLoot's automatic-mead trigger. The first class gives two EpicLoot methods prefixes
 * that return false, so Harmony skips their bodies; a missing nested prefix throws. The second
 * class records the local player's health before Character.ApplyDamage and checks it afterwards.
 * When the player took damage, is still alive, has the AutoMead effect and counts as low on
 * health, it drinks the first health-regeneration consumable whose status effect and category are
 * both inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EpicLoot;
using EpicLoot.Magic.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class AutomaticMeadPrediction
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(AutoMeads), "OnIncomingHit");
            yield return AccessTools.Method(
                    typeof(AutoMeads).GetNestedType("Character_ApplyDamage_Patch", BindingFlags.NonPublic),
                    "Prefix")
                ?? throw new InvalidOperationException("EpicLoot's automatic-mead tick prediction changed.");
        }

        private static bool Prefix()
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class AutomaticMeadConsumption
    {
        private static void Prefix(Character __instance, out float __state)
        {
            // Other characters get 0, and the postfix ignores them anyway.
            __state = __instance == Player.m_localPlayer ? __instance.GetHealth() : 0f;
        }

        private static void Postfix(Character __instance, float __state)
        {
            Player player = __instance as Player;
            if (ReferenceEquals(player, null) || player != Player.m_localPlayer)
            {
                return;
            }
            float health = player.GetHealth();
            // Health that did not drop, including a hit fully absorbed, triggers nothing.
            if (health <= 0f || health >= __state || player.IsDead() ||
                !player.HasActiveMagicEffect(MagicEffectType.AutoMead) ||
                !EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerHasLowHealth(player))
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            SEMan statusEffects = player.GetSEMan();
            foreach (ItemDrop.ItemData item in inventory.GetAllItemsOfType(ItemDrop.ItemData.ItemType.Consumable, false))
            {
                if (!AutoMeads.HasHealthRegen(item))
                {
                    continue;
                }
                StatusEffect effect = item.m_shared.m_consumeStatusEffect;
                if (!statusEffects.HaveStatusEffect(effect.NameHash()) &&
                    !statusEffects.HaveStatusEffectCategory(effect.m_category) &&
                    player.ConsumeItem(inventory, item, false))
                {
                    return;
                }
            }
        }
    }
}
