/*
 * Lets dropped items expire after a configurable time. The transpiler puts Seconds() in place of
 * the 3600 s constant in ItemDrop.TimedDestruction and throws if any expected removal call is
 * gone. On clients, UnownedExpiry's SlowUpdate postfix claims expired unowned items, runs
 * TimedDestruction on them, then releases ownership if they survive. HeldLootBeam disables the
 * Epic Loot beam of an item that is already expired when its beam starts; Show re-enables it once
 * that item is kept or processed.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
internal static class DroppedItemLifetime
{
    internal const double NativeSeconds = 3600d;

    /// <summary>
    /// Configured hours times 3600; for example, 0.5 h gives 1800 s.
    /// </summary>
    internal static double Seconds() => Plugin.DroppedItemLifetimeHours.Value * NativeSeconds;

    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions
    )
    {
        System.Collections.Generic.List<CodeInstruction> code = Transpilers.CallInstead(
            instructions,
            instruction => instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R8
                && Equals(instruction.operand, NativeSeconds),
            AccessTools.Method(typeof(DroppedItemLifetime), nameof(Seconds)),
            1,
            "Valheim's dropped item lifetime changed; expected one 3600 s limit."
        );

        System.Reflection.MethodInfo[] removalCalls =
        {
            AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned"),
            AccessTools.Method(typeof(ItemDrop), "IsInsideBase"),
            AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange), new[] { typeof(Vector3), typeof(float) }),
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.InTar)),
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.IsPiece)),
            AccessTools.Method(typeof(ZNetView), nameof(ZNetView.Destroy), Type.EmptyTypes)
        };
        // A failed method lookup, or a call missing from the rewritten body, throws and fails the
        // patch.
        if (removalCalls.Any(method => method == null || !code.Any(instruction => instruction.Calls(method))))
            throw new InvalidOperationException("Valheim's dropped item removal changed.");

        return code;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SlowUpdate))]
internal static class UnownedExpiry
{
    private static readonly Func<ItemDrop, double> Age = AccessTools.MethodDelegate<Func<ItemDrop, double>>(
        AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned")
    );

    private static readonly Func<ItemDrop, bool> InsideBase = AccessTools.MethodDelegate<Func<ItemDrop, bool>>(
        AccessTools.Method(typeof(ItemDrop), "IsInsideBase")
    );

    private static readonly Action<ItemDrop> TimedDestruction = AccessTools.MethodDelegate<Action<ItemDrop>>(
        AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))
    );

    private static readonly System.Collections.Generic.Dictionary<Vector2s, System.Collections.Generic.KeyValuePair<bool, float>> readyZones = new();

    /// <summary>
    /// Requires a valid view, m_autoDestroy, no owner and an age of at least Seconds(); owned items
    /// never qualify here.
    /// </summary>
    internal static bool Expired(ItemDrop item, ZNetView view) =>
        view && view.IsValid()
        && item.m_autoDestroy
        && !view.GetZDO().HasOwner()
        && Age(item) >= DroppedItemLifetime.Seconds();

    private static void Postfix(ItemDrop __instance, ZNetView ___m_nview)
    {
        ZNetView view = ___m_nview;
        if (ZNet.instance.IsDedicated())
            return;
        if (!Expired(__instance, view))
        {
            HeldLootBeam.Show(__instance);
            return;
        }

        Vector3 position = __instance.transform.position;
        // These are the calls the transpiler requires in TimedDestruction: inside a base, a player
        // within 25 units, in tar, or a piece. Such items stay and get their beam back.
        if (InsideBase(__instance) || Player.IsPlayerInRange(position, 25f)
            || __instance.InTar() || __instance.IsPiece())
        {
            HeldLootBeam.Show(__instance);
            return;
        }
        // Without a ready area the item waits for a later SlowUpdate, and its beam stays held.
        if (!AreaReady(position))
            return;

        // Ownership is taken for the call and then set back to 0, so a surviving item returns to
        // the unowned state that Expired looks for.
        view.ClaimOwnership();
        TimedDestruction(__instance);
        // Stops once the view is no longer valid, as after the item is destroyed.
        if (!view.IsValid())
            return;

        view.GetZDO().SetOwner(0L);
        HeldLootBeam.Show(__instance);
    }

    private static bool AreaReady(Vector3 position)
    {
        Vector2s zone = ZoneSystem.GetZone(position);
        // Each zone's IsAreaReady result is reused for 1 s; a query at time 10 serves answers
        // until time 11.
        if (readyZones.TryGetValue(zone, out System.Collections.Generic.KeyValuePair<bool, float> cached)
            && Time.time < cached.Value)
            return cached.Key;
        // More than 64 cached zones clears the whole cache rather than single entries.
        if (readyZones.Count > 64)
            readyZones.Clear();

        bool ready = ZNetScene.instance.IsAreaReady(position);
        readyZones[zone] = new System.Collections.Generic.KeyValuePair<bool, float>(ready, Time.time + 1f);
        return ready;
    }
}

[HarmonyPatch(typeof(EpicLoot.LootBeams.LootBeam), nameof(EpicLoot.LootBeams.LootBeam.Start))]
internal static class HeldLootBeam
{
    private static readonly System.Collections.Generic.HashSet<EpicLoot.LootBeams.LootBeam> held = new();

    private static void Postfix(EpicLoot.LootBeams.LootBeam __instance)
    {
        if (ZNet.instance == null || ZNet.instance.IsDedicated())
            return;

        ItemDrop item = __instance.GetComponent<ItemDrop>();
        if (!item || !UnownedExpiry.Expired(item, item.GetComponent<ZNetView>()))
            return;
        // At 64 or more entries, beams that Unity has destroyed are purged, so the set does not
        // keep dead references.
        if (held.Count >= 64)
            held.RemoveWhere(beam => !beam);
        held.Add(__instance);
        __instance.enabled = false;
    }

    internal static void Show(ItemDrop item)
    {
        // Fast path: most SlowUpdate calls find nothing held and skip GetComponent.
        if (held.Count == 0)
            return;
        EpicLoot.LootBeams.LootBeam beam = item.GetComponent<EpicLoot.LootBeams.LootBeam>();
        if (beam && held.Remove(beam))
            beam.enabled = true;
    }
}
