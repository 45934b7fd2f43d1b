/*
 * Turns augment weights into rounded per-item chances of being offered. Small pools use
 * probability intervals and accept them only when every item's interval rounds to one value;
 * otherwise the exact calculation is rounded. Ticket helpers map a float cumulative weight onto
 * 2^23 evenly spaced ticket values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace EpicLootProgressionFix;

// Probabilities, in hundredths of a percent, of each augment being among the offered choices.
internal static class AugmentProbabilities
{
    /// <summary>
    /// 2^23 ticket values t / 2^23 are all exact as floats, since floats carry 24 significant bits.
    /// </summary>
    internal const int TicketCount = 1 << 23;
    internal const float TicketScale = 1f / TicketCount;
    internal static float TicketValue(int ticket) => ticket * TicketScale;

    /// <summary>
    /// Binary search for the first ticket whose scaled value exceeds the cumulative weight, which
    /// equals how many tickets lie at or below it. Example: total 4 and cumulative 1 gives 2^21 +
    /// 1, tickets 0 through 2^21.
    /// </summary>
    internal static int TicketsAtOrBelow(float cumulative, float total)
    {
        int low = 0, high = TicketCount;
        while (low < high)
        {
            var middle = low + ((high - low) / 2);
            if (TicketValue(middle) * total <= cumulative) low = middle + 1; else high = middle;
        }

        return low;
    }

    /// <summary>
    /// Stepping the raw bits moves a positive finite double to its neighbour below or above.
    /// </summary>
    private static double Down(double value) => BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) - 1);
    private static double Up(double value) => BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) + 1);
    /// <summary>
    /// Both bounds are widened outward by a step before and after adding one half, then floored, so
    /// a result counts as stable only when rounding cannot depend on floating error. Example:
    /// 0.12301 to 0.12303 becomes 1230.6 and 1230.8, both flooring to 1230, so 12.30%; bounds
    /// straddling 1234.5 give different floors and fail.
    /// </summary>
    internal static bool Rounded(AugmentProbabilityIntervals.Bounds probability, out int hundredths)
    {
        var low = probability.Low <= 0d ? 0d : Down(Down(probability.Low * 10000d) + 0.5d);
        var high = probability.High >= 1d ? 10000d : Up(Up(probability.High * 10000d) + 0.5d);
        hundredths = (int)Math.Floor(low);
        return hundredths == (int)Math.Floor(high);
    }

    /// <summary>
    /// Decimal division keeps 1230 as exactly 12.30 before formatting in the current culture.
    /// </summary>
    internal static string Format(int hundredths) =>
        (hundredths / 100m).ToString("0.00", CultureInfo.CurrentCulture) + "%";

    internal static int[] Calculate(float[] weights, bool[] removable, int choices) =>
        CalculateCancellable(weights, removable, choices, CancellationToken.None);

    internal static int[] CalculateCancellable(float[] weights, bool[] removable, int choices,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (weights.Length != removable.Length || choices < 0 ||
            weights.Any(weight => float.IsNaN(weight) || float.IsInfinity(weight) || weight <= 0f))
        {
            throw new ArgumentException("Augment weights must be finite and positive, with matching removal rules.");
        }
        // Each weight can be finite while their float sum overflows.
        if (float.IsInfinity(weights.Sum(weight => weight)))
            throw new ArgumentException("The native augment total weight is not finite.");
        // An empty pool or zero choices returns all zeros.
        if (weights.Length == 0 || choices == 0) return new int[weights.Length];
        choices = Math.Min(choices, weights.Length);

        // Small pools try the interval bounds first; the exact count is used when rounding is ambiguous.
        if (choices <= 6 && weights.Length <= 64 && removable.Count(value => value) <= 8)
        {
            var intervals = AugmentProbabilityIntervals.Calculate(weights, removable, choices, cancellation);
            var rounded = new int[weights.Length];
            var stable = true;
            for (var item = 0; item < intervals.Length; item++)
                stable &= Rounded(intervals[item], out rounded[item]);
            // Any ambiguous item discards the whole interval result.
            if (stable) return rounded;
        }

        var exact = AugmentProbabilityExact.Calculate(weights, removable, choices, cancellation);
        // Each exact probability is rounded against the shared denominator.
        return exact.Masses.Select(value => AugmentProbabilityExact.Round(value, exact.Work)).ToArray();
    }
}
