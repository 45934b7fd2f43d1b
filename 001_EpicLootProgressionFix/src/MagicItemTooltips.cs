/*
 * Appends cost rows to a weapon's tooltip for the local player: attack and secondary attack costs,
 * draw and reload costs, summon counts and limits, projectiles per burst, and StaffQuality's rows.
 * Each attack cost is computed on a clone of the attack bound to the player and item, then scaled
 * by the game's stamina and eitr rates. The coloured rows replace the tooltip's own cost lines, or
 * go before the block armor or knockback line. The hand override set for the calculation is always
 * put back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Existing instances consume plain weapons safely and retire old values.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
    typeof(int), typeof(bool))]
internal static class MagicItemTooltips
{
    /// <summary>
    /// Delegates are bound once to game and EpicLoot methods, so building a tooltip needs no
    /// reflection lookups.
    /// </summary>
    private static readonly Func<Attack, float> Stamina =
        AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(
            typeof(Attack), nameof(Attack.GetAttackStamina)));
    private static readonly Func<Attack, float> Health =
        AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(
            typeof(Attack), nameof(Attack.GetAttackHealth)));
    private static readonly Func<Player, ItemDrop.ItemData, Attack, bool>
        BloodlustActive = AccessTools.MethodDelegate<Func<Player,
            ItemDrop.ItemData, Attack, bool>>(AccessTools.Method(
            typeof(Bloodlust), nameof(Bloodlust.HasBloodlust)));
    private static readonly Func<ItemDrop.ItemData, bool> SpellswordWeapon =
        AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(
            AccessTools.Method(typeof(Spellsword),
                nameof(Spellsword.IsSpellswordWeapon)));
    /// <summary>
    /// Matches one stock cost line together with the newline before it, so removing it leaves no
    /// blank line.
    /// </summary>
    private static readonly Regex OldCosts = new(
        @"(?:^|\r?\n)\$item_(?:staminause|eitruse|healthuse|staminahold):[^\r\n]*",
        RegexOptions.Compiled);

    /// <summary>
    /// Shows at most one decimal in the player's culture, so 12.04 shows as 12.
    /// </summary>
    private static string Number(float value) => value.ToString("0.#",
        System.Globalization.CultureInfo.CurrentCulture);

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData item,
        int qualityLevel, ref string __result)
    {
        var player = Player.m_localPlayer;
        // Unidentified items, items without an animated primary attack, and empty tooltips are
        // left unchanged.
        if (!player || item?.m_shared == null ||
            item.IsUnidentified() || string.IsNullOrEmpty(__result)) return;
        var attack = item.m_shared.m_attack;
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            return;
        // The previous value is written back in finally, so the override ends even if building a
        // row throws.
        var previousHand = WeaponTooltip.AsIfEquipped(item);
        try
        {
            var rows = new List<string>();
            // Magic weapons are titled as casts.
            bool skill = item.m_shared.m_skillType == Skills.SkillType.ElementalMagic ||
                item.m_shared.m_skillType == Skills.SkillType.BloodMagic;
            AddAttack(rows, player, item, attack, skill ? "Cast cost" : "Attack cost");

            var secondary = item.m_shared.m_secondaryAttack;
            if (secondary != null && !string.IsNullOrEmpty(secondary.m_attackAnimation))
                AddAttack(rows, player, item, secondary, "Secondary attack cost");
            if (attack.m_bowDraw) AddDraw(rows, player, item);
            if (attack.m_requiresReload)
            {
                rows.Add(ReloadRow(player, item));
            }
            AddSummons(rows, player, item, qualityLevel);
            // Dundr's burst size depends on quality; other weapons use their projectile count as
            // it is.
            int bolts = StaffQuality.IsDundr(attack)
                ? StaffQuality.DundrBolts(attack.m_projectiles, qualityLevel)
                : attack.m_projectiles;
            if (attack.m_attackType == Attack.AttackType.Projectile && bolts > 1)
                rows.Add("Projectiles per burst: " + bolts);
            rows.AddRange(StaffQuality.TooltipRows(item, qualityLevel));
            // With no rows, the tooltip is left untouched.
            if (rows.Count == 0) return;

            string color = item.GetMagicItem()?.GetColorString() ?? "orange";
            string stats = "\n" + string.Join("\n", rows.Select(
                row => "<color=" + color + ">" + row + "</color>"));

            // With EpicLoot's simplification on, the old block is
            // field-by-field removable and sits among the Effects.
            // Otherwise it is appended after the weapon stat
            // separator.
            var old = OldCosts.Match(__result);
            if (old.Success)
            {
                // The index comes from the first match, taken before Replace. Nothing ahead of it
                // is removed, so it stays valid and the rows take the old block's place.
                int at = old.Index;
                __result = OldCosts.Replace(__result, "").Insert(at, stats);
                return;
            }

            // With no old lines, the rows go before the block armor line, otherwise before
            // knockback, otherwise at the end.
            int end = __result.IndexOf("\n$item_blockarmor:",
                    System.StringComparison.Ordinal);
            if (end < 0) end = __result.IndexOf("\n$item_knockback:",
                StringComparison.Ordinal);
            __result = __result.Insert(end < 0 ? __result.Length : end, stats);
        }
        finally
        {
            HandOverride.Active = previousHand;
        }
    }

    private static string ReloadRow(Player player, ItemDrop.ItemData item)
    {
        var attack = item.m_shared.m_attack;
        var parts = new List<string>();
        // Stamina is shown as a per-second rate, while eitr is the per-second drain times the
        // loading time. Example: 2 eitr/s over 3 s at rate 1 shows 6 eitr.
        float time = item.GetWeaponLoadingTime();
        AddResource(parts, attack.m_reloadStaminaDrain * Game.m_staminaRate,
            "stamina/s", attack.m_reloadStaminaDrain != 0);
        AddResource(parts, StaffReload.DrainPerSecond(player, item) * time *
            Game.m_eitrRate, "eitr", attack.m_reloadEitrDrain != 0);
        return "Reload: " + Number(time) + " s" +
            (parts.Count == 0 ? "" : "; " + string.Join("; ", parts));
    }

    private static void AddSummons(List<string> rows, Player player,
        ItemDrop.ItemData item, int quality)
    {
        var spawn = Summoning(item);
        if (!spawn) return;
        bool troll = TrollstavSummons.Summons(spawn);
        bool roots = StaffQuality.IsRoots(spawn);
        // A larger maximum is treated as exclusive. Example: min 1, max 3 shows 1-2, while min 1,
        // max 1 adds no row.
        int max = spawn.m_maxToSpawn > spawn.m_minToSpawn ?
            spawn.m_maxToSpawn - 1 : spawn.m_minToSpawn;  // Stop's inclusive cap
        if (spawn.m_minToSpawn != 1 || max != 1)
            rows.Add("Summons per cast: " + spawn.m_minToSpawn +
                (max == spawn.m_minToSpawn ? "" : "-" + max));
        // Takes the last level-up setting whose skill requirement the player meets. When none is
        // met, the follower limit is 0 and no limit row is added.
        var skilled = spawn.m_levelUpSettings?.AsEnumerable().Reverse()
            .FirstOrDefault(setting => player.GetSkillLevel(setting.m_skill) >=
                setting.m_skillLevel);
        // Root staffs use StaffQuality's count, weapon-level spawners use the tooltip's quality,
        // and others use the setting's maxSpawns.
        int follow = skilled == null ? 0 :
            roots ? StaffQuality.RootFollowers(quality) :
            spawn.m_setMaxInstancesFromWeaponLevel ? quality : skilled.m_maxSpawns;
        if (spawn.m_commandOnSpawn && follow > 0)
            rows.Add((troll ? "Troll limit: " : roots ? "Root limit: " :
                "Follower limit: ") + follow);
        // The multiplier is 1 plus skill level times the factor, so skill 50 at 0.01 shows 1.5x.
        if (spawn.m_copySkill != Skills.SkillType.None &&
            spawn.m_copySkillToRandomFactor > 0f)
            rows.Add("Summon damage multiplier: " + (1f + player.GetSkillLevel(
                spawn.m_copySkill) * spawn.m_copySkillToRandomFactor)
                .ToString("0.###",
                System.Globalization.CultureInfo.CurrentCulture) + "x");
    }

    // FreshYggdrasil's trollstaff and net put SpawnAbility on the projectile.
    internal static SpawnAbility Summoning(ItemDrop.ItemData item)
    {
        // Searches the projectile first, then the object it spawns on hit.
        var projectile = item.m_shared.m_attack.m_attackProjectile;
        var spawn = projectile
            ? projectile.GetComponent<SpawnAbility>() : null;
        if (!spawn && projectile &&
            projectile.TryGetComponent<Projectile>(out var missile) &&
            missile.m_spawnOnHit)
            // FreshYggdrasil's trollstaff nests spawning inside this impact.
            spawn = missile.m_spawnOnHit.GetComponent<SpawnAbility>();
        // Returns null unless some spawn prefab has a Character, so summon rows appear only for
        // creature spawners.
        if (!spawn || spawn.m_spawnPrefab == null || !spawn.m_spawnPrefab.Any(
            prefab => prefab && prefab.GetComponent<Character>())) return null;
        return spawn;
    }

    // Clone, never alias.  Assigning the equipped item live would let its
    // prefab-derived damage component replace an item-specific melee range.
    private static Attack Prepared(Player player, ItemDrop.ItemData item,
        Attack source)
    {
        var attack = source.Clone();
        // Binds the clone to this player and weapon before the cost delegates read it.
        GameFields.AttackCharacter(attack) = player;
        GameFields.AttackWeapon(attack) = item;
        return attack;
    }

    private static void AddResource(List<string> parts, float value, string resource,
        bool present)
    {
        // A zero value still shows when the attack declares that resource. Negatives show as
        // restored, so -5 becomes 5 stamina restored.
        if (present || value != 0)
            parts.Add(Number(Mathf.Abs(value)) + " " + resource +
                (value < 0 ? " restored" : ""));
    }

    private static string AttackCost(Player player, ItemDrop.ItemData item,
        Attack source)
    {
        var attack = Prepared(player, item, source);
        float stamina = Stamina(attack), eitr = attack.GetAttackEitr(player, item);
        float health = Health(attack);
        // Per-burst costs clamp negative stamina and eitr to 0.
        bool burst = source.m_attackType == Attack.AttackType.Projectile &&
            source.m_perBurstResourceUsage;
        var parts = new List<string>();
        AddResource(parts, (burst ? Mathf.Max(0f, stamina) : stamina) *
            Game.m_staminaRate, "stamina", source.m_attackStamina != 0);
        bool spellswordEitrCost = SpellswordWeapon(item) &&
            !EitrInfusion.IsInfused &&
            MagicEffectsHelper.HasActiveMagicEffectOnWeapon(player, item,
                MagicEffectType.SpellSword, out _);
        // The eitr entry is also forced when a Spellsword effect is active and not infused, or
        // when conjured arrows report a shot cost.
        AddResource(parts, (burst ? Mathf.Max(0f, eitr) : eitr) *
            Game.m_eitrRate, "eitr", source.m_attackEitr != 0 ||
            spellswordEitrCost || ConjuredArrows.TryGetShotCost(item, out _));
        // Self-placed Hel harm keeps one point, matching Character.Damage.
        float harmCap = Mathf.Max(0f, Mathf.Min(player.GetHealth() - 1f,
            health));
        // Example: at 30 health a cost of 40 caps at 29. A percentage cost shows this as 29 health
        // (96.7% of current health).
        if (source.m_attackHealth != 0 || source.m_attackHealthPercentage != 0 ||
            BloodlustActive(player, item, attack) || harmCap != 0)
            parts.Add(Number(harmCap) + " health" +
                (source.m_attackHealthPercentage > 0f &&
                player.GetHealth() > 0f ? " (" + Number(
                100f * harmCap / player.GetHealth()) +
                "% of current health)" : ""));
        return string.Join("; ", parts);
    }

    private static void AddAttack(List<string> rows, Player player,
        ItemDrop.ItemData item, Attack source, string title)
    {
        string cost = AttackCost(player, item, source);
        bool burst = source.m_attackType == Attack.AttackType.Projectile &&
            source.m_perBurstResourceUsage;
        if (cost.Length > 0)
            rows.Add(title + (burst ? " per burst" : "") + ": " + cost);
        // Looping attacks get no burst count row.
        if (burst && !source.m_loopingAttack && source.m_projectileBursts > 1)
            rows.Add("Bursts per attack: " + source.m_projectileBursts);
    }

    private static string DrawCost(Player player, ItemDrop.ItemData item)
    {
        var attack = item.m_shared.m_attack;
        float stamina = item.GetDrawStaminaDrain();
        // ItemData.GetDrawStaminaDrain is comfort-agnostic because its
        // drawStaminaMultiplier is not serialized by ZPackage.  EpicLoot's
        // fixed void-set bonus is still a runtime property of the player.
        stamina *= 1f + player.GetEquipmentAttackStaminaModifier();
        // Status effects then adjust the same value in place.
        player.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina, true);
        var parts = new List<string>();
        AddResource(parts, stamina * Game.m_staminaRate, "stamina/s",
            attack.m_drawStaminaDrain != 0);
        // A nonzero stamina means AddResource has just added the stamina entry, so the last part
        // is that entry.
        if (stamina != 0) parts[parts.Count - 1] += ", half at full draw";
        AddResource(parts, item.GetDrawEitrDrain() * Game.m_eitrRate,
            "eitr/s", attack.m_drawEitrDrain != 0);
        return string.Join("; ", parts);
    }

    private static void AddDraw(List<string> rows, Player player,
        ItemDrop.ItemData item)
    {
        var attack = item.m_shared.m_attack;
        // No row when neither draw drain is set.
        if (attack.m_drawStaminaDrain == 0 && attack.m_drawEitrDrain == 0) return;
        rows.Add("Draw cost: " + DrawCost(player, item));
    }
}
