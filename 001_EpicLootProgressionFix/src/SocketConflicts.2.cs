/*
 * Refuses socket gems whose effect and an effect already on the equipment exclude each other, and
 * picks which existing gems must come out when they clash. Excludes judges one pair, and Conflict
 * returns the first clashing effect in a list. Fits, Returns and ReplacementConflict build that
 * list from the rolled effects, narrowed by RolledBeside, plus socketed effects. The two postfixes
 * only ever turn an allowed CanSocket or CanCoexist into a refusal, with a reason from Describe;
 * they never turn a refusal into an allowance.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Exclusive effect types apply to sockets: a gem is refused when its effect
// and an effect already on the equipment exclude each other, in either
// direction.
[HarmonyPatch(typeof(ShardSocketManager))]
internal static class SocketConflicts
{
    /// <summary>
    /// A type never excludes itself, and a type with no definition excludes nothing. Example: if A
    /// lists B as exclusive but B lists nothing, Excludes(B, A) is still true.
    /// </summary>
    private static bool Excludes(string effect, string other)
    {
        // The exclusion is checked in both directions.
        return effect != other
            && MagicItemEffectDefinitions.TryGet(effect, out MagicItemEffectDefinition d)
            && MagicItemEffectDefinitions.TryGet(other, out MagicItemEffectDefinition p)
            && ((d.Requirements?.ExclusiveEffectTypes?.Contains(other) == true)
                || (p.Requirements?.ExclusiveEffectTypes?.Contains(effect) == true));
    }

    internal static MagicItemEffect? Conflict(
        string effectType, IEnumerable<MagicItemEffect> retained)
    {
        // Null entries are skipped. Null comes back when nothing clashes, and callers treat that
        // as allowed.
        return retained.FirstOrDefault(effect =>
            effect != null && Excludes(effectType, effect.EffectType));
    }

    // The rolled effects a socketed effect would coexist with. An
    // Indestructible gem does not count ModifyDurability against itself.
    internal static IEnumerable<MagicItemEffect> RolledBeside(
        MagicItem magic, string socketedType)
    {
        return magic.Effects.Where(effect =>
            socketedType != MagicEffectType.Indestructible
            || effect.EffectType != MagicEffectType.ModifyDurability);
    }

    internal static string Describe(MagicItemEffect conflict, ItemRarity rarity)
    {
        var text = new System.Text.StringBuilder("$mod_epicloot_socket_conflict: ");
        string v = MagicItem.GetEffectText(conflict, rarity);
        text.Append(v);
        return text.ToString();
    }

    // The rolled effects without the replaced one, plus the socketed
    // shardstone effects.
    internal static MagicItemEffect? ReplacementConflict(
        string candidate, MagicItem magic, int replacedIndex)
    {
        // Only Shardstone sockets count here, and a ModifyDurability candidate ignores an
        // Indestructible shardstone, mirroring RolledBeside. Example: rolled [A, B, C] with
        // replacedIndex 1 checks the candidate against A, C and those shardstone effects.
        return Conflict(candidate,
            magic.Effects.Where((effect, index) => index != replacedIndex)
                .Concat(magic.Sockets
                    .Where(socket => socket?.Effect != null
                        && socket.ShardType == ShardType.Shardstone
                        && (candidate != MagicEffectType.ModifyDurability
                            || socket.Effect.EffectType != MagicEffectType.Indestructible))
                    .Select(socket => socket.Effect)));
    }

    // The sockets that must be returned to the inventory so that only
    // compatible, non-conflicting gems stay. Shardstones are checked first,
    // then the rest, each against the rolled effects and the gems kept so far.
    internal static List<SocketedEffect> Returns(ItemDrop.ItemData item, MagicItem magic)
    {
        var retained = new List<MagicItemEffect>();
        var returned = new List<SocketedEffect>();
        // OrderBy is stable and false sorts first, so shardstones keep their order ahead of the
        // rest. Of two clashing gems, the earlier one is kept.
        foreach (SocketedEffect socket in magic.Sockets
            .Where(socket => socket != null)
            .OrderBy(socket => socket.ShardType != ShardType.Shardstone))
        {
            // An incompatible socket is returned even when it has no effect. A compatible socket
            // without an effect is neither returned nor compared against.
            if (!RerollShardstones.Compatible(item, magic, socket)
                || (socket.Effect != null
                    && Conflict(socket.Effect.EffectType,
                        RolledBeside(magic, socket.Effect.EffectType)
                            .Concat(retained)) != null))
            {
                returned.Add(socket);
            }
            else if (socket.Effect != null)
            {
                retained.Add(socket.Effect);
            }
        }

        return returned;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(ShardSocketManager.CanSocket))]
    private static void Insert(ItemDrop.ItemData equipment, ItemDrop.ItemData input,
        ref string reason, ref bool __result)
    {
        if (__result)
        {
            // Compares against every socketed effect already on the equipment, whether it is a
            // shardstone or not.
            __result = Fits(equipment, input,
                equipment.GetMagicItem().Sockets
                    .Where(socket => socket?.Effect != null)
                    .Select(socket => socket.Effect),
                ref reason);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(ShardSocketManager.CanCoexist))]
    private static void Swap(ItemDrop.ItemData equipment, ItemDrop.ItemData input,
        IEnumerable<ItemDrop.ItemData> coResident, ref string reason, ref bool __result)
    {
        if (!__result)
        {
            return;
        }

        // Only the gems that stay beside the input count here, resolved from the co-resident items
        // instead of from the equipment's sockets.
        var retained = new List<MagicItemEffect>();
        foreach (ItemDrop.ItemData other in coResident)
        {
            if (ShardSocketManager.ResolveSocketedEffect(equipment, other,
                out MagicItemEffect otherEffect, out ShardType _, out ItemRarity _))
            {
                retained.Add(otherEffect);
            }
        }

        __result = Fits(equipment, input, retained, ref reason);
    }

    private static bool Fits(ItemDrop.ItemData equipment, ItemDrop.ItemData input,
        IEnumerable<MagicItemEffect> sockets, ref string reason)
    {
        MagicItem magic = equipment.GetMagicItem();
        if (!ShardSocketManager.ResolveSocketedEffect(equipment, input,
            out MagicItemEffect effect, out ShardType _, out ItemRarity _)
            || effect == null)
        {
            // An input that yields no effect cannot clash, so the original verdict stands.
            return true;
        }

        MagicItemEffect? conflict = Conflict(effect.EffectType,
            RolledBeside(magic, effect.EffectType).Concat(sockets));
        if (conflict == null)
        {
            return true;
        }
        // reason is overwritten only on refusal.
        reason = Describe(conflict, magic.Rarity);
        return false;
    }
}
