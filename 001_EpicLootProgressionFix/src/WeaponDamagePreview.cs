/*
 * Prices a weapon's hit for tooltips at the worst and best skill rolls, through the same damage
 * steps an attack uses. Range and ToolRange first install virtual hands with
 * WeaponTooltip.AsIfEquipped and take the skill factor bounds from GetRandomSkillRange. They then
 * build a HitData for each bound with Hit and restore the earlier hands in finally, even when
 * pricing throws. Hit adds ammunition or conjured frost, runs the game's private ModifyDamage on a
 * cloned attack, and applies the volley, status effect and Artillery modifiers. FormatRange turns
 * the two damage sets into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// The range a weapon's tooltip quotes across skill levels.
/// </summary>
internal static class WeaponDamagePreview
{
    /// <summary>
    /// Both delegates are bound once, at type load, to private methods found by reflection.
    /// </summary>
    private static readonly Func<float> ConjuredFrost = AccessTools.MethodDelegate<Func<float>>(
            AccessTools.Method(typeof(ConjuredArrows), "GetFrostDamage"))!;
    private static readonly Action<Attack, HitData, float> ModifyDamage = AccessTools.MethodDelegate<Action<Attack, HitData, float>>(
            AccessTools.Method(typeof(Attack), "ModifyDamage"))!;
    
    /// <param name="ammunition">
    /// The real quiver the preview was priced with, when the projectile physically exists.
    /// </param>
    /// <param name="conjured">
    /// Whether the bow fires Conjured Arrows and so makes no quiver trip at all. Both come from the same single
    /// derivation as the displayed damage, so a tooltip can no longer price one weapon and describe another.
    /// </param>
    internal static (HitData.DamageTypes low, HitData.DamageTypes high) Range(
        Player player, ItemDrop.ItemData weapon, out ItemDrop.ItemData? ammunition, out bool conjured)
    {
        var applied = WeaponTooltip.AsIfEquipped(weapon);
        try {
            // worst and best are the skill factor bounds for the proficiency the tooltip is priced
            // with.
            player.GetSkills().GetRandomSkillRange(out var worst, out var best, Skill(player, weapon));
            // Only the low pass reports ammunition and conjured; the high pass runs under the same
            // hands.
            var hit = Hit(player, weapon, worst, out ammunition, out conjured);
            var high = Hit(player, weapon, best, out _, out _);
            return (hit.m_damage, high.m_damage);
        } finally {
            // AsIfEquipped returns the hands that were active before it, so this puts them back.
            HandOverride.Active = applied;
        }
    }

    /// <summary>The range of a strike scored with the given skill rather than the weapon's own.</summary>
    internal static (HitData.DamageTypes low, HitData.DamageTypes high) ToolRange(Player player, ItemDrop.ItemData weapon, Skills.SkillType skill)
    {
        var applied = WeaponTooltip.AsIfEquipped(weapon);
        try {
            player.GetSkills().GetRandomSkillRange(out var worst, out var best, skill);
            // Like Range, but the given skill drives both the rolls and the hit, and no ammunition
            // is reported.
            return (Hit(player, weapon, worst, out _, out _, skill).m_damage, Hit(player, weapon, best, out _, out _, skill).m_damage);
        } finally {
            HandOverride.Active = applied;
        }
    }

    private static HitData Hit(Player player, ItemDrop.ItemData weapon, float skillFactor, out ItemDrop.ItemData? ammunition,
        out bool conjured, Skills.SkillType? toolSkill = null)
    {
        // Starts from the weapon's base damage and fills in the fields a player hit carries.
        var hit = new HitData { m_damage = weapon.GetDamage() };
        hit.m_skill = toolSkill ?? weapon.m_shared.m_skillType;
        hit.m_skillLevel = player.GetSkillLevel(weapon.m_shared.m_skillType);
        hit.m_itemLevel = (short)weapon.m_quality;
        hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(player);
        conjured = ConjuredArrows.TryGetShotCost(weapon, out _);
        // There is no ammunition when conjured arrows supply the shot or the weapon takes no ammo
        // type.
        ammunition = conjured || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)
            ? null
            // The ammunition of the hands being previewed, else the one the player carries.
            : HandOverride.Active != null ? HandOverride.Active.Ammo : player.GetAmmoItem();
        if (conjured)
            // Magic's own arrows carry their frost in a patch private to it, so its number is taken as
            // it reports and the bow's priced hit is the single source.
            hit.m_damage.m_frost += ConjuredFrost();
        else if (ammunition != null)
            // Combat adds the round before effects, thereby sharing a Volley modifier multiplicatively.
            hit.m_damage.Add(BowAmmoDamage.Preview(weapon, ammunition));

        // Make a transient copy and reapply the swing's damage rule, so attached special effects
        // look at this weapon rather than a shared stale m_ammo value.
        var attack = weapon.m_shared.m_attack.Clone();
        GameFields.AttackCharacter(attack) = player;
        GameFields.AttackWeapon(attack) = weapon;
        // Applies the skill factor and the attack's own damage rules to hit in place.
        ModifyDamage(attack, hit, skillFactor);
        if (Volley(player, weapon))
            hit.m_damage.Modify(EpicLoot.src.Magic.MagicItemEffects.Helpers.EffectConfig.Get(MagicEffectType.TripleBowShot, "Damage", 0.4f));

        // Status effects modify the hit for the tool skill when one is given, otherwise for the
        // weapon's skill.
        player.GetSEMan().ModifyAttack(toolSkill ?? weapon.m_shared.m_skillType, ref hit);
        // Artillery raises a crossbow's damage by its percentage.
        if (weapon.m_shared.m_skillType == Skills.SkillType.Crossbows
            && player.HasActiveMagicEffect(MagicEffectType.Artillery, out var artillery))
            hit.m_damage.Modify(1 + artillery / 100);
        return hit;
    }

    /// <summary>Whether a shot from this weapon leaves the triple volley together.</summary>
    private static bool Volley(Player player, ItemDrop.ItemData weapon)
    {
        // Bows and crossbows fire the triple volley.
        return (weapon.m_shared.m_skillType == Skills.SkillType.Bows ||
                weapon.m_shared.m_skillType == Skills.SkillType.Crossbows) &&
               player.HasActiveMagicEffect(MagicEffectType.TripleBowShot);
    }

    /// <summary>What one of a volley's projectiles does, for weapons whose hit is three and so is worth saying as one.</summary>
    internal static string PerProjectile(Player player, ItemDrop.ItemData weapon)
    {
        // Returns empty when there is no volley, so callers can append the result without
        // checking.
        if (!Volley(player, weapon))
            return "";
        return weapon.m_shared.m_skillType == Skills.SkillType.Bows
            ? " per arrow"
            : (player.HasActiveMagicEffect(MagicEffectType.Artillery) ? " per fireball" : " per bolt");
    }

    /// <summary>Which firing proficiency a weapon's tooltip should be priced for, elemental magic when Elemental Archery applies to a drawn bow.</summary>
    internal static Skills.SkillType Skill(Player player, ItemDrop.ItemData weapon)
    {
        // Both conditions must hold; otherwise the weapon's own skill is used.
        return ElementalArchery.IsDrawnBow(weapon) && player.HasActiveMagicEffect(MagicEffectType.ElementalArchery)
            ? Skills.SkillType.ElementalMagic
            : weapon.m_shared.m_skillType;
    }

    internal static string FormatRange(
        HitData.DamageTypes low, HitData.DamageTypes high)
    {
        var parts = new List<string>();
        // Remove the trailing zero while retaining a genuine first decimal; use the prevailing dot/comma.
        void add(float minimum, float maximum, string type) {
            // A type whose low and high are both zero is left out.
            if (minimum > 0 || maximum > 0)
                parts.Add(minimum.ToString("0.#", CultureInfo.CurrentCulture) + "-" +
                          maximum.ToString("0.#", CultureInfo.CurrentCulture) + " " + type);
        }

        add(low.m_damage, high.m_damage, "damage"); add(low.m_blunt, high.m_blunt, "blunt");
        add(low.m_slash, high.m_slash, "slash"); add(low.m_pierce, high.m_pierce, "pierce");
        add(low.m_fire, high.m_fire, "fire"); add(low.m_frost, high.m_frost, "frost");
        add(low.m_lightning, high.m_lightning, "lightning"); add(low.m_poison, high.m_poison, "poison");
        add(low.m_spirit, high.m_spirit, "spirit");
        // When every type is zero the result is "0"; otherwise the parts are joined by commas in
        // this fixed order.
        return parts.Count == 0 ? "0" : string.Join(", ", parts);
    }
}
