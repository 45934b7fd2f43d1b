/*
 * Keeps smelters from accepting or working ores whose output metal is gated by a world key not yet
 * set, and tells the player why. Locked maps a conversion's output to a configured key and a
 * cached reason, and IsItemAllowed, OnAddOre and both queue reads in UpdateSmelter all go through
 * it. When ore is added from the whole inventory, the prefix hides locked conversions and carries
 * a reason to Player.Message, and the finalizer restores the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class SmeltingProgression
{
    private static readonly Dictionary<string, (ConfigEntry<string> World, string Metal)> Locks = new()
    {
        ["FlametalNew"] = (Plugin.FlametalWorldKey, "Flametal"),
        ["Gold"] = (Plugin.BloodgoldWorldKey, "Bloodgold"),
    };

    private static readonly Dictionary<(string Metal, string Key), string> Reasons = [];
    private static readonly Func<Smelter, string> QueuedOre = AccessTools
        .MethodDelegate<Func<Smelter, string>>(AccessTools.Method(typeof(Smelter), nameof(Smelter.GetQueuedOre)));
    /// <summary>
    /// Non-null only between the AddOre prefix and its finalizer.
    /// </summary>
    private static string? carriedReason;

    private static string Reason(string metal, string key)
    {
        if (Reasons.TryGetValue((metal, key), out string? reason))
        {
            return reason;
        }

        // Names the boss after the first loaded Character whose defeat sets this key; with no
        // scene or no match, the generic text is used.
        Character? character = ZNetScene.instance?.m_prefabs
            .Select(prefab => prefab ? prefab.GetComponent<Character>() : null)
            .FirstOrDefault(character => character && character.m_defeatSetGlobalKey == key);
        // Example: Reason("Bloodgold", key) with no matching creature gives "Bloodgold can't be
        // smelted yet".
        reason = character
            ? metal + " requires defeating " + Localization.instance.Localize(character.m_name)
            : metal + " can't be smelted yet";
        // Prefab objects are destroyed when a game session unloads; never pin their names past that.
        if (ZNetScene.instance)
        {
            Reasons[(metal, key)] = reason;
        }

        return reason;
    }

    /// <summary>
    /// A conversion without a source item matches any ore, and the first match wins.
    /// </summary>
    private static Smelter.ItemConversion? Conversion(Smelter smelter, string ore) =>
        smelter.m_conversion.FirstOrDefault(conversion =>
            conversion.m_from == null || GameFields.PrefabName(conversion.m_from.gameObject) == ore);

    private static string? Locked(Smelter.ItemConversion? conversion)
    {
        ZoneSystem? zones = ZoneSystem.instance;
        // Nothing is locked when the option is off, the conversion, its output or ZoneSystem is
        // missing, or the output prefab has no entry in Locks.
        if (!Plugin.SmeltingRequiresBosses.Value || conversion?.m_to == null || !zones ||
            !Locks.TryGetValue(GameFields.PrefabName(conversion.m_to.gameObject), out var gate))
        {
            return null;
        }

        string key = gate.World.Value.Trim();
        // A blank or whitespace key disables the gate; otherwise the metal stays locked until that
        // global key is set.
        return key.Length > 0 && !zones.GetGlobalKey(key) ? Reason(gate.Metal, key) : null;
    }

    internal static string? Locked(Smelter smelter, string ore) => Locked(Conversion(smelter, ore));

    private static string ProcessableOre(Smelter smelter)
    {
        string ore = QueuedOre(smelter);
        // A locked ore comes back as the same empty string as an empty queue, so it stays queued
        // but is not processed.
        return ore.Length <= 0 || !Plugin.SmeltingRequiresBosses.Value || Locked(smelter, ore) == null ? ore : "";
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> PauseLocked(IEnumerable<CodeInstruction> instructions)
    {
        var queued = AccessTools.Method(typeof(Smelter), nameof(Smelter.GetQueuedOre));
        var codes = instructions.ToList();
        var reads = codes.Where(instruction => instruction.Calls(queued)).ToList();
        // Any other count throws rather than leaving the method half patched.
        if (reads.Count != 2)
        {
            throw new InvalidOperationException("Valheim's smelter update changed; expected two queue reads.");
        }

        foreach (var read in reads)
        {
            read.opcode = System.Reflection.Emit.OpCodes.Call;
            read.operand = AccessTools.Method(typeof(SmeltingProgression), nameof(ProcessableOre));
        }

        return codes;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
    [HarmonyPostfix]
    private static void Idle(Smelter __instance, ref bool __result)
    {
        if (__result && __instance.m_maxOre != 0 && ProcessableOre(__instance).Length == 0)
        {
            __result = false;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsItemAllowed), [typeof(string)])]
    [HarmonyPostfix]
    private static void Refuse(Smelter __instance, string itemName, ref bool __result)
    {
        if (__result && Locked(__instance, itemName) != null)
        {
            __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    [HarmonyPrefix]
    private static void ExplainNothingAdded(ref string msg)
    {
        // Only the generic nothing-processable message is replaced, and only while a hidden locked
        // ore that the player carries has set a reason.
        if (carriedReason != null && msg == "$msg_noprocessableitems")
        {
            msg = carriedReason;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    private static class AddOre
    {
        [HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out List<Smelter.ItemConversion>? __state)
        {
            __state = null;
            if (item != null)
            {
                // A single item is checked by its drop prefab name and, if locked, refused with a
                // centred message.
                string? reason = item.m_dropPrefab ? Locked(__instance, item.m_dropPrefab.name) : null;
                if (reason == null)
                {
                    return true;
                }

                user.Message(MessageHud.MessageType.Center, reason);
                return false;
            }

            // Without a single item, hide the locked conversions while Valheim scans the inventory,
            // then restore the table afterwards.
            List<Smelter.ItemConversion> hidden = __instance.m_conversion.Where(conversion => Locked(conversion) != null).ToList();
            if (hidden.Count == 0)
            {
                return true;
            }

            // The original list goes to __state for the finalizer, and a new filtered list is
            // assigned, so the original stays intact.
            __state = __instance.m_conversion;
            __instance.m_conversion = __state.Except(hidden).ToList();
            // Null when the player carries none of the hidden ores, so the generic message stays.
            carriedReason = hidden
                .Where(conversion => conversion.m_from && user.GetInventory().HaveItem(conversion.m_from.m_itemData.m_shared.m_name))
                .Select(Locked)
                .FirstOrDefault();
            return true;
        }

        /// <summary>
        /// Runs even if the original throws, so the table is always restored and the reason
        /// cleared; returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception? Finalizer(Smelter __instance, List<Smelter.ItemConversion>? __state, Exception? __exception)
        {
            if (__state != null)
            {
                __instance.m_conversion = __state;
            }

            carriedReason = null;
            return __exception;
        }
    }
}
