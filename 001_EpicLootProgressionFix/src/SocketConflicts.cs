/*
 * Refuses socketing a stone whose effect excludes, or is excluded by, an effect already on the
 * item, and decides which stones go back when effects clash. The CanSocket and CanCoexist
 * postfixes collect the socketed effects to compare and pass them to Fits, which also checks the
 * item's rolled effects through RolledBeside. ReplacementConflict and Returns apply the same
 * Conflict test when an effect is replaced and when stones are returned.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Effects explicitly declare their conflicts.
[HarmonyPatch(typeof(ShardSocketManager))]
internal static class SocketConflicts
{
    private const ShardType FixedShard = (ShardType)97;

    /// <summary>
    /// The test is symmetric, so a declaration on either side is enough, and an effect never
    /// excludes its own type.
    /// </summary>
    private static bool Excludes(string effect, string other) =>
        effect != other &&
        MagicItemEffectDefinitions.TryGet(effect, out var first) &&
        MagicItemEffectDefinitions.TryGet(other, out var second) &&
        (first.Requirements?.ExclusiveEffectTypes?.Contains(other) == true ||
         second.Requirements?.ExclusiveEffectTypes?.Contains(effect) == true);

    internal static MagicItemEffect? Conflict(string effectType, IEnumerable<MagicItemEffect> retained) =>
        retained.FirstOrDefault(effect => effect != null && Excludes(effectType, effect.EffectType));

    /// <summary>
    /// An Indestructible stone ignores rolled ModifyDurability effects, so that pair is never
    /// counted as a conflict.
    /// </summary>
    internal static IEnumerable<MagicItemEffect> RolledBeside(MagicItem magic, string socketedType) =>
        magic.Effects.Where(effect =>
            socketedType != MagicEffectType.Indestructible || effect.EffectType != MagicEffectType.ModifyDurability);

    internal static string Describe(MagicItemEffect conflict, ItemRarity rarity) =>
        "$mod_epicloot_socket_conflict: " + MagicItem.GetEffectText(conflict, rarity);

    // The replaced effect is not occupied during the scan, so exclude only that fixed slot.
    internal static MagicItemEffect? ReplacementConflict(string candidate, MagicItem magic, int replacedIndex)
    {
        // Example: with effects A, B and C and replacedIndex 1, the candidate is checked against
        // A, C and the FixedShard socket effects; a ModifyDurability candidate skips an
        // Indestructible socket.
        IEnumerable<MagicItemEffect> retained = magic.Effects
            .Where((_, index) => index != replacedIndex)
            .Concat(magic.Sockets
                .Where(socket => socket?.Effect != null && socket.ShardType == FixedShard &&
                                 (candidate != MagicEffectType.ModifyDurability || socket.Effect.EffectType != MagicEffectType.Indestructible))
                .Select(socket => socket.Effect));
        return Conflict(candidate, retained);
    }

    internal static List<SocketedEffect> Returns(ItemDrop.ItemData item, MagicItem magic)
    {
        var kept = new List<MagicItemEffect>();
        var returned = new List<SocketedEffect>();
        // FixedShard sockets sort first because false orders before true, so they claim places in
        // kept before other stones are checked.
        foreach (SocketedEffect socket in magic.Sockets.Where(socket => socket != null)
                     .OrderBy(socket => socket.ShardType != FixedShard))
        {
            // Example: if sockets X and Y exclude each other, X is kept, and Y, checked against
            // kept, is returned.
            if (!RerollShardstones.Compatible(item, magic, socket) ||
                (socket.Effect != null && Conflict(socket.Effect.EffectType, RolledBeside(magic, socket.Effect.EffectType).Concat(kept)) != null))
            {
                returned.Add(socket);
            }
            else if (socket.Effect != null)
            {
                kept.Add(socket.Effect);
            }
        }

        return returned;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(ShardSocketManager.CanSocket))]
    private static void Insert(ItemDrop.ItemData equipment, ItemDrop.ItemData input, ref string? reason, ref bool __result)
    {
        if (__result)
        {
            __result = Fits(equipment, input, equipment.GetMagicItem().Sockets
                .Where(socket => socket?.Effect != null).Select(socket => socket.Effect), ref reason);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(ShardSocketManager.CanCoexist))]
    private static void Swap(ItemDrop.ItemData equipment, ItemDrop.ItemData input, IEnumerable<ItemDrop.ItemData> coResident, ref string? reason, ref bool __result)
    {
        if (!__result)
        {
            return;
        }

        // Compares against the effects the co-resident stones would give rather than against the
        // item's current sockets.
        var sockets = new List<MagicItemEffect>();
        foreach (ItemDrop.ItemData socket in coResident)
        {
            if (ShardSocketManager.ResolveSocketedEffect(equipment, socket, out var effect, out _, out _))
            {
                sockets.Add(effect);
            }
        }

        __result = Fits(equipment, input, sockets, ref reason);
    }

    private static bool Fits(ItemDrop.ItemData equipment, ItemDrop.ItemData input, IEnumerable<MagicItemEffect> sockets, ref string? reason)
    {
        MagicItem magic = equipment.GetMagicItem();
        // A stone that resolves to no effect is allowed.
        if (!ShardSocketManager.ResolveSocketedEffect(equipment, input, out MagicItemEffect? candidate,
                out _, out _) || candidate == null)
        {
            return true;
        }

        // While CheckingOccupants is set, the DeadReason check is skipped; otherwise an effect it
        // rejects is refused with its Refusal text before any conflict check.
        if (!EnchantmentApplicability.CheckingOccupants)
        {
            string? dead = EnchantmentApplicability.DeadReason(equipment, magic, candidate.EffectType);
            if (dead != null)
            {
                reason = EnchantmentApplicability.Refusal(equipment, dead);
                return false;
            }
        }

        MagicItemEffect? conflict = Conflict(candidate.EffectType, RolledBeside(magic, candidate.EffectType).Concat(sockets));
        if (conflict == null)
        {
            return true;
        }

        // Only the first conflicting effect is reported, worded for the item's rarity.
        reason = Describe(conflict, magic.Rarity);
        return false;
    }
}
