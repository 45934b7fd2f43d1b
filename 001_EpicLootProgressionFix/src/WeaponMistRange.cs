/*
 * When the Better Wisps mod is present, sets the mist-clearing radius of demisters on attached
 * equipment from its Base Range and Increased Range Per Level settings. It also adds a demister to
 * a fixed list of items that lack one. SetRange runs after the visual attach, applies the range
 * and records it for each demister. KeepRange runs after a demister's OnEnable and writes the
 * recorded range back. Without that mod nothing is patched.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;

namespace EpicLootProgressionFix;

internal static class WeaponMistRange
{
    private static ConfigEntry<float>? baseRange;
    private static ConfigEntry<float>? rangePerLevel;

    // Items that get a demister of their own when attached.
    private static readonly HashSet<int> AddedWeapons =
    [
        "KnifeSkollAndHati".GetStableHashCode(), "FW_KnifeSkollAndHati".GetStableHashCode(),
        "SP_KnifeSkollAndHati".GetStableHashCode(), "BattleaxeSkullSplittur".GetStableHashCode(),
        "StaffFireball".GetStableHashCode(), "StaffIceShards".GetStableHashCode(),
        "StaffShield".GetStableHashCode(), "StaffSkeleton".GetStableHashCode(),
        "GrapplingHook".GetStableHashCode()
    ];

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("digitalroot.betterwisps", out var better)) return;
        var textured = better.Instance.Config;
        if (!textured.TryGetEntry("General", "Base Range", out baseRange) ||
            !textured.TryGetEntry("General", "Increased Range Per Level", out rangePerLevel))
            throw new System.InvalidOperationException("Better Wisps' range settings changed.");

        harmony.Patch(AccessTools.Method(typeof(VisEquipment), "AttachItem"), null,
            new HarmonyMethod(typeof(WeaponMistRange), nameof(SetRange)));
        // Its own OnEnable resets the force field it has just been told about, putting the vanilla
        // range back whenever the weapon is not read against the configuration table.
        harmony.Patch(AccessTools.Method(typeof(Demister), "OnEnable"), null,
            new HarmonyMethod(typeof(WeaponMistRange), nameof(KeepRange)) { priority = 200 });
    }

    /// <summary>
    /// Stores the range recorded for each demister; weak keys drop entries whose objects are gone,
    /// and the box wraps the float as the reference type the table requires.
    /// </summary>
    private static readonly ConditionalWeakTable<Demister, StrongBox<float>> Ranges = new();

    /// <summary>
    /// Sets the range of every demister on an attached item from Better Wisps' settings and the item's quality.
    /// </summary>
    private static void SetRange(UnityEngine.GameObject? __result, int itemHash, bool enableEquipEffects, int quality)
    {
        if (!__result || !enableEquipEffects) return;
        // A listed item without a demister gets a copy of the one on SwordMistwalker, which is
        // found even if inactive, parented with local placement.
        if (AddedWeapons.Contains(itemHash) && !__result.GetComponentInChildren<Demister>())
        {
            var fresh = ObjectDB.instance.GetItemPrefab("SwordMistwalker")
                .GetComponentInChildren<Demister>(true);
            UnityEngine.Object.Instantiate(fresh.gameObject, __result.transform, false);
        }
        // E.g. base 10 with 2.5 per level at quality 3 gives 15; quality 0 or 1 gives the base.
        var range = baseRange!.Value + rangePerLevel!.Value * (System.Math.Max(1, quality) - 1);
        foreach (var demister in __result.GetComponentsInChildren<Demister>())
        {
            var field = demister.m_forceField ? demister.m_forceField
                : demister.GetComponent<UnityEngine.ParticleSystemForceField>();
            if (!field) continue;
            field.endRange = range;
            // Removes the entry first because ConditionalWeakTable.Add throws on an existing key,
            // and a re-attach must update the range.
            Ranges.Remove(demister);
            Ranges.Add(demister, new StrongBox<float>(range));
        }
    }

    private static void KeepRange(Demister __instance)
    {
        // Only demisters that SetRange has recorded are touched; others keep the game's range.
        if (Ranges.TryGetValue(__instance, out var range) && __instance.m_forceField)
            __instance.m_forceField.endRange = range.Value;
    }
}
