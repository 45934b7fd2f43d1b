/*
 * Makes damage shown in item tooltips reflect how the hovered item would perform if equipped.
 * WeaponTooltipRange marks the item whose tooltip is being built and installs virtual hands from
 * WeaponTooltip.AsIfEquipped around each GetRandomSkillRange and GetDamage call. In doing so it
 * substitutes the firing skill for ammunition, or elemental magic for a drawn bow under Elemental
 * Archery. WeaponTooltip does the same around Epic Loot's magic-damage pass. Every prefix keeps
 * the previous HandOverride.Active as Harmony state and its finalizer restores it, so nested calls
 * and exceptions unwind in order.
 */
using System;
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class WeaponTooltipRange
{
    /// <summary>
    /// The item whose tooltip is being built, or null outside one.
    /// </summary>
    internal static ItemDrop.ItemData? Item;
    /// <summary>
    /// Maps each ammo type to the skill of the weapon that fires it; it is filled lazily and never
    /// cleared.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Skills.SkillType> FiringSkills = new();

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)), HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void BeginTooltip(ItemDrop.ItemData item, out ItemDrop.ItemData? __state)
    {
        // Saves the outer item so a nested tooltip build can restore it.
        __state = Item!;
        Item = item;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)), HarmonyFinalizer]
    private static void EndTooltip(ItemDrop.ItemData? __state)
    {
        // The finalizer runs even when GetTooltip throws, so Item never stays set after a failed
        // tooltip.
        Item = __state;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange)),
        HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void BeginRange(ref Skills.SkillType skillType, out HandOverride.Hands? __state)
    {
        __state = WeaponTooltip.AsIfEquipped(Item);
        // For ammunition, a range requested in its own skill is answered in the firing weapon's
        // skill instead.
        if (WeaponTooltip.IsAmmo(Item) && skillType == Item!.m_shared.m_skillType)
        {
            skillType = FiringSkill(Item);
            return;
        }

        // With Elemental Archery a drawn bow's shot is scored with elemental magic, so the tooltip
        // ranges with that proficiency.
        if (Item != null && skillType == Item.m_shared.m_skillType
            && ElementalArchery.IsDrawnBow(Item) && Player.m_localPlayer
            && Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.ElementalArchery))
            skillType = Skills.SkillType.ElementalMagic;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange)), HarmonyFinalizer]
    private static void EndRange(HandOverride.Hands __state)
    {
        HandOverride.Active = __state;
    }

    /// <summary>
    /// The damage of the item whose tooltip is being built is priced as if it were equipped.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float)),
        HarmonyPrefix]
    private static void BeginAmmoDamage(ItemDrop.ItemData __instance, out HandOverride.Hands? __state)
    {
        // Any other item keeps the current hands, which are saved only so the finalizer restores
        // the same value.
        __state = ReferenceEquals(__instance, Item)
            ? WeaponTooltip.AsIfEquipped(__instance)
            : HandOverride.Active;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float)),
        HarmonyFinalizer]
    private static void EndAmmoDamage(HandOverride.Hands? __state)
    {
        HandOverride.Active = __state;
    }

    private static Skills.SkillType FiringSkill(ItemDrop.ItemData ammo)
    {
        var caliber = ammo.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(caliber)) return ammo.m_shared.m_skillType;
        // A cache hit, which may also be a fallback stored earlier.
        if (FiringSkills.TryGetValue(caliber!, out var cached)) return cached;

        // Takes the first weapon prefab in ObjectDB that uses this ammo type; e.g. arrows resolve
        // to a bow and so to the bow skill.
        var firearm = ObjectDB.instance.m_items.Select(prefab => prefab.GetComponent<ItemDrop>())
            .FirstOrDefault(drop => drop != null && drop.m_itemData.IsWeapon()
                && drop.m_itemData.m_shared.m_ammoType == caliber);
        // The fallback is cached too, so the scan runs once per ammo type.
        return FiringSkills[caliber!] = firearm != null
            ? firearm.m_itemData.m_shared.m_skillType
            : ammo.m_shared.m_skillType;
    }
}

/// <summary>
/// The effect-modified tooltip pass has to see the post-swap state.
/// </summary>
[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.ModifyDamage), nameof(EpicLoot.MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects))]
internal static class WeaponTooltip
{
    /// <summary>
    /// Bound to the game's private FindAmmo and used to pick the ammunition for a previewed ranged
    /// weapon.
    /// </summary>
    private static readonly Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData?> FindAmmo = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData?>>(
        AccessTools.Method(typeof(Attack), "FindAmmo"))!;

    private static void Prefix(ItemDrop.ItemData item, out HandOverride.Hands? __state)
    {
        __state = AsIfEquipped(item);
    }

    /// <summary>
    /// Restores the hands even when the magic-damage pass throws.
    /// </summary>
    private static void Finalizer(HandOverride.Hands? __state)
    {
        HandOverride.Active = __state;
    }

    /// <summary>
    /// Installs HandOverride.Active for the item and always returns the hands that were active
    /// before, for the caller to restore. Nothing changes when the item or the local player is
    /// missing, during a tooltip for an unidentified item, when the current hands already hold the
    /// item for this player, or when a non-ammo item has no hand placement.
    /// </summary>
    internal static HandOverride.Hands? AsIfEquipped(ItemDrop.ItemData? item)
    {
        var previous = HandOverride.Active;
        var player = Player.m_localPlayer;
        if (item is null || player == null) return previous;
        // True while a tooltip is being built, which widens the cases in which hands are derived.
        var tooltip = WeaponTooltipRange.Item is not null;
        // An unidentified item's tooltip is left as it is.
        if (tooltip && item.IsUnidentified()) return previous;

        // Hands already set up for this item by this player are kept while the tooltip is built.
        if (tooltip && previous?.Player == player
            && (ReferenceEquals(previous.Right, item) || ReferenceEquals(previous.Left, item)
                || ReferenceEquals(previous.Ammo, item))) return previous;

        if (IsAmmo(item))
        {
            // Ammunition keeps the real weapons; Equipped stays null when the item is already the
            // player's ammunition.
            HandOverride.Active = new HandOverride.Hands
            {
                Player = player,
                // The precomputed range supplies the firing proficiency.
                Ammo = item,
                Equipped = ReferenceEquals(player.GetAmmoItem(), item) ? null : item
            };
        }
        // Derive the virtual hands without mutating the body. The hovered item still receives
        // its complete tooltip wrappers and infusions; only the magic and ammunition passes
        // are priced as though that equipment state existed.
        else if ((!player.IsItemEquiped(item) || tooltip) && HandsAfterEquipping(player, item, out var right, out var left))
        {
            // Outside tooltips, an item that is already equipped uses its real hands; inside a
            // tooltip the derived hands are always installed.
            var hands = HandOverride.Active = new HandOverride.Hands
            {
                Player = player, Right = right, Left = left,
                Ammo = player.GetAmmoItem(), Equipped = item
            };
            // On any failure the previous hands are put back before rethrowing, so no half-built
            // hands stay active.
            try {
                // Pair this for a bow or a firearm tooltip, and for every other item called with one, so none of
                // them quotes the adaptive default of the one drawn last. Conjured Arrows makes no ammunition trip.
                if (tooltip && !string.IsNullOrEmpty(item.m_shared.m_ammoType)
                    && !ConjuredArrows.TryGetShotCost(item, out _))
                {
                    // Replaces the carried ammunition with what this weapon would draw, and clears
                    // PreviewValues.
                    hands.Ammo = FindAmmo(player, item);
                    hands.PreviewValues.Clear();
                }
            } catch { HandOverride.Active = previous; throw; }
        }
        return previous;
    }
    
    internal static bool IsAmmo(ItemDrop.ItemData? item) => Is(item, ItemDrop.ItemData.ItemType.Ammo);

    /// <summary>Mirrors Humanoid's equip placement rules without touching player.m_visEquipment.</summary>
    private static bool HandsAfterEquipping(Humanoid humanoid, ItemDrop.ItemData item,
        out ItemDrop.ItemData? right, out ItemDrop.ItemData? left)
    {
        // Starts from the real hands; types not listed return false, so callers install nothing.
        right = GameFields.RightItem(humanoid);
        left = GameFields.LeftItem(humanoid);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                right = item; left = null;
                return true;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                right = null; left = item;
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                // A torch in the right hand moves to the left when the left is empty; e.g. right
                // torch, empty left, equipping a sword gives sword right and torch left.
                if (Is(right, ItemDrop.ItemData.ItemType.Torch) && left == null) left = right;
                // Next to a one-handed weapon, the left hand keeps only a shield or a torch.
                left = Is(left, ItemDrop.ItemData.ItemType.Shield) || Is(left, ItemDrop.ItemData.ItemType.Torch)
                    ? left : null;
                right = item;
                return true;
            case ItemDrop.ItemData.ItemType.Shield:
                // A shield keeps a one-handed weapon or torch in the right hand and clears
                // anything else there.
                right = Is(right, ItemDrop.ItemData.ItemType.OneHandedWeapon) || Is(right, ItemDrop.ItemData.ItemType.Torch)
                    ? right : null;
                left = item;
                return true;
            case ItemDrop.ItemData.ItemType.Torch:
                // A torch goes to the left beside a one-handed weapon when the left is free;
                // otherwise it takes the right hand and the left keeps only a shield.
                if (Is(right, ItemDrop.ItemData.ItemType.OneHandedWeapon) && left == null) left = item;
                else { left = Is(left, ItemDrop.ItemData.ItemType.Shield) ? left : null; right = item; }
                return true;
            default:
                return false;
        }
    }

    private static bool Is(ItemDrop.ItemData? item, ItemDrop.ItemData.ItemType type)
        => item != null && item.m_shared.m_itemType == type;
}
