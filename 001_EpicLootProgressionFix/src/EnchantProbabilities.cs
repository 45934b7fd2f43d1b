/*
 * Works out, for each effect index, its chance of appearing, as an integer produced by a rounding
 * helper. Calculate first runs CalculateBounds, which walks the draws breadth-first and carries
 * double masses in per-worker hash tables keyed by packed blocked-and-trigger bits. Those entries
 * are sharded by hash and merged after each slice of work, and an operation count widens each
 * total into an interval that must contain the true value. Any effect whose interval cannot be
 * rounded unambiguously is recomputed by ExactEffect with BigInteger ticket counts. Every effect
 * is recomputed that way when the binary exponents would grow too large. Both paths split 8388608
 * tickets per draw using the same float running sums in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace EpicLootProgressionFix;

internal static class EnchantProbabilities
{
    /// <summary>
    /// Exact dyadic value Numerator / 2^Bits, so sums and products of ticket counts never round;
    /// for example (3, 2) + (1, 0) aligns to 2 bits and gives 7/4.
    /// </summary>
    internal readonly struct Fraction
    {
        internal readonly BigInteger Numerator;
        internal readonly int Bits;
        internal Fraction(BigInteger numerator, int bits = 0)
        {
            Numerator = numerator;
            Bits = bits;
        }
        /// <summary>
        /// Shifts the operand with fewer bits up to the larger bit count before adding, so the
        /// result keeps the finer denominator.
        /// </summary>
        public static Fraction operator +(Fraction a, Fraction b)
        {
            int bits = Math.Max(a.Bits, b.Bits);
            return new Fraction((a.Numerator << (bits - a.Bits)) + (b.Numerator << (bits - b.Bits)), bits);
        }
        public static Fraction operator *(Fraction a, Fraction b) =>
            new Fraction(a.Numerator * b.Numerator, a.Bits + b.Bits);
    }

    /// <summary>
    /// Closed interval whose ends are always moved one step outward after arithmetic, so
    /// accumulated rounding stays inside it.
    /// </summary>
    internal readonly struct Bounds
    {
        internal readonly double Low;
        internal readonly double High;
        internal Bounds(double low, double high) { Low = low; High = high; }
        public static Bounds operator +(Bounds a, Bounds b) => new Bounds(Down(a.Low + b.Low), Up(a.High + b.High));
    }

    // Candidates are kept in list order and must exclude a second copy of themselves.
    internal sealed class Branch
    {
        internal float[] Weights;
        internal ulong[] Exclusions;
        internal ulong[] Enabled;
        internal int[] TriggerBits;
        internal int[] OutputIndices;
        internal int[] Guaranteed;
        internal Fraction Weight;
        internal Fraction[] Counts;
    }

    internal sealed class Input
    {
        internal int EffectCount;
        internal Branch[] Branches;
    }

    /// <summary>
    /// Exact-path key: blocked candidate mask plus the trigger index that selects an Enabled mask.
    /// </summary>
    private readonly struct State : IEquatable<State>
    {
        internal readonly ulong Blocked;
        internal readonly int Triggers;
        internal State(ulong blocked, int triggers) { Blocked = blocked; Triggers = triggers; }
        public bool Equals(State other) => Blocked == other.Blocked && Triggers == other.Triggers;
        public override bool Equals(object other) => other is State state && Equals(state);
        public override int GetHashCode() => (int)Blocked * 397 ^ (int)(Blocked >> 32) ^ Triggers * 7919;
    }

    /// <summary>
    /// Steps a positive double to the next smaller one by decrementing its bit pattern; zero and
    /// negatives clamp to zero.
    /// </summary>
    private static double Down(double value) =>
        value <= 0d ? 0d : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) - 1L);

    /// <summary>
    /// Steps a positive double to the next larger one; zero stays zero.
    /// </summary>
    private static double Up(double value) =>
        value == 0d ? 0d : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) + 1L);

    // Weights are visited in list order with running float sums.
    internal static int[] Tickets(float[] weights)
    {
        // Returns one ticket count per weight plus a final slot for tickets no weight reached; the
        // counts always total 8388608.
        if (weights.Any(w => float.IsNaN(w) || float.IsInfinity(w) || w < 0f))
            throw new NotSupportedException("Enchant selection weights must be finite and nonnegative.");
        // The total is summed in double and then narrowed to float, while the running sum below
        // accumulates in float, so the last cumulative may differ from total and leave leftover
        // tickets.
        float total = (float)weights.Sum(w => (double)w);
        float cumulative = 0f;
        if (float.IsInfinity(total))
            throw new NotSupportedException("Enchant total selection weight is not finite.");
        int used = 0;
        var counts = new int[weights.Length + 1];
        for (int index = 0; index < weights.Length; index++)
        {
            cumulative += weights[index];
            int tickets = Through(cumulative, total);
            counts[index] = tickets - used;
            used = tickets;
        }
        counts[weights.Length] = 8388608 - used;
        return counts;
    }

    internal static int[] Calculate(Input input, CancellationToken cancellation = default)
    {
        // Estimates the largest binary exponent a branch can reach: branch weight bits, the finest
        // count, and 23 bits per draw, with at most one draw per candidate because every candidate
        // blocks itself. For example 0 + 10 + 23 × 40 = 930 exceeds 900, so every effect takes the
        // exact path.
        if (input.Branches.Any(b => b.Weight.Bits + b.Counts.Max(p => p.Bits) +
            23L * Math.Min(b.Counts.Length - 1, b.Weights.Length) > 900))
            return Enumerable.Range(0, input.EffectCount).Select(i =>
            {
                var probability = ExactEffect(input, i, cancellation);
                return AugmentProbabilityExact.Round(probability.Numerator, probability.Bits);
            }).ToArray();
        // Fast path: an interval for every effect, with an exact recount only where the rounding
        // helper cannot decide from the interval alone.
        Bounds[] bounds = CalculateBounds(input, cancellation);
        var result = new int[input.EffectCount];
        for (int index = 0; index < result.Length; index++)
            if (!AugmentProbabilities.Rounded(new AugmentProbabilityIntervals.Bounds(bounds[index].Low, bounds[index].High), out result[index]))
            {
                var probability = ExactEffect(input, index, cancellation);
                result[index] = AugmentProbabilityExact.Round(probability.Numerator, probability.Bits);
            }
        return result;
    }

    /// <summary>
    /// Converts a Fraction to double by scaling the converted numerator; this can round, which the
    /// operation budget in CalculateBounds accounts for.
    /// </summary>
    internal static double ToDouble(Fraction value) => (double)value.Numerator * Math.Pow(2d, -value.Bits);

    private const ulong DeBruijn = 0x03f79d71b4cb0a89ul;
    /// <summary>
    /// Merge sorts by the top 12 hash bits, giving 4096 buckets.
    /// </summary>
    private const int SortBits = 12;
    /// <summary>
    /// Caps parent-times-candidate transitions per round so that per-worker output buffers stay
    /// bounded; 100000 parents with 20 candidates gives 1 + 2000000 / 524288 = 4 rounds.
    /// </summary>
    private const long RoundTransitions = 524288L;
    /// <summary>
    /// Lookup for Lowest, indexed by the top six bits of the product of an isolated bit and
    /// DeBruijn.
    /// </summary>
    private static readonly int[] BitIndex = new[]
    {0, 1, 48, 2, 57, 49, 28, 3, 61, 58, 50, 42, 38, 29, 17, 4, 62, 55, 59, 36, 53, 51, 43, 22,
     45, 39, 33, 30, 24, 18, 12, 5, 63, 47, 56, 27, 60, 41, 37, 16, 54, 35, 52, 21, 44, 32, 23, 11,
     46, 26, 40, 15, 34, 20, 31, 10, 25, 14, 19, 9, 13, 8, 7, 6};
    /// <summary>
    /// Must be a power of two, since shard numbers come from masking hash bits with workers - 1.
    /// </summary>
    internal static int Workers = DefaultWorkers();

    private static int Through(float cumulative, float total, double estimate)
    {
        // The estimate only seeds the search; both loops then step one ticket at a time until the
        // count is exactly the number of tickets whose float value times total is at most
        // cumulative.
        int high = estimate < 8388608d ? (int)estimate + 1 : 8388608;
        while (high > 0 && (float)(AugmentProbabilities.TicketValue(high - 1) * total) > cumulative) high--;
        while (high < 8388608 && (float)(AugmentProbabilities.TicketValue(high) * total) <= cumulative) high++;
        return high;
    }

    internal static int Through(float cumulative, float total)
    {
        // A zero total is passed to the helper, because the estimate below would divide by zero.
        if (total <= 0f) return AugmentProbabilities.TicketsAtOrBelow(cumulative, total);
        return Through(cumulative, total, cumulative / (double)total / 1.1920930376163597e-07);
    }

    private static int DefaultWorkers()
    {
        // Picks the largest power of two not above half the processor count, capped at 16; twelve
        // processors give min(16, 6) = 6, so 4 workers.
        int workers = 1;
        while (workers * 2 <= Math.Min(16, Environment.ProcessorCount / 2)) workers *= 2;
        return workers;
    }

    internal static Bounds[] CalculateBounds(Input input, CancellationToken cancellation = default)
    {
        var result = new Bounds[input.EffectCount];
        int workers = Workers;
        if (workers < 1 || (workers & (workers - 1)) != 0)
            throw new InvalidOperationException("Enchant workers must be a power of two.");
        var options = new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = cancellation };
        var outputs = Enumerable.Range(0, workers).Select(_ => new Output(workers)).ToArray();
        var sorters = Enumerable.Range(0, workers).Select(_ => new Sorter()).ToArray();
        var current = Enumerable.Range(0, workers).Select(_ => new Table()).ToArray();
        var next = Enumerable.Range(0, workers).Select(_ => new Table()).ToArray();
        // Root state has key zero, nothing blocked and trigger index zero, with all probability
        // mass on it.
        var start = new[] { new Entry { Mass = 1d } };
        foreach (var original in input.Branches)
        {
            var branch = original;
            Validate(branch);
            double weight = ToDouble(branch.Weight);
            double missing = 0d;
            var sure = new double[input.EffectCount];
            // Guaranteed effects start at the full branch weight; Distinct and the assignment keep
            // duplicates from counting twice.
            foreach (int index in branch.Guaranteed.Distinct()) sure[index] = weight;
            var guaranteed = new bool[input.EffectCount];
            foreach (int index in branch.Guaranteed) guaranteed[index] = true;
            // tails[i] is the chance that at least i + 1 draws happen, so a pick in draw i + 1 is
            // weighted by it.
            double[] tails = Tails(branch.Counts).Select(ToDouble).ToArray();
            int count = branch.Weights.Length;
            // Running count of floating operations; it becomes the relative error bound applied
            // after the loop.
            long parent = 16 + (long)tails.Length * 4;
            var failures = new double[input.EffectCount];
            // Collects every candidate that another candidate's exclusions can block; candidates
            // outside this set are blocked only once they have been picked.
            ulong referenced = 0;
            for (int candidate = 0; candidate < count; candidate++)
                referenced |= branch.Exclusions[candidate] & ~(1ul << candidate);
            var applicable = new bool[input.EffectCount];
            for (int candidate = 0; candidate < count; candidate++)
                applicable[branch.OutputIndices[candidate]] = ((referenced >> candidate) & 1) == 0;
            var parts = Enumerable.Range(0, workers).Select(_ => new Step
            { Hits = new double[count], Failed = new double[count] }).ToArray();
            double factor = 1.0;
            for (int iteration = 0; iteration < tails.Length; iteration++)
            {
                // Masses are raw products of ticket counts, so each draw divides the scale by
                // another 8388608.
                factor /= 8388608d;
                foreach (var part in parts)
                {
                    Array.Clear(part.Hits, 0, count);
                    Array.Clear(part.Failed, 0, count);
                    part.Missing = 0;
                    part.Operations = 0;
                }
                // Draw one expands only the root entry; later draws read each worker's table slots
                // directly, including empty ones, which Expand skips by their zero mass.
                Entry[][] sources = iteration == 0 ? new[] { start } : current.Select(outcomes => outcomes.Entries).ToArray();
                bool last = iteration + 1 == tails.Length;
                long parents = iteration == 0 ? 1 : current.Sum(outcomes => (long)outcomes.Count);
                // The last draw produces no successors, so a single round suffices.
                int rounds = last ? 1 : (int)(1 + parents * count / RoundTransitions);
                void Run(Action<int> action)
                {
                // Small layers run serially; the parallel branch rethrows the first inner
                // exception with its original stack instead of an AggregateException.
                if (workers == 1 || parents < 1024) { for (int part = 0; part < workers; part++) action(part); }
                else
                {
                    try { Parallel.For(0, workers, options, action); }
                    catch (AggregateException exception) { ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw(); }
                }
                }
                for (int round = 0; round < rounds; round++)
                {
                    Run(worker =>
                    {
                        // Draw one has a single source array, so only worker zero does any work.
                        if (worker >= sources.Length) return;
                        Entry[] outcomes = sources[worker];
                        // Each worker takes the same fraction of its own source array per round,
                        // so successive rounds cover every slot exactly once.
                        Expand(branch, outcomes, (int)((long)outcomes.Length * round / rounds),
                            (int)((long)outcomes.Length * (round + 1) / rounds), parts[worker],
                            last ? null : outputs[worker], workers, cancellation);
                    });
                    // Shard s of every worker's output is merged only by worker s, so no two
                    // workers write the same table.
                    if (!last) Run(shard => Merge(next[shard], outputs, shard, sorters[shard]));
                }
                double fails = 0;
                // Converts raw hit mass from this draw into probability: draw scale, chance this
                // draw happens, and branch weight.
                double scale = factor * tails[iteration] * weight;
                for (int candidate = 0; candidate < count; candidate++)
                {
                    double hits = 0;
                    double misses = 0;
                    foreach (var part in parts) { hits += part.Hits[candidate]; misses += part.Failed[candidate]; }
                    int output = branch.OutputIndices[candidate];
                    // Guaranteed outputs already hold the full weight, so hits on them would
                    // double count.
                    if (!guaranteed[output]) sure[output] += hits * scale;
                    failures[output] += misses * scale;
                }
                foreach (var part in parts) { fails += part.Missing; parent += part.Operations; }
                missing += fails * scale;
                // Adds the fixed per-draw operation overhead of summing parts across workers.
                parent += 8L * count * (workers + 4) + 8L * workers + 16;
                foreach (var table in current) table.Clear();
                (current, next) = (next, current);
            }
            foreach (var table in current) table.Clear();
            // Turns the operation count into a relative error bound; a bound of a quarter or more
            // stops the calculation.
            double ulp = Up(parent * 1.1102230246251565e-16d);
            if (ulp >= .25d) throw new InvalidOperationException("Enchant arithmetic operation bound exceeded.");
            // Dividing by upper or lower widens a value by at least the accumulated relative error
            // in the required direction.
            double inverse = Up(ulp / Down(1d - ulp));
            double upper = Up(1d + inverse);
            double lower = Down(1d - inverse);
            for (int index = 0; index < sure.Length; index++)
            {
                // Mass whose draw left tickets unassigned does not carry on to later draws, yet
                // the tail weighting above already counted it; for guaranteed effects all such
                // mass is subtracted.
                double remaining = guaranteed[index] ? missing : failures[index];
                // The lower end always subtracts the leftover mass of paths on which the candidate
                // was blocked, which includes paths where it was only excluded, so the result can
                // only fall.
                double down = Down(Down(sure[index] / upper) - Up(remaining / lower));
                // The upper end subtracts that mass only when blocked can mean picked and nothing
                // else, because the effect is guaranteed or no other candidate's exclusions
                // reference it; otherwise nothing is subtracted.
                double up = (guaranteed[index] || applicable[index])
                    ? Up(Up(sure[index] / lower) - Down(remaining / upper))
                    : Up(sure[index] / lower);
                result[index] += new Bounds(down, up);
            }
        }
        return result;
    }

    /// <summary>
    /// Expands entries[start..end) by one draw: adds each pick's mass to Hits, leftover mass to
    /// Missing and Failed, and the successor keys to output when it is not null.
    /// </summary>
    private static void Expand(Branch branch, Entry[] entries, int start, int end, Step step, Output output,
        int shards, CancellationToken cancellation)
    {
        float[] weights = branch.Weights;
        ulong[] exclusions = branch.Exclusions;
        int[] triggers = branch.TriggerBits;
        ulong[] enabled = branch.Enabled;
        int width = weights.Length;
        // Low width bits of a key are the blocked mask; any bits above them hold the trigger
        // index.
        ulong mask = width == 64 ? ulong.MaxValue : (1ul << width) - 1;
        double[] hits = step.Hits;
        double[] failed = step.Failed;
        double missing = 0d;
        long operations = 0;
        int checkpoint = 0;
        for (int index = start; index < end; index++)
        {
            double mass = entries[index].Mass;
            if (mass == 0d) continue;
            // Checks for cancellation once every 256 processed entries.
            if ((checkpoint++ & 255) == 0) cancellation.ThrowIfCancellationRequested();
            ulong key = entries[index].Key;
            ulong blocked = key & mask;
            int trigger = enabled.Length == 1 ? 0 : (int)(key >> width);
            ulong open = enabled[trigger] & ~blocked;
            operations += 8;
            if (open == 0) continue;
            double sum = 0d;
            // Visits open candidates in ascending index order, matching the list order used by
            // Tickets and Transitions.
            for (ulong bits = open; bits != 0; bits &= bits - 1) sum += weights[Lowest(bits)];
            float total = (float)sum;
            float cumulative = 0f;
            // Precomputes the reciprocal once per entry, so each Through estimate costs a
            // multiplication rather than a division.
            double scale = 1d / (total * 1.1920930376163597e-07);
            int used = 0;
            for (ulong bits = open; bits != 0; bits &= bits - 1)
            {
                int candidate = Lowest(bits);
                cumulative += weights[candidate];
                int through = total > 0f
                    ? Through(cumulative, total, cumulative * scale)
                    : AugmentProbabilities.TicketsAtOrBelow(cumulative, total);
                int tickets = through - used;
                used = through;
                if (tickets == 0) continue;
                double share = mass * tickets;
                hits[candidate] += share;
                operations += 8;
                if (output != null)
                {
                    // The candidate's exclusion mask always contains its own bit, so a successor
                    // key is never zero, which the Table relies on to mark empty slots.
                    ulong following = key | exclusions[candidate] | (ulong)triggers[candidate] << width;
                    // The low hash bits choose the shard, while Merge and Table use the high bits,
                    // so the two choices stay independent.
                    output.Add((int)Hash(following) & shards - 1, following, share);
                }
            }
            int left = 8388608 - used;
            if (left != 0)
            {
                double lost = mass * left;
                missing += lost;
                // Leftover mass is charged to every blocked candidate, both already picked and
                // only excluded.
                for (ulong bits = blocked; bits != 0; bits &= bits - 1)
                {
                    failed[Lowest(bits)] += lost;
                    operations += 8;
                }
            }
        }
        step.Missing += missing;
        step.Operations += operations;
    }

    /// <summary>
    /// Counting-sorts one shard's successors from all workers by the top SortBits of their hash,
    /// then inserts them into target in that order, so probes move through the table mostly
    /// forward.
    /// </summary>
    private static void Merge(Table target, Output[] outputs, int shard, Sorter sorter)
    {
        int total = 0;
        foreach (var output in outputs) total += output.Counts[shard];
        // The scratch array at least doubles when it grows, so later merges rarely reallocate.
        if (sorter.Items.Length < total)
            sorter.Items = new Entry[Math.Max(total, sorter.Items.Length * 2)];
        Entry[] items = sorter.Items;
        int[] starts = sorter.Starts;
        Array.Clear(starts, 0, starts.Length);
        foreach (var output in outputs)
        {
            Entry[] source = output.Items[shard];
            // Counts land one slot higher, so the prefix sum that follows turns each counter into
            // its bucket's start offset.
            for (int index = 0; index < output.Counts[shard]; index++)
                starts[(int)(Hash(source[index].Key) >> 64 - SortBits) + 1]++;
        }
        for (int index = 1; index < starts.Length; index++) starts[index] += starts[index - 1];
        foreach (var output in outputs)
        {
            Entry[] source = output.Items[shard];
            for (int index = 0; index < output.Counts[shard]; index++)
                items[starts[(int)(Hash(source[index].Key) >> 64 - SortBits)]++] = source[index];
            // Emptying the buffer here lets the next round reuse it.
            output.Counts[shard] = 0;
        }
        target.Reserve((long)target.Count + total);
        for (int index = 0; index < total; index++)
            target.Add(items[index].Key, Hash(items[index].Key), items[index].Mass);
    }

    /// <summary>
    /// Exact chance that the target effect appears, as a sum over branches of weight × ticket
    /// fraction × draw-count probability.
    /// </summary>
    internal static Fraction ExactEffect(Input input, int target, CancellationToken cancellation = default)
    {
        var result = new Fraction();
        foreach (var branch in input.Branches)
        {
            Validate(branch);
            var tail = Tails(branch.Counts);
            bool sure = branch.Guaranteed.Contains(target);
            // Counts ticket paths by state and a flag recording whether the target is already
            // present, either guaranteed or picked; after draw d the counts have denominator
            // 2^(23·d).
            var states = new Dictionary<(State State, bool Sure), BigInteger>
            { [(new State(0, 0), sure)] = 1 };
            for (int draw = 0; draw <= tail.Length; draw++)
            {
                var next = new Dictionary<(State, bool), BigInteger>();
                int checkpoint = 0;
                foreach (var state in states)
                {
                    if ((checkpoint++ & 255) == 0) cancellation.ThrowIfCancellationRequested();
                    // A state with no open candidates stops drawing, so its target hit also holds
                    // for every larger draw count.
                    bool stop = (branch.Enabled[state.Key.State.Triggers] & ~state.Key.State.Blocked) == 0;
                    if (state.Key.Sure)
                    {
                        var survived = branch.Counts[draw];
                        if (stop && draw < tail.Length) survived = survived + tail[draw];
                        // Adds the chance that exactly `draw` draws occur, or at least that many
                        // when the state has stopped, for paths already holding the target.
                        result = result + new Fraction(state.Value, 23 * draw) * survived *
                            branch.Weight;
                    }
                    // After the last draw, and for stopped states, nothing expands; leftover
                    // tickets from Transitions create no successor, so that mass is not carried
                    // on.
                    if (stop || draw == tail.Length) continue;
                    Transitions(branch, state.Key.State, (effect, tickets, following) =>
                    {
                        var count = state.Value * tickets;
                        var to = (following, state.Key.Sure || branch.OutputIndices[effect] == target);
                        next.TryGetValue(to, out var sum);
                        next[to] = sum + count;
                    });
                }
                states = next;
            }
        }
        return result;
    }

    /// <summary>
    /// Reports each open candidate with a nonzero ticket count and its successor state, in list
    /// order; returns the tickets no candidate received.
    /// </summary>
    private static int Transitions(Branch branch, State state, Action<int, int, State> visit)
    {
        ulong open = branch.Enabled[state.Triggers] & ~state.Blocked;
        if (open == 0) return 0;
        double sum = 0d;
        for (int candidate = 0; candidate < branch.Weights.Length; candidate++)
            if ((open >> candidate & 1) != 0) sum += branch.Weights[candidate];
        float total = (float)sum;
        float cumulative = 0f;
        int used = 0;
        for (int candidate = 0; candidate < branch.Weights.Length; candidate++)
        {
            if ((open >> candidate & 1) == 0) continue;
            cumulative += branch.Weights[candidate];
            int through = Through(cumulative, total);
            int tickets = through - used;
            used = through;
            if (tickets != 0)
                visit(candidate, tickets, new State(state.Blocked | branch.Exclusions[candidate],
                    state.Triggers | branch.TriggerBits[candidate]));
        }
        return 8388608 - used;
    }

    /// <summary>
    /// Suffix sums excluding index zero: counts [a, b, c] give [b + c, c].
    /// </summary>
    private static Fraction[] Tails(Fraction[] counts)
    {
        var reversed = new Fraction[Math.Max(0, counts.Length - 1)];
        var sum = new Fraction();
        for (int index = counts.Length - 1; index > 0; index--) { sum += counts[index]; reversed[index - 1] = sum; }
        return reversed;
    }

    private static void Validate(Branch branch)
    {
        int width = branch.Weights.Length;
        int derived = branch.Enabled.Length, bits = 0;
        while (1 << bits < derived) bits++;
        // Keys must fit blocked bits plus trigger bits in 64 bits, and Enabled must have exactly
        // 2^bits entries so every trigger index is valid.
        if (width + bits > 64 || derived != 1 << bits || branch.Exclusions.Length != width ||
            branch.TriggerBits.Length != width || branch.OutputIndices.Length != width)
            throw new NotSupportedException("Enchant effect snapshot has unsupported dimensions.");
        Tickets(branch.Weights);
        // Self-exclusion keeps each candidate to one pick per path and keeps successor keys
        // nonzero.
        for (int candidate = 0; candidate < width; candidate++)
            if (((long)branch.Exclusions[candidate] & (1L << candidate)) == 0)
                throw new NotSupportedException("Enchant effects must exclude a second copy of themselves.");
    }

    /// <summary>
    /// Key packs the blocked mask and trigger index; Mass is an unnormalized product of ticket
    /// counts.
    /// </summary>
    private struct Entry
    {
        internal ulong Key;
        internal double Mass;
    }

    // Open addressing with linear probing in a power-of-two table, growing above 75% load.
    private sealed class Table
    {
        /// <summary>
        /// Bits is always log2 of Entries.Length, and the slot comes from the top Bits of the hash;
        /// key zero marks an empty slot.
        /// </summary>
        internal Entry[] Entries = new Entry[64];
        internal int Bits = 6, Count;
        internal void Reserve(long count)
        {
            while (count * 4 > Entries.Length * 3L) Grow();
        }
        internal void Add(ulong key, ulong hash, double mass)
        {
            // Grows before inserting once load would pass three quarters; with 64 slots, the 49th
            // key triggers growth.
            if ((Count + 1) * 4L > Entries.Length * 3L) Grow();
            var entries = Entries;
            int mask = entries.Length - 1;
            for (int slot = (int)(hash >> 64 - Bits);; slot = (slot + 1) & mask)
            {
                ref var entry = ref entries[slot];
                // An existing key gets its mass added, so duplicate successors coming from
                // different parents merge.
                if (entry.Key == key) { entry.Mass += mass; return; }
                if (entry.Key == 0) { entry.Key = key; entry.Mass = mass; Count++; return; }
            }
        }
        /// <summary>
        /// Rehashes every live entry into a table twice the size, and Add recounts them.
        /// </summary>
        private void Grow()
        {
            var old = Entries;
            Entries = new Entry[old.Length * 2];
            Bits++;
            Count = 0;
            foreach (var entry in old)
                if (entry.Key != 0) Add(entry.Key, Hash(entry.Key), entry.Mass);
        }
        internal void Clear()
        {
            if (Count > 0) Array.Clear(Entries, 0, Entries.Length);
            Count = 0;
        }
    }

    private sealed class Step
    {
        internal double[] Hits, Failed;
        internal double Missing;
        internal long Operations;
    }

    /// <summary>
    /// Per-worker buffers, one per shard, that double in size when full; Counts hold the filled
    /// length of each.
    /// </summary>
    private sealed class Output
    {
        internal readonly Entry[][] Items;
        internal readonly int[] Counts;
        internal Output(int shards)
        {
            Items = Enumerable.Range(0, shards).Select(_ => new Entry[64]).ToArray();
            Counts = new int[shards];
        }
        internal void Add(int shard, ulong key, double mass)
        {
            int size = Counts[shard]++;
            if (size == Items[shard].Length) Array.Resize(ref Items[shard], size * 2);
            Items[shard][size] = new Entry { Key = key, Mass = mass };
        }
    }

    private sealed class Sorter
    {
        internal Entry[] Items = new Entry[64];
        /// <summary>
        /// Holds one counter more than the bucket count so the prefix sum can produce start
        /// offsets.
        /// </summary>
        internal readonly int[] Starts = new int[(1 << SortBits) + 1];
    }

    /// <summary>
    /// Mixes all key bits so both the low bits used for shards and the high bits used for slots and
    /// buckets are spread.
    /// </summary>
    private static ulong Hash(ulong key)
    {
        key = (key ^ key >> 30) * 0xbf58476d1ce4e5b9ul;
        key = (key ^ key >> 27) * 0x94d049bb133111ebul;
        return key ^ key >> 31;
    }

    /// <summary>
    /// Index of the lowest set bit, for nonzero input: bits &amp; -bits isolates it, and the
    /// product's top six bits index BitIndex.
    /// </summary>
    private static int Lowest(ulong bits) =>
        BitIndex[((bits & (ulong)-(long)bits) * DeBruijn) >> 58];
}
