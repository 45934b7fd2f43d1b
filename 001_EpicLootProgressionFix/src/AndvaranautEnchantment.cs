/*
 * Keeps the Andvaranaut ring plain as an asset and enchants only ring instances that reach a
 * buyer. When the loot add-on sets up the ring, its enchantment and finder status effect are saved
 * as a template and stripped from the prefab. Give later copies the template onto the ring in a
 * non-gamble stock row, and onto the drop created while such a ring is being bought. Since the
 * ring no longer carries an equip effect, every 0.25 seconds the local player's Update checks
 * whether the Andvaranaut effect is active and adds or removes the finder to match.
 */
using HarmonyLib;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using System;

namespace EpicLootProgressionFix;

internal static class AndvaranautEnchantment
{
    internal const string Feature = "Andvaranaut enchantment";
    internal const string Prefab = "Andvaranaut";

    internal static SE_CustomFinder Finder { get; private set; }

    internal static void Give(ItemDrop.ItemData item)
    {
        // With no template, setup failed. An item that is already magic keeps its enchantment, so
        // repeated calls do not stack.
        if (template == null || item == null || item.IsMagic()) return;
        var enchantment = new MagicItem
        {
            Rarity = template.Rarity,
            TypeNameOverride = template.TypeNameOverride,
        };
        // Builds a new effect object for each template effect.
        foreach (var effect in template.Effects)
            enchantment.Effects.Add(new MagicItemEffect(effect.EffectType, effect.EffectValue));
        item.SaveMagicItem(enchantment);
    }

    internal static void Refresh(Player player)
    {
        if (Finder == null)
        {
            DisabledFeatures.Set(Feature, "the Andvaranaut ring was not set up before the world loaded");
            return;
        }
        Follow(player, Finder, MagicEffectType.Andvaranaut);
    }

    internal static void Follow(Player player, StatusEffect finder, string effect)
    {
        var statuses = player.GetSEMan();
        var hash = finder.NameHash();
        var holds = player.HasActiveMagicEffect(effect);
        // Adds the finder once when the effect appears and removes it once when the effect goes
        // away; otherwise the status list is left alone.
        if (holds && !statuses.HaveStatusEffect(hash))
        {
            statuses.AddStatusEffect(finder);
            return;
        }
        if (!holds && statuses.HaveStatusEffect(hash)) statuses.RemoveStatusEffect(hash);
    }

    private const float RefreshInterval = 0.25f;

    private static MagicItem template;
    private static bool selling;
    private static float refreshTimer;

    [HarmonyPatch(typeof(EpicLoot.EpicLoot), "SetupAndvaranaut")]
    private static class PlainRing
    {
        private static void Postfix()
        {
            var ring = EpicAssets.AssetBundle?.LoadAsset<UnityEngine.GameObject>(Prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            var enchantment = ring?.GetMagicItem();
            var finder = ring?.m_shared.m_equipStatusEffect as SE_CustomFinder;
            if (enchantment == null || !enchantment.HasEffect(MagicEffectType.Andvaranaut)
                || finder == null)
            {
                DisabledFeatures.Set(Feature,
                    "EpicLoot no longer sets up the Andvaranaut ring with its enchantment and finder");
                return;
            }
            // Captures the template and finder before they are stripped from the ring's data.
            template = enchantment;
            Finder = finder;
            ring.RemoveMagicItem();
            // With no equip effect, wearing the ring grants the finder only through Follow.
            ring.m_shared.m_equipStatusEffect = null;
        }
    }

    [HarmonyPatch(typeof(SecretStashItemInfo), MethodType.Constructor,
        typeof(string), typeof(ItemDrop.ItemData), typeof(Currencies), typeof(bool))]
    private static class StockRow
    {
        private static void Postfix(string itemId, ItemDrop.ItemData item, bool isGamble)
        {
            // Gamble rows stay plain.
            if (!isGamble && itemId == Prefab) Give(item);
        }
    }

    [HarmonyPatch(typeof(MerchantPanel), nameof(MerchantPanel.BuyItem))]
    private static class Sale
    {
        private static void Prefix(BuyListElement listItem)
        {
            selling = listItem?.ItemInfo != null && !listItem.ItemInfo.IsGamble
                && listItem.ItemInfo.ItemID == Prefab;
        }

        /// <summary>
        /// Clears the flag whether or not BuyItem threw, so a purchase that never created a drop
        /// cannot enchant a later one. The exception is returned unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            selling = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(AdventureFeature), nameof(AdventureFeature.CreateItemDrop))]
    private static class SoldRing
    {
        private static void Postfix(ItemDrop __result)
        {
            if (!selling || __result == null) return;
            // Only the first drop created during the sale is enchanted.
            selling = false;
            Give(__result.m_itemData);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Wearer
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // At 60 frames per second, the check runs about every 15 frames.
            refreshTimer -= UnityEngine.Time.deltaTime;
            if (refreshTimer > 0f) return;
            refreshTimer = RefreshInterval;
            Refresh(__instance);
            WishboneEnchantment.Refresh(__instance);
        }
    }
}
