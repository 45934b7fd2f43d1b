/*
 * Holds back smelting of the listed outputs until the matching boss global key is set, when the
 * config option is on. Locked ore is hidden from the smelter's update and from its activity check
 * by reporting an empty queue. It is refused when added directly. It is also filtered out of the
 * add-from-inventory search, and that search's empty-result message is replaced by the lock
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class SmeltingProgression
{
    /// <summary>
    /// Keyed by the output prefab's name. Each value pairs the global key that unlocks the output
    /// with the message shown while it is locked.
    /// </summary>
    private static readonly Dictionary<string, (string Key, string Reason)> Locks = new()
    {
        ["FlametalNew"] = ("defeated_goblinking", "Flametal requires defeating Yagluth"),
        ["Gold"] = ("defeated_queen", "Bloodgold requires defeating the Queen"),
    };
    private static readonly Func<Smelter, string> QueuedOre =
        AccessTools.MethodDelegate<Func<Smelter, string>>(
            AccessTools.Method(typeof(Smelter), nameof(Smelter.GetQueuedOre)));
    private static readonly Func<Smelter, string, Smelter.ItemConversion> Conversion =
        AccessTools.MethodDelegate<Func<Smelter, string, Smelter.ItemConversion>>(
            AccessTools.Method(typeof(Smelter), "GetItemConversion"));
    private static string carriedReason;

    private static string Locked(Smelter.ItemConversion conversion)
    {
        // Returns the reason, or null in any of these cases: the option is off, the output is
        // missing, no ZoneSystem exists, the output isn't listed, or its key is already set.
        if (!Plugin.SmeltingRequiresBosses.Value || conversion?.m_to == null || !ZoneSystem.instance) return null;
        if (!Locks.TryGetValue(conversion.m_to.gameObject.name, out var lockInfo) ||
            ZoneSystem.instance.GetGlobalKey(lockInfo.Key)) return null;
        return lockInfo.Reason;
    }

    private static string Locked(Smelter smelter, string ore) => Locked(Conversion(smelter, ore));

    private static string ProcessableOre(Smelter smelter)
    {
        var ore = QueuedOre(smelter);
        // Reporting a locked queued ore as an empty string makes the smelter act as if nothing
        // were queued. For example, a queue holding Flametal ore before the Yagluth key reads as
        // "".
        return ore.Length > 0 && Locked(smelter, ore) != null ? "" : ore;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> PauseLocked(IEnumerable<CodeInstruction> instructions)
    {
        var queued = AccessTools.Method(typeof(Smelter), nameof(Smelter.GetQueuedOre));
        var source = instructions.ToList();
        var calls = source.Where(instruction => instruction.Calls(queued)).ToList();
        // Both reads must go through the filter. Any other count throws instead of leaving a
        // partial patch.
        if (calls.Count != 2) throw new InvalidOperationException("Valheim's smelter update changed; expected two queue reads.");
        foreach (var call in calls)
        {
            call.opcode = OpCodes.Call;
            call.operand = AccessTools.Method(typeof(SmeltingProgression), nameof(ProcessableOre));
        }
        return source;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
    [HarmonyPostfix]
    private static void Idle(Smelter __instance, ref bool __result)
    {
        // Only smelters that take ore are affected. Such a smelter with only locked ore queued
        // reports that it is idle.
        if (__result && __instance.m_maxOre != 0 && ProcessableOre(__instance) == "") __result = false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsItemAllowed), typeof(string))]
    [HarmonyPostfix]
    private static void Refuse(Smelter __instance, string itemName, ref bool __result)
    {
        if (__result && Locked(__instance, itemName) != null) __result = false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    private static class AddOre
    {
        /// <summary>
        /// Runs before other prefixes. A specific locked item is refused with a centred message.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out List<Smelter.ItemConversion> __state)
        {
            __state = null;
            if (item != null)
            {
                var requested = item.m_dropPrefab ? Locked(__instance, item.m_dropPrefab.name) : null;
                if (requested is null) return true;
                user.Message(MessageHud.MessageType.Center, requested, 0, null);
                return false;
            }
            // With no item, OnAddOre searches the inventory. Locked conversions are removed for
            // that search, and the original list is saved in __state for the finalizer.
            var locked = __instance.m_conversion.Where(conversion => Locked(conversion) != null).ToList();
            if (locked.Count == 0) return true;
            __state = __instance.m_conversion;
            __instance.m_conversion = __state.Except(locked).ToList();
            // Keeps the reason for the first locked input the user carries, so that
            // ExplainNothingAdded can show it instead of the generic message.
            carriedReason = locked.Where(conversion =>
                    (bool)conversion.m_from && user.GetInventory().HaveItem(conversion.m_from.m_itemData.m_shared.m_name))
                .Select(Locked).FirstOrDefault();
            return true;
        }

        private static Exception Finalizer(Smelter __instance, List<Smelter.ItemConversion> __state, Exception __exception)
        {
            // Runs even when OnAddOre throws, restoring the list and clearing the reason before
            // the exception propagates.
            if (__state != null) __instance.m_conversion = __state;
            carriedReason = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    [HarmonyPrefix]
    private static void ExplainNothingAdded(ref string msg)
    {
        if (carriedReason != null && msg == "$msg_noprocessableitems") msg = carriedReason;
    }
}
