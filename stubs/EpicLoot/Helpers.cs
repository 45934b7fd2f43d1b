// Stand-in for the EpicLoot plug-in: the shared damage patches and effect helpers.
using System.Collections.Generic;
using HarmonyLib;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    public static class SharedCharacterDamagePatch
    {
        public static void EarlyPreDamagePatch(Character character, HitData hit)
        {
        }

        public static void LastPreDamagePatch(Character character, HitData hit)
        {
            Wager.ModifyOutgoingHit(character, hit, hit.GetAttacker());
        }

        public static void PostDamagePatch(Character character, HitData hit)
        {
            Wager.OnDamageDealt(character, hit);
            MeteorSummoner.OnDamageDealt(character, hit);
        }

        // Runs the outgoing effects around each hit a character takes.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class CharacterDamage
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit) => LastPreDamagePatch(__instance, hit);

            private static void Postfix(Character __instance, HitData hit) => PostDamagePatch(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    public static class SharedPlayerPostArmorDamagePatch
    {
        public static void Postfix(Player __instance, HitData hit) => EitrBarrier.Absorb(__instance, hit);
    }

    public static class SharedSEManModifyMaxCarryWeightPatch
    {
        public static void Postfix(SEMan __instance, float baseLimit, ref float limit)
        {
            if (__instance.m_character is Player player)
            {
                AddCarryWeight.ModifyMaxCarryWeight(player, ref limit);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class SharedCharacterRpcDamagePatch
    {
        public static bool Prefix(Character __instance, HitData hit) => hit != null;
    }

    public static class HitSource
    {
        public static bool IsBonusHit;
        private static GameObject _bonusSource;

        public static ItemDrop.ItemData FiringWeapon { get; private set; }

        public static void MarkBonusSource(GameObject source) => _bonusSource = source;
    }

    public static class MagicEffectsHelper
    {
        private static bool IsWeapon(ItemDrop.ItemData item) => item != null && item.IsWeapon();

        public static ItemDrop.ItemData GetActiveWeapon(Player player) => player.GetCurrentWeapon();

        public static ItemDrop.ItemData GetIgnoreWeapon(Player player, ItemDrop.ItemData equippedWeapon) => null;

        public static float GetFiringWeaponAdjustment(Player player) => 0;

        public static float GetTotalActiveMagicEffectValueForWeapon(Player player, ItemDrop.ItemData weapon, string effectType, float scale = 1) =>
            player.GetTotalActiveMagicEffectValue(effectType, scale, GetIgnoreWeapon(player, weapon));

        public static bool HasActiveMagicEffectOnWeapon(Player player, ItemDrop.ItemData weapon, string effectType, out float effectValue, float scale = 1)
        {
            effectValue = GetTotalActiveMagicEffectValueForWeapon(player, weapon, effectType, scale);
            return effectValue > 0;
        }

        public static bool IsLethalHit(Character target, HitData hit) => target.GetHealth() <= hit.GetTotalDamage();
    }

    public static class EffectConfig
    {
        private static readonly Dictionary<string, Dictionary<string, float>> Values = new();

        public static float Get(string effectType, string key, float fallback) =>
            Values.TryGetValue(effectType, out var values) && values.TryGetValue(key, out float value) ? value : fallback;
    }

    public static class DamageInRadius
    {
        public static void DamageEnemiesInRadius(Player player, Vector3 center, float radius, HitData.DamageTypes damage)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character != player && Vector3.Distance(center, character.transform.position) <= radius)
                {
                    character.Damage(new HitData { m_damage = damage });
                }
            }
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Shards
{
    public static class PotionEfficiencies
    {
        public static class PotionEfficacy
        {
            [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
            public static class Player_ConsumeItem_Patch
            {
                public static void Postfix(Player __instance, ItemDrop.ItemData item)
                {
                    StatusEffect drink = item?.m_shared.m_consumeStatusEffect;
                    StatusEffect active = drink != null ? __instance.GetSEMan().GetStatusEffect(drink.NameHash()) : null;
                    if (active != null && __instance.HasActiveMagicEffect(MagicEffectType.PotionEfficacy, out float efficacy, 0.01f))
                    {
                        active.m_ttl *= 1f + efficacy;
                    }
                }
            }
        }
    }
}

namespace EpicLoot.Magic.MagicItemEffects
{
    public static class AmmoConservation
    {
        private static bool skipReload;

        [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
        public static class AmmoConservation_Attack_UseAmmo_Patch
        {
            public static void Postfix(Attack __instance, bool __result, ItemDrop.ItemData ammoItem)
            {
                // In this stub the postfix only clears the flag, so no shot ever saves ammo; in
                // EpicLoot this effect gives each shot a chance to use no ammo.
                skipReload = false;
            }
        }
    }

    public static class ModifyMeads
    {
        public static StatusEffect ModifyMead(StatusEffect original) => original;
    }

    public static class AutoMeads
    {
        [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Character_ApplyDamage_Patch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance is Player player)
                {
                    OnIncomingHit(player, hit);
                }
            }
        }

        public static bool HasHealthRegen(ItemDrop.ItemData item) => item.m_shared.m_foodRegen > 0;

        // Drinks ahead of the hit when the health left after it would count as low.
        private static void OnIncomingHit(Player player, HitData hit)
        {
            if (player != Player.m_localPlayer || !player.HasActiveMagicEffect(MagicEffectType.AutoMead) || player.GetMaxHealth() <= 0f ||
                (player.GetHealth() - hit.GetTotalDamage()) / player.GetMaxHealth() > ModifyWithLowHealth.GetLowHealthPercentage(player))
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItemsOfType(ItemDrop.ItemData.ItemType.Consumable, false))
            {
                if (HasHealthRegen(item) && !player.GetSEMan().HaveStatusEffect(item.m_shared.m_consumeStatusEffect.NameHash()) && player.ConsumeItem(inventory, item, false))
                {
                    return;
                }
            }
        }
    }

    public static class Prosperity
    {
        private static float GetFactor(Vector3 position)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(position, 100f, players);
            float factor = 0;
            foreach (var player in players)
            {
                factor += player.GetTotalActiveMagicEffectValue(nameof(Prosperity), 0.01f);
            }
            return factor;
        }
    }
}
