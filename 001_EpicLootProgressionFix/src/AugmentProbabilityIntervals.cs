/*
 * Computes an interval for each effect in a weighted pool that holds the probability mass with
 * which that effect is drawn over several choices, where drawing a removable effect takes it out
 * of the pool. Calculate first builds exact selection probabilities for every removal state. It
 * then visits each set of already-seen effects, level by level, moving mass between
 * double-buffered arrays through the nested Accumulate and AccumulateTermination. The sums land in
 * Accumulator instances, either one shared instance or one per parallel worker merged under a
 * lock. A rounding-error bound based on the number of visited states then widens each estimate
 * with directed rounding.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace EpicLootProgressionFix
{
    // EpicLoot computes augment rows with float weights, then converts those rows to double.
    internal static class AugmentProbabilityIntervals
    {
        /// <summary>
        /// Interval for one effect's probability. Calculate clamps it into [0, 1], and empty input
        /// yields the default all-zero value.
        /// </summary>
        internal readonly struct Bounds
        {
            internal readonly double Low;
            internal readonly double High;

            internal Bounds(double low, double high)
            {
                Low = low;
                High = high;
            }
        }

        /// <summary>
        /// Holds running sums for one thread of work plus scratch buffers that Accumulate and
        /// AccumulateTermination reach through it. Selected must hold the subset currently being
        /// visited by whichever caller passes this instance as target.
        /// </summary>
        private sealed class Accumulator
        {
            internal readonly double[] Hits;
            internal readonly double[] Aggregate;
            /// <summary>
            /// Excluded and NegativeExcluded hold rows of effectCount entries per removal state,
            /// addressed as mask * effectCount + item.
            /// </summary>
            internal readonly double[] Excluded;
            internal readonly double[] NegativeAggregate;
            internal readonly double[] NegativeExcluded;
            /// <summary>
            /// Six coefficients per removal state, addressed as mask * 6 + exponent; the final loop
            /// multiplies them by p² through p⁷ of each never-removable effect.
            /// </summary>
            internal readonly double[] Coefficients;
            internal readonly int[] Selected;
            internal readonly int[] Prefix;
            internal readonly int[] Suffix;
            /// <summary>
            /// Scratch space that each AccumulateTermination call overwrites; it is never merged.
            /// </summary>
            internal readonly double[] Polynomial = new double[6];
            /// <summary>
            /// Counts Accumulate calls; this count drives the final rounding-error bound.
            /// </summary>
            internal long VisitedStates;

            internal Accumulator(int effectCount, int removalStateCount, int maximumSeen)
            {
                Hits = new double[effectCount];
                Aggregate = new double[removalStateCount];
                Excluded = new double[removalStateCount * effectCount];
                NegativeAggregate = new double[removalStateCount];
                NegativeExcluded = new double[removalStateCount * effectCount];
                Coefficients = new double[removalStateCount * 6];
                Selected = new int[maximumSeen];
                Prefix = new int[maximumSeen + 1];
                Suffix = new int[maximumSeen + 1];
            }

            /// <summary>
            /// Merges another accumulator's sums element by element and leaves the scratch buffers
            /// alone. Both accumulators must come from the same Calculate call so that the array
            /// lengths match.
            /// </summary>
            internal void Add(Accumulator other)
            {
                void AddArray(double[] target, double[] source)
                {
                    for (int i = 0; i < target.Length; i++)
                    {
                        target[i] += source[i];
                    }
                }
                AddArray(Hits, other.Hits);
                AddArray(Aggregate, other.Aggregate);
                AddArray(Excluded, other.Excluded);
                AddArray(NegativeAggregate, other.NegativeAggregate);
                AddArray(NegativeExcluded, other.NegativeExcluded);
                AddArray(Coefficients, other.Coefficients);
                VisitedStates += other.VisitedStates;
            }
        }

        /// <summary>
        /// Every selection probability is a ticket count divided by 2²³, so each one is exact in a
        /// double.
        /// </summary>
        private const int Tickets = 1 << 23;

        /// <summary>
        /// Returns the adjacent double toward negative infinity by stepping the bit pattern. A
        /// positive value loses one unit in the last place, a negative value gains magnitude, and
        /// zero becomes the smallest negative subnormal. For example, Down(1.0) is 1 − 2⁻⁵³.
        /// </summary>
        private static double Down(double value)
        {
            return value == 0d
                ? -double.Epsilon
                : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) + (value > 0d ? -1L : 1L));
        }

        /// <summary>
        /// Mirror of Down toward positive infinity. Up(1.0) is 1 + 2⁻⁵², and zero becomes the
        /// smallest positive subnormal.
        /// </summary>
        private static double Up(double value)
        {
            return value == 0d
                ? double.Epsilon
                : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) + (value > 0d ? 1L : -1L));
        }

        /// <summary>
        /// Takes parallel arrays of weights and removal flags, where removed must be at least as
        /// long as weights, and returns one interval per effect. It throws
        /// OperationCanceledException when cancelled and OverflowException when a binomial count or
        /// the error-bound term count does not fit.
        /// </summary>
        internal static Bounds[] Calculate(
            float[] weights,
            bool[] removed,
            int choices,
            CancellationToken cancellation = default)
        {
            // With no effects or no choices, every interval is all zeros.
            if (weights.Length == 0 || choices == 0)
            {
                return new Bounds[weights.Length];
            }
            // Asking for more choices than there are effects is treated as drawing every effect.
            choices = Math.Min(choices, weights.Length);

            int effectCount = weights.Length;
            // Largest seen set tracked before the final stage. It is negative only when choices is
            // 1, and that case returns before the value is used.
            int maximumSeen = Math.Min(choices - 2, effectCount);
            // Each removable effect gets its own bit, so a mask names which removable effects have
            // left the pool, and removalStateCount is 2 to the power of their number.
            int[] removalBits = new int[effectCount];
            int bits = 0;
            for (int i = 0; i < effectCount; i++)
            {
                if (removed[i])
                {
                    removalBits[i] = 1 << bits++;
                }
            }
            int removalStateCount = 1 << bits;
            double[][] selectionProbabilities = new double[removalStateCount][];
            double[] nullProbabilities = new double[removalStateCount];
            int[] remainingEffects = new int[removalStateCount];
            for (int mask = 0; mask < removalStateCount; mask++)
            {
                // Cancellation is polled once every 16 masks.
                if ((mask & 15) == 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                }
                double total = 0d;
                for (int item = 0; item < effectCount; item++)
                {
                    if ((mask & removalBits[item]) == 0)
                    {
                        total += weights[item];
                        remainingEffects[mask]++;
                    }
                }
                float rollTotal = (float)total;
                float preceding = 0f;
                int previousTickets = 0;
                double[] probabilities = selectionProbabilities[mask] = new double[effectCount];
                // With nothing left in the pool, every draw comes up empty.
                if (remainingEffects[mask] == 0)
                {
                    nullProbabilities[mask] = 1d;
                    continue;
                }
                // An effect's probability is the number of tickets its float prefix sum adds over
                // the previous prefix, divided by Tickets.
                for (int item = 0; item < effectCount; item++)
                {
                    if ((mask & removalBits[item]) != 0)
                    {
                        continue;
                    }

                    preceding += weights[item];
                    int tickets = AugmentProbabilities.TicketsAtOrBelow(preceding, rollTotal);
                    probabilities[item] = (tickets - previousTickets) / (double)Tickets;
                    previousTickets = tickets;
                }
                // Tickets above the last prefix draw no effect; this empty-draw chance later
                // counts as wasted mass.
                nullProbabilities[mask] = (Tickets - previousTickets) / (double)Tickets;
            }

            if (choices == 1)
            {
                // A single choice is one draw from the full pool, so its probabilities are exact.
                return Array.ConvertAll(selectionProbabilities[0], value => new Bounds(value, value));
            }

            int[][] choose = new int[maximumSeen + 1][];
            for (int rank = 0; rank <= maximumSeen; rank++)
            {
                choose[rank] = new int[effectCount + 1];
            }
            // Builds Pascal's triangle of C(n, k) for k up to maximumSeen to rank subsets in colex
            // order, where {a < b} has rank C(a,1) + C(b,2). For four effects,
            // {0,1},{0,2},{1,2},{0,3},{1,3},{2,3} get ranks 0 to 5.
            for (int item = 0; item <= effectCount; item++)
            {
                choose[0][item] = 1;
                for (int rank = 1; rank <= Math.Min(item, maximumSeen); rank++)
                {
                    choose[rank][item] = checked(choose[rank - 1][item - 1] + choose[rank][item - 1]);
                }
            }
            // States are grouped by seen-set size: offsets[k] is the index of the first k-element
            // subset, placed after all smaller subsets.
            int[] offsets = new int[maximumSeen + 1];
            int subsetStates = 0;
            for (int seen = 0; seen <= maximumSeen; seen++)
            {
                offsets[seen] = subsetStates;
                subsetStates += choose[seen][effectCount];
            }

            double[] unseenMass = new double[subsetStates];
            double[] duplicateMass = new double[subsetStates];
            // All mass starts in the empty seen set. The two next arrays receive each round's
            // output and are swapped in afterwards.
            unseenMass[0] = 1d;
            double[] nextUnseenMass = new double[subsetStates];
            double[] nextDuplicateMass = new double[subsetStates];
            var totals = new Accumulator(effectCount, removalStateCount, maximumSeen);
            double[] moments = new double[removalStateCount * 6];
            // moments[mask * 6 + e] sums p^(e+1) over the effects that are never removable, for e
            // from 0 to 5, so AccumulateTermination can weight all of them at once.
            for (int mask = 0; mask < removalStateCount; mask++)
            {
                for (int item = 0; item < effectCount; item++)
                {
                    if (removalBits[item] != 0)
                    {
                        continue;
                    }
                    double probability = selectionProbabilities[mask][item];
                    double power = probability;
                    for (int exponent = 0; exponent < 6; exponent++)
                    {
                        moments[mask * 6 + exponent] += power;
                        power *= probability;
                    }
                }
            }

            var removableItems = new List<int>();
            for (int i = 0; i < effectCount; i++)
            {
                if (removalBits[i] != 0)
                {
                    removableItems.Add(i);
                }
            }

            // Rounds run for the first choices − 2 offers, and each visits every seen set of each
            // reachable size in colex order. The remaining draws are folded in by
            // AccumulateTermination and the final loop.
            for (int offersMade = 1; offersMade <= choices - 2; offersMade++)
            {
                for (int seenCount = 1; seenCount <= Math.Min(offersMade, maximumSeen); seenCount++)
                {
                    // Only the widest level of the last round is split across up to four workers,
                    // and only when it has at least 4096 subsets.
                    if (seenCount == offersMade && offersMade == choices - 2 &&
                        choose[seenCount][effectCount] >= 4096)
                    {
                        object gate = new object();
                        // The largest element of a k-element subset is at least k − 1.
                        Parallel.For(
                            seenCount - 1,
                            effectCount,
                            new ParallelOptions
                            {
                                MaxDegreeOfParallelism = 4,
                                CancellationToken = cancellation,
                            },
                            () => new Accumulator(effectCount, removalStateCount, maximumSeen),
                            (int last, ParallelLoopState loop, Accumulator local) =>
                            {
                                // Each worker takes the subsets whose largest element is last. In
                                // colex order these occupy ranks C(last, k) to C(last + 1, k) − 1,
                                // so counting from choose[seenCount][last] keeps subsetIndex
                                // aligned, and only the lower k − 1 elements need enumerating.
                                int[] seen = local.Selected;
                                for (int i = 0; i < seenCount - 1; i++)
                                {
                                    seen[i] = i;
                                }
                                seen[seenCount - 1] = last;
                                int subsetIndex = choose[seenCount][last];
                                while (true)
                                {
                                    Accumulate(offersMade, seenCount, subsetIndex++, local);
                                    int changed = 0;
                                    // The loop ends once the lower elements form a run ending just
                                    // below last, which is the final subset with that largest
                                    // element.
                                    while (changed < seenCount - 1 &&
                                           seen[changed] + 1 == seen[changed + 1])
                                    {
                                        changed++;
                                    }
                                    if (changed == seenCount - 1)
                                    {
                                        break;
                                    }
                                    seen[changed]++;
                                    for (int i = 0; i < changed; i++)
                                    {
                                        seen[i] = i;
                                    }
                                }
                                return local;
                            },
                            local =>
                            {
                                // Each state's next-mass slot is written by exactly one subset, so
                                // the per-worker accumulators merged here under the lock are the
                                // only shared sums.
                                lock (gate)
                                {
                                    totals.Add(local);
                                }
                            });
                    }
                    else
                    {
                        // The serial path enumerates through totals.Selected because Accumulate
                        // reads the current subset from its target's Selected buffer.
                        int[] selected = totals.Selected;
                        for (int i = 0; i < seenCount; i++)
                        {
                            selected[i] = i;
                        }
                        int subsetIndex = 0;
                        while (true)
                        {
                            Accumulate(offersMade, seenCount, subsetIndex++, totals);
                            int changed = 0;
                            // Finds the lowest element that can rise without reaching its
                            // neighbour (or effectCount for the top element), increments it and
                            // resets all elements below it to 0, 1 and so on. For four effects
                            // this turns {1,2} into {0,3}. When no element can rise, the level is
                            // finished.
                            while (changed < seenCount &&
                                   selected[changed] + 1 ==
                                       (changed + 1 < seenCount ? selected[changed + 1] : effectCount))
                            {
                                changed++;
                            }
                            if (changed == seenCount)
                            {
                                break;
                            }
                            selected[changed]++;
                            for (int i = 0; i < changed; i++)
                            {
                                selected[i] = i;
                            }
                        }
                    }
                }

                (unseenMass, nextUnseenMass) = (nextUnseenMass, unseenMass);
                (duplicateMass, nextDuplicateMass) = (nextDuplicateMass, duplicateMass);
                // After the swap, the empty set's slot would still hold mass from two rounds back,
                // including the initial 1. Zeroing it means only the first offer draws from an
                // empty seen set.
                unseenMass[0] = duplicateMass[0] = 0d;
            }

            if (choices == 2)
            {
                // With two choices no rounds run, so the final stage starts from the empty seen
                // set with all of the mass.
                AccumulateTermination(0, 0, 1d, 0d, totals);
            }
            double[] hits = totals.Hits;
            double[] aggregate = totals.Aggregate;
            double[] excluded = totals.Excluded;
            double[] negativeAggregate = totals.NegativeAggregate;
            double[] negativeExcluded = totals.NegativeExcluded;
            double[] coefficients = totals.Coefficients;
            double[] negativeHits = new double[effectCount];
            // Folds in the final draw: each effect gains its probability times the mass ending in
            // each removal state, and the Excluded entries move the mass of paths that already
            // drew the effect to the opposite sum. All terms are nonnegative, so the only
            // subtraction happens once, further below.
            for (int mask = 0; mask < removalStateCount; mask++)
            {
                for (int item = 0; item < effectCount; item++)
                {
                    double probability = selectionProbabilities[mask][item];
                    hits[item] += probability * (aggregate[mask] + negativeExcluded[mask * effectCount + item]);
                    negativeHits[item] +=
                        probability * (negativeAggregate[mask] + excluded[mask * effectCount + item]);
                    if (removalBits[item] == 0)
                    {
                        double power = probability * probability;
                        for (int exponent = 0; exponent < 6; exponent++)
                        {
                            // For a never-removable effect, p² · coefficients[0] through p⁷ ·
                            // coefficients[5] rebuild p times the per-effect expression that
                            // AccumulateTermination summed through the moments.
                            negativeHits[item] += power * coefficients[mask * 6 + exponent];
                            power *= probability;
                        }
                    }
                }
            }

            // Counts the rounded operations as a per-state term count plus fixed overheads, then
            // multiplies by the unit roundoff 2⁻⁵³. The checked block throws instead of wrapping
            // if the count overflows.
            double termsPerStateBound =
                checked((bits + choices + 4L) * totals.VisitedStates +
                        100L * choices + 32L * removalStateCount + 4L * effectCount) *
                (1d / (1L << 53));
            // Turns that count n·u into the relative bound n·u / (1 − n·u), rounded upward.
            double relativeError = Up(termsPerStateBound / Down(1d - termsPerStateBound));
            var result = new Bounds[effectCount];
            for (int i = 0; i < effectCount; i++)
            {
                // For low, the positive sum is divided by the largest error factor and the
                // negative sum by the smallest before subtracting, with each step rounded toward
                // the wider side. High does the reverse.
                double low = Down(
                    Down(hits[i] / Up(1d + relativeError)) -
                    Up(negativeHits[i] / Down(1d - relativeError)));
                double high = Up(
                    Up(hits[i] / Down(1d - relativeError)) -
                    Down(negativeHits[i] / Up(1d + relativeError)));
                // Rounding can push either end past 0 or 1, so both ends are clamped into [0, 1].
                result[i] = new Bounds(Math.Max(0d, low), Math.Min(1d, high));
            }
            return result;

            // Adds the mass that reaches the last stage through one seen set, whose members are
            // read from target.Selected. weightedMass is the mass continuing from that set, and
            // duplicateProbability is the chance of drawing one of its effects again.
            void AccumulateTermination(
                int terminalSeen,
                int removedMask,
                double weightedMass,
                double duplicateProbability,
                Accumulator target)
            {
                int[] seenItems = target.Selected;
                double[] targetHits = target.Hits;
                double[] targetAggregate = target.Aggregate;
                double[] targetExcluded = target.Excluded;
                double[] targetNegativeAggregate = target.NegativeAggregate;
                double[] targetNegativeExcluded = target.NegativeExcluded;
                double[] targetCoefficients = target.Coefficients;
                double[] polynomial = target.Polynomial;
                // Zero mass would add nothing, so the method returns early.
                if (weightedMass == 0d)
                {
                    return;
                }
                double positive = weightedMass;
                double negative = 0d;
                // Repeat terms apply only while more effects remain than choices − 1; otherwise
                // only the plain mass is recorded.
                if (choices - 1 < remainingEffects[removedMask])
                {
                    // repeat (r) is the chance that a draw is wasted, either on a seen effect or
                    // on an empty draw.
                    double repeat = duplicateProbability + nullProbabilities[removedMask];
                    double repeatSquared = repeat * repeat;
                    double repeatCubed = repeatSquared * repeat;
                    double repeatFourth = repeatSquared * repeatSquared;
                    // series0 through series3 are the coefficients of p⁰ to p³ in S(r + p) = 1 + x
                    // + x² + x³ + x⁴, where x = r + p. In other words, they are S(r) and its first
                    // three derivatives divided by 1, 1, 2 and 6.
                    double series0 = 1d + repeat + repeatSquared + repeatCubed + repeatFourth;
                    double series1 = 1d + 2d * repeat + 3d * repeatSquared + 4d * repeatCubed;
                    double series2 = 1d + 3d * repeat + 6d * repeatSquared;
                    double series3 = 1d + 4d * repeat;
                    // polynomial[e] is the coefficient of p^(e+1) in p·(1 + (d + p)·S(r + p)), the
                    // same expression that repeated evaluates per seen effect below. Against the
                    // moments, it sums that expression over every never-removable effect at once.
                    polynomial[0] = 1d + duplicateProbability * series0;
                    polynomial[1] = series0 + duplicateProbability * series1;
                    polynomial[2] = series1 + duplicateProbability * series2;
                    polynomial[3] = series2 + duplicateProbability * series3;
                    polynomial[4] = series3 + duplicateProbability;
                    polynomial[5] = 1d;
                    double momentSum = 0d;
                    for (int exponent = 0; exponent < 6; exponent++)
                    {
                        // The coefficients are also stored weighted by mass, so the final loop can
                        // apply them to each effect's own powers of p.
                        momentSum += polynomial[exponent] * moments[removedMask * 6 + exponent];
                        targetCoefficients[removedMask * 6 + exponent] += weightedMass * polynomial[exponent];
                    }
                    for (int index = 0; index < terminalSeen; index++)
                    {
                        int item = seenItems[index];
                        if (removalBits[item] == 0)
                        {
                            double probability = selectionProbabilities[removedMask][item];
                            // For a seen never-removable effect, negative collects the expression
                            // directly, and Hits gains it times p.
                            double extended = repeat + probability;
                            double repeated = probability * (1d + (duplicateProbability + probability) *
                                (1d + extended * (1d + extended * (1d + extended * (1d + extended)))));
                            negative += weightedMass * repeated;
                            targetHits[item] += weightedMass * probability * repeated;
                        }
                    }
                    positive += weightedMass * (duplicateProbability * repeatFourth * repeat + momentSum);
                }
                targetAggregate[removedMask] += positive;
                targetNegativeAggregate[removedMask] += negative;
                // Every seen effect's Excluded and NegativeExcluded entries get this path's
                // totals, so the final loop gives those effects no net share of it.
                for (int index = 0; index < terminalSeen; index++)
                {
                    targetExcluded[removedMask * effectCount + seenItems[index]] += positive;
                    targetNegativeExcluded[removedMask * effectCount + seenItems[index]] += negative;
                }
                // Drawing a removable effect still in the pool moves mass to the state without
                // that effect. The amount is the effect's probability times 1 + s·S(w), with s and
                // w recomputed for the smaller pool.
                foreach (int removable in removableItems)
                {
                    if (removalBits[removable] == 0 || (removedMask & removalBits[removable]) != 0)
                    {
                        continue;
                    }
                    int nextMask = removedMask | removalBits[removable];
                    // As above, the smaller pool must still hold more effects than choices − 1.
                    if (choices - 1 >= remainingEffects[nextMask])
                    {
                        continue;
                    }
                    double seenProbability = 0d;
                    double[] nextProbabilities = selectionProbabilities[nextMask];
                    for (int index = 0; index < terminalSeen; index++)
                    {
                        if (removalBits[seenItems[index]] == 0)
                        {
                            seenProbability += nextProbabilities[seenItems[index]];
                        }
                    }
                    double wasted = seenProbability + nullProbabilities[nextMask];
                    double mass = weightedMass * selectionProbabilities[removedMask][removable] *
                        (1d + seenProbability * (1d + wasted * (1d + wasted * (1d + wasted * (1d + wasted)))));
                    targetAggregate[nextMask] += mass;
                    // The removed effect and every seen effect are excluded in the new state, so
                    // the final loop gives them none of this mass.
                    targetExcluded[nextMask * effectCount + removable] += mass;
                    for (int index = 0; index < terminalSeen; index++)
                    {
                        targetExcluded[nextMask * effectCount + seenItems[index]] += mass;
                    }
                }
            }

            // Visits one seen set after offers draws, with its colex rank in index and its members
            // in target.Selected. It gathers the mass reaching the set, either left there by
            // earlier wasted draws or arriving from a one-smaller set by drawing the missing
            // effect. It credits those arrivals to Hits and writes the mass carried forward into
            // the next buffers.
            void Accumulate(int offers, int seenSize, int index, Accumulator target)
            {
                // Cancellation is polled once every 256 subsets.
                if ((index & 255) == 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                }
                int[] seenItems = target.Selected;
                int[] prefix = target.Prefix;
                int[] suffix = target.Suffix;
                double[] targetHits = target.Hits;
                target.VisitedStates++;
                // The removal state follows from the seen set: every seen removable effect has
                // left the pool.
                int removedMask = 0;
                for (int position = 0; position < seenSize; position++)
                {
                    removedMask |= removalBits[seenItems[position]];
                }
                int state = offsets[seenSize] + index;
                // Mass left in this same set by the previous round's wasted draws.
                double reached = duplicateMass[state];
                prefix[0] = 0;
                suffix[seenSize] = 0;
                // prefix and suffix give each parent's rank in constant time. Dropping position i
                // keeps the terms of earlier elements and lowers the k of each later element by
                // one. For {1,3}, prefix is 0, 1, 4 and suffix[1] is 3, so dropping 1 gives rank 3
                // ({3}) and dropping 3 gives rank 1 ({1}).
                for (int position = 0; position < seenSize; position++)
                {
                    prefix[position + 1] = prefix[position] + choose[position + 1][seenItems[position]];
                }
                for (int position = seenSize - 1; position >= 0; position--)
                {
                    suffix[position] = suffix[position + 1] +
                        (position == 0 ? 0 : choose[position][seenItems[position]]);
                }
                for (int position = 0; position < seenSize; position++)
                {
                    int item = seenItems[position];
                    int parent = offsets[seenSize - 1] + prefix[position] + suffix[position + 1];
                    // The parent lacked this effect, so the draw uses the parent's removal state,
                    // obtained by clearing the effect's own bit.
                    double arrival = unseenMass[parent] * selectionProbabilities[removedMask ^ removalBits[item]][item];
                    reached += arrival;
                    targetHits[item] += arrival;
                }
                double continuing = 0d;
                double duplicate = 0d;
                double seenProbability = 0d;
                // Mass is carried forward only while fewer offers have been made than effects
                // remain.
                if (offers < remainingEffects[removedMask])
                {
                    double[] probabilities = selectionProbabilities[removedMask];
                    for (int position = 0; position < seenSize; position++)
                    {
                        if (removalBits[seenItems[position]] == 0)
                        {
                            seenProbability += probabilities[seenItems[position]];
                        }
                    }
                    double wasted = seenProbability + nullProbabilities[removedMask];
                    // series is 1 + w + w² + w³ + w⁴ written in Horner form. With s = 0.25 and an
                    // empty-draw chance of 0.05, w is 0.3 and series is 1.4251, so continuing is
                    // 1.356275·reached and duplicate is 0.0006075·reached.
                    double series = 1d + wasted * (1d + wasted * (1d + wasted * (1d + wasted)));
                    continuing = reached * (1d + seenProbability * series);
                    duplicate = reached * seenProbability * wasted * wasted * wasted * wasted * wasted;
                }
                nextUnseenMass[state] = continuing;
                nextDuplicateMass[state] = duplicate;
                // In the last round, the carried mass goes straight to AccumulateTermination, with
                // s as the duplicate chance.
                if (offers == choices - 2)
                {
                    AccumulateTermination(seenSize, removedMask, continuing, seenProbability, target);
                }
            }
        }
    }
}
