/*
 * Scales melee damage and the melee attack stamina players pay by plugin settings, and divides
 * Epic Loot's duelist block and deflection bonuses by the same damage multiplier. Melee membership
 * is rebuilt whenever the object database wakes or copies another database: the results of recipes
 * whose item is a one- or two-handed weapon of a melee skill are collected. The unarmed weapon's
 * shared data is captured separately each time a player wakes. Every patch in the class decides
 * through IsMelee, which checks an item against the fists, the collected shared data and the
 * collected prefabs.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Scales the damage of melee weapons and unarmed attacks, and the attack stamina players spend
/// with them, by the configured multipliers. Melee weapons are the one- and two-handed weapons of
/// melee skills that recipes produce. Epic Loot's duelist block and deflection bonuses are divided
/// by the damage multiplier so they do not grow with it.
/// </summary>
[HarmonyPatch]
internal static class MeleeBalance
{
    /// <summary>
    /// Shared data of the unarmed weapon of the player that woke last; null until a player has
    /// woken.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Fists;

    /// <summary>
    /// A null item or null shared data is never melee; otherwise a match on the fists, a recipe
    /// result's shared data or a recipe result prefab is enough.
    /// </summary>
    internal static bool IsMelee(ItemDrop.ItemData item) =>
        item?.m_shared is { } shared && (shared == Fists || WeaponData.Contains(shared) ||
                                         (bool)item.m_dropPrefab && Weapons.Contains(item.m_dropPrefab));

    /// <summary>
    /// Number of recipe result prefabs found by the last database scan.
    /// </summary>
    internal static int WeaponCount => Weapons.Count;

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class PlayerFists
    {
        private static void Postfix(Player __instance)
        {
            if (__instance.m_unarmedWeapon)
                Fists = __instance.m_unarmedWeapon.m_itemData.m_shared;
        }
    }

    /// <summary>
    /// Only the listed skills qualify, so a two-handed weapon of any other skill is never
    /// collected.
    /// </summary>
    private static bool IsMeleeWeapon(ItemDrop.ItemData.SharedData shared) =>
        MeleeSkills.Contains(shared.m_skillType) &&
        (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
    }

    // Melee weapons are collected from the results of the database's recipes.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ObjectDB __instance)
    {
        // New sets are built and then swapped in whole, so after CopyOtherDB the weapons of the
        // previous database no longer count.
        var prefabs = new HashSet<GameObject>();
        var data = new HashSet<ItemDrop.ItemData.SharedData>();
        foreach (Recipe recipe in __instance.m_recipes)
        {
            // Null recipes and recipes without an item are skipped.
            ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
            if (shared != null && IsMeleeWeapon(shared))
            {
                prefabs.Add(recipe.m_item.gameObject);
                data.Add(shared);
            }
        }
        Weapons = prefabs;
        WeaponData = data;
    }

    /// <summary>
    /// Both sets start empty, so before the first scan only the fists count as melee.
    /// </summary>
    private static HashSet<GameObject> Weapons = new();
    private static HashSet<ItemDrop.ItemData.SharedData> WeaponData = new();

    private static readonly HashSet<Skills.SkillType> MeleeSkills = new()
    {
        Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
        Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Unarmed,
        Skills.SkillType.Axes,
    };

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
    private static class Damage
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // At a multiplier of exactly 1 the damage is left untouched and the melee check is
            // skipped.
            float multiplier = Plugin.MeleeDamageMultiplier.Value;
            if (multiplier == 1f || !MeleeBalance.IsMelee(__instance))
                return;
            // Nine damage types are scaled, elemental ones included: 10 slash and 4 fire at 1.5
            // become 15 and 6. Pickaxe damage is not in the list and stays as it was.
            __result.m_damage *= multiplier;
            __result.m_blunt *= multiplier;
            __result.m_slash *= multiplier;
            __result.m_pierce *= multiplier;
            __result.m_fire *= multiplier;
            __result.m_frost *= multiplier;
            __result.m_lightning *= multiplier;
            __result.m_poison *= multiplier;
            __result.m_spirit *= multiplier;
        }
    }

    [HarmonyPatch]
    private static class DuelistBlock
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EpicLoot.MagicItemEffects.ModifyBlock),
                "GetDuelistBlockBonus");
            yield return AccessTools.Method(typeof(EpicLoot.MagicItemEffects.ModifyBlock),
                "GetDuelistDeflectionBonus");
        }

        /// <summary>
        /// With a damage multiplier of 2, a bonus of 0.3 becomes 0.15; a zero bonus and a
        /// multiplier of 1 leave the result as it is.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref float __result)
        {
            float multiplier = Plugin.MeleeDamageMultiplier.Value;
            if (__result != 0f && multiplier != 1f && MeleeBalance.IsMelee(item))
                __result /= multiplier;
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    private static class Stamina
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            // Only positive costs of players attacking with a melee item are scaled; creatures and
            // zero-cost attacks keep theirs.
            if (__result > 0f && GameFields.AttackCharacter(__instance) is Player &&
                MeleeBalance.IsMelee(GameFields.AttackWeapon(__instance)))
                __result *= Plugin.MeleeAttackStaminaMultiplier.Value;
        }
    }
}
