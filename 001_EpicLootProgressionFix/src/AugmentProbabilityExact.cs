/*
 * Computes exact big-integer numerators for how likely each pool member is to appear among a
 * number of augment choices drawn by ticket. Each choice draws from 2^23 tickets split by weight.
 * A draw of an already held non-removable member is retried up to five times, and removable
 * members leave the pool once drawn. Calculate walks the choice slots with a dictionary from
 * held-member bitmask to probability mass. When nothing is removable it uses FixedPool instead,
 * which tracks only how many members of each equal-ticket group are held. Every slot multiplies
 * the shared denominator by 2^138, whose exponent is returned as Work, and Round turns a numerator
 * into basis points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace EpicLootProgressionFix;

internal static class AugmentProbabilityExact
{
    /// <summary>
    /// Each draw uses 2^Width tickets; one slot's outcomes share the denominator
    /// 2^(Width·(Rounds+1)) = 2^138, the literal used below.
    /// </summary>
    private const int Width = 23;
    private const int Rounds = 5;

    internal static (BigInteger[] Masses, int Work) Calculate(
        float[] weights,
        bool[] removable,
        int choices,
        CancellationToken cancellation = default)
    {
        // With nothing removable, ticket counts never change, so the grouped count-based walk is
        // used.
        if (!removable.Any(value => value)) return FixedPool(weights, choices, cancellation);
        int pool = weights.Length;
        int work = 0;
        // A slot beyond the pool size can add no new member, so such slots are dropped.
        choices = Math.Min(choices, pool);
        BigInteger[] masses = new BigInteger[pool];
        BigInteger[] members = new BigInteger[pool];
        BigInteger removableMask = 0;
        for (int member = 0; member < pool; member++)
        {
            members[member] = BigInteger.One << member;
            if (removable[member]) removableMask |= members[member];
        }

        // Ticket tables depend only on which removable members are gone, so they are cached by
        // that mask.
        Dictionary<BigInteger, int[]> transitions = new();
        int[] Tickets(BigInteger removed)
        {
            if (transitions.TryGetValue(removed, out int[] known)) return known;
            int[] computed = CountTickets(weights, removed);
            return transitions[removed] = computed;
        }

        Dictionary<BigInteger, BigInteger> current = new() { [0] = BigInteger.One };
        for (int slot = 0; slot < choices && current.Count > 0; slot++)
        {
            cancellation.ThrowIfCancellationRequested();
            work += 138;
            // Rescales the earlier slots' masses to the new shared denominator before this slot
            // adds its terms.
            for (int member = 0; member < pool; member++) masses[member] <<= 138;
            Dictionary<BigInteger, BigInteger> next = new();
            void Add(BigInteger state, BigInteger mass)
            {
                if (mass.IsZero) return;
                next.TryGetValue(state, out BigInteger previous);
                next[state] = previous + mass;
            }
            int processed = 0;
            foreach (KeyValuePair<BigInteger, BigInteger> state in current)
            {
                if (processed++ % 128 == 0) cancellation.ThrowIfCancellationRequested();
                BigInteger removed = state.Key & removableMask;
                int removedCount = 0;
                // Counts the set bits by clearing the lowest one on each pass.
                for (BigInteger left = removed; !left.IsZero; left &= left - 1) removedCount++;
                // States whose slot index has reached the number of members still in the pool are
                // not carried forward, and their mass goes nowhere.
                if (slot >= pool - removedCount) continue;
                int[] remaining = Tickets(removed);
                int ordinary = 0;
                for (int member = 0; member < pool; member++)
                    if (!removable[member] && (state.Key & members[member]) != 0) ordinary += remaining[member];
                // Tickets that give nothing new: held ordinary members plus the unassigned
                // remainder stored at index pool.
                BigInteger visible = ordinary + remaining[pool];
                BigInteger hiddenPoints = 1;
                for (int round = 1; round < Rounds; round++)
                    hiddenPoints = hiddenPoints * visible + (BigInteger.One << Width * round);
                // Over 2^138, certain times a member's t tickets is its chance: a direct
                // first-draw hit, term 2^115·t, plus a first draw on a held ordinary member
                // followed by j misses and then the hit. Example: with nothing held, ordinary is
                // 0, so the member gets t/2^23.
                BigInteger certain = state.Value * ((BigInteger.One << Width * Rounds) + ordinary * hiddenPoints);
                for (int member = 0; member < pool; member++)
                {
                    // Members with no tickets, or already held, gain nothing this slot.
                    if (remaining[member] == 0 || (state.Key & members[member]) != 0) continue;
                    BigInteger awarded = certain * remaining[member];
                    masses[member] += awarded;
                    // The mass moves to the state with this member held, whether it is ordinary or
                    // removable.
                    Add(state.Key | members[member], awarded);
                }
                // Mass that drew a held ordinary member and then missed all five retries stays in
                // the same state; mass whose first draw hit unassigned tickets is carried nowhere.
                Add(state.Key, state.Value * ordinary * BigInteger.Pow(visible, Rounds));
            }
            current = next;
        }
        return (masses, work);
    }

    private static int[] CountTickets(float[] weights, BigInteger removed)
    {
        // One entry per member plus a final entry for tickets that no member reaches.
        int[] tickets = new int[weights.Length + 1];
        double total = 0d;
        for (int member = 0; member < weights.Length; member++)
            if ((removed & BigInteger.One << member) == 0) total += weights[member];
        float totalWeight = (float)total;
        float cumulative = 0f;
        int previous = 0;
        for (int member = 0; member < weights.Length; member++)
        {
            if ((removed & BigInteger.One << member) != 0) continue;
            cumulative += weights[member];
            // A member's share is the number of tickets reached at its cumulative weight minus the
            // number reached at the previous member's; removed members keep 0.
            int reached = AugmentProbabilities.TicketsAtOrBelow(cumulative, totalWeight);
            tickets[member] = reached - previous;
            previous = reached;
        }
        tickets[weights.Length] = (1 << Width) - previous;
        return tickets;
    }

    private static (BigInteger[] Masses, int Work) FixedPool(
        float[] weights, int choices, CancellationToken cancellation)
    {
        choices = Math.Min(choices, weights.Length);
        int[] tickets = CountTickets(weights, 0);
        // Members with the same ticket count behave the same, so they are grouped by that count.
        int[] groupOf = new int[weights.Length];
        List<int> sizes = new(), groupTickets = new();
        Dictionary<int, int> groups = new();
        for (int member = 0; member < weights.Length; member++)
        {
            if (!groups.TryGetValue(tickets[member], out int group))
            {
                group = sizes.Count;
                groups.Add(tickets[member], group);
                sizes.Add(0);
                groupTickets.Add(tickets[member]);
            }
            groupOf[member] = group;
            sizes[group]++;
        }
        int width = 1;
        while (BigInteger.One << width <= choices) ++width;
        BigInteger digit = (BigInteger.One << width) - 1;
        // Adding unit[g] to a state increments group g's packed count.
        BigInteger[] unit = Enumerable.Range(0, sizes.Count).Select(group => BigInteger.One << width * group).ToArray();
        BigInteger[] hits = new BigInteger[sizes.Count];
        int[] present = new int[sizes.Count];
        int work = 0;
        Dictionary<BigInteger, BigInteger> current = new() { [0] = BigInteger.One };
        for (int slot = 0; slot < choices; slot++)
        {
            cancellation.ThrowIfCancellationRequested();
            work += 138;
            for (int group = 0; group < hits.Length; group++) hits[group] <<= 138;
            Dictionary<BigInteger, BigInteger> next = new();
            void Add(BigInteger state, BigInteger mass)
            {
                if (mass.IsZero) return;
                next.TryGetValue(state, out BigInteger previous);
                next[state] = previous + mass;
            }
            int processed = 0;
            foreach (KeyValuePair<BigInteger, BigInteger> state in current)
            {
                if (processed++ % 128 == 0) cancellation.ThrowIfCancellationRequested();
                int visible = 0;
                for (int group = 0; group < sizes.Count; group++)
                {
                    present[group] = (int)((state.Key >> width * group) & digit);
                    visible += present[group] * groupTickets[group];
                }
                // The draw denominator is held tickets plus the unassigned remainder, matching
                // visible in Calculate.
                BigInteger count = visible + tickets[weights.Length];
                BigInteger hiddenPoints = 1;
                for (int round = 1; round < Rounds; round++)
                    hiddenPoints = hiddenPoints * count + (BigInteger.One << Width * round);
                BigInteger certain = state.Value * ((BigInteger.One << Width * Rounds) + visible * hiddenPoints);
                for (int group = 0; group < sizes.Count; group++)
                {
                    // The group gains the mass of all its unheld members together, each weighted
                    // by the group's ticket count.
                    BigInteger awarded = certain * (sizes[group] - present[group]) * groupTickets[group];
                    hits[group] += awarded;
                    Add(state.Key + unit[group], awarded);
                }
                Add(state.Key, state.Value * visible * BigInteger.Pow(count, Rounds));
            }
            current = next;
        }
        // Members of a group have identical transitions, so each gets an equal share of the
        // group's mass.
        return (groupOf.Select(group => hits[group] / sizes[group]).ToArray(), work);
    }
    /// <summary>
    /// Converts a numerator over 2^denominatorBits into basis points, rounding half up; for
    /// example, numerator 2^137 with 138 bits gives 5000.
    /// </summary>
    internal static int Round(BigInteger numerator, int denominatorBits) =>
        denominatorBits == 0 ? (int)(numerator * 10000) :
        (int)(numerator * 10000 + (BigInteger.One << denominatorBits - 1) >> denominatorBits);
}
