/*
 * Stops Lucky Loot from multiplying boss drops, and lets a configured list of nearby players turn
 * off its chance when a BlobElite dies. A transpiler reroutes the multiplier call inside Lucky
 * Loot's GenerateDropList postfix through EffectiveMultiplier, which returns 1 for bosses. For
 * BlobElite, a flag set around GenerateDropList makes BestNearbyValue return 0 while a listed
 * player is within the loot bonus radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// 0.10.11 otherwise doubles boss drops after rolling Clover twice:
// static-luck proc, then the kit chance.
[HarmonyPatch(typeof(LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch),
    nameof(LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch.Postfix))]
internal static class BossLuckyLoot
{
    private static readonly MethodInfo NativeMultiplier =
        AccessTools.Method(typeof(LuckyLoot), nameof(LuckyLoot.Multiplier));
    private static readonly Func<float, int> Multiplier =
        AccessTools.MethodDelegate<Func<float, int>>(NativeMultiplier);

    internal static bool IsBoss(CharacterDrop source)
    {
        // Looks up the spawnable prefab by the character's clean name and asks that prefab's
        // Character whether it is a boss; any missing step gives false.
        var character = source
            ? source.GetComponent<Character>() : null;
        var prefab = character
            ? ZNetScene.instance.GetPrefab(
                EpicLoot.EpicLoot.GetCharacterCleanName(character))?
                .GetComponent<Character>() : null;
        return prefab && prefab.IsBoss();
    }

    private static int EffectiveMultiplier(float value, CharacterDrop source) =>
        IsBoss(source) ? 1 : Multiplier(value);

    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            // Ldarg_0 loads the patched postfix's first argument after the float already on the
            // stack, which matches EffectiveMultiplier's parameters: float, then CharacterDrop.
            if (instruction.Calls(NativeMultiplier))
            {
                // Upstream places the boss-table Object wrapper before
                // the Multiplier call.  Prepend a self argument without
                // disturbing that wrapper or its branch targets.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                instruction.operand = AccessTools.Method(
                    typeof(BossLuckyLoot), nameof(EffectiveMultiplier));
                replaced++;
            }
            yield return instruction;
        }
        // Runs only after every instruction has been yielded. Any count other than one throws, and
        // Harmony abandons the patch.
        if (replaced != 1)
            throw new InvalidOperationException(
                "Lucky Loot's proc changed; expected one multiplier calculation.");
    }
}

// 0.10.11 restores a chance-based value already rejected by its proc.
// Exclusions name local players, while ListedNearby returns no stale names.
internal static class OozerLuckyLoot
{
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class Death
    {
        /// <summary>
        /// The static flag is shared with NearbyChance, so only the BestNearbyValue calls made
        /// during this drop generation see it.
        /// </summary>
        static void Prefix(CharacterDrop __instance) =>
            dyingOozer = Utils.GetPrefabName(__instance.gameObject) == "BlobElite";

        /// <summary>
        /// Clears the flag even when generation throws.
        /// </summary>
        static void Finalizer() => dyingOozer = false;
    }

    [HarmonyPatch(typeof(LuckyLoot), nameof(LuckyLoot.BestNearbyValue))]
    private static class NearbyChance
    {
        private static bool Prefix(Vector3 position, ref float __result)
        {
            // Returning false skips the original and keeps the forced zero.
            if (!dyingOozer || !ListedNearby(position)) return true;
            __result = 0f;
            return false;
        }
    }

    private static bool dyingOozer;

    private static bool ListedNearby(Vector3 position)
    {
        // Names are comma-separated, trimmed, with blanks dropped, so "A, ,B" gives A and B. An
        // empty list matches nobody.
        var names = Plugin.OozerLuckyLootExclusions.Value.Split(',')
            .Select(entry => entry.Trim()).Where(entry => entry.Length > 0)
            .ToList();
        if (names.Count == 0) return false;
        var players = new List<Player>();
        Player.GetPlayersInRange(position, Plugin.LootBonusRadius.Value,
            players);
        // Names are compared ignoring case.
        return players.Any(player =>
            names.Contains(player.GetPlayerName(),
                StringComparer.OrdinalIgnoreCase));
    }
}
