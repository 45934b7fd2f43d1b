/*
 * Turns an item, its rarity and EpicLoot's loaded effect and legendary data into an
 * EnchantProbabilities.Input, matching arrays of effects and value ranges, and a string key.
 * Capture first splits probability between set and unique templates. For each named template it
 * replays GetAvailableEffects for every subset of trigger effects, builds bit masks over that
 * template's candidate pool and a table of how many random effects are rolled, and records one
 * Branch. Output effects are then renumbered into definition order, and everything that feeds the
 * branches is written into Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using BigInteger = System.Numerics.BigInteger;

namespace EpicLootProgressionFix;

// The enchant roll expressed as a distribution the certifier can expand. Everything fed to
// EpicLoot's own routines is what those routines need to replay the same roll; the numbers are
// what let EnchantProbabilities state how that roll lands.
internal sealed class EnchantProbabilityInput
{
    /// <summary>
    /// Fetched by reflection once, when the type is first used; its current Value is read again on
    /// every Capture.
    /// </summary>
    private static readonly ConfigEntry<float> SetChance = (ConfigEntry<float>)
        AccessTools.Field(AccessTools.TypeByName("EpicLoot.Config.ELConfig"), "SetItemDropChance").GetValue(null);

    internal EnchantProbabilities.Input Numbers;
    internal MagicItemEffectDefinition[] Effects;
    internal MagicItemEffectDefinition.ValueDef[] Ranges;
    internal string Key;

    /// <summary>
    /// A ticket's value is 1 minus TicketValue, narrowed to float so comparisons against the float
    /// config chance happen at single precision.
    /// </summary>
    internal static float RangeTicket(int ticket) => (float)(1f - AugmentProbabilities.TicketValue(ticket));

    // Maps a set-drop chance back to the number of tickets out of 2^23 that fall below it, by
    // binary search over the range function itself.
    internal static int SetTickets(float chance)
    {
        // The search finds the first ticket whose value is below chance, which only works if
        // RangeTicket falls as the ticket rises; if none falls below, low ends at 8388608 and the
        // result is 0.
        int low = 0;
        int high = 8388608;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (RangeTicket(mid) < chance) high = mid; else low = mid + 1;
        }

        return 8388608 - low;
    }

    internal static EnchantProbabilityInput Capture(ItemDrop.ItemData item, ItemRarity rarity)
    {
        MagicItemEffectDefinition[] definitions = MagicItemEffectDefinitions.AllDefinitions.Values.ToArray();

        // Rejects any definition with no requirements, one that may be taken more than once, or
        // one with external requirements, since the masks below model only self-exclusion and
        // EffectsExclude.
        if (definitions.Any(d => d.Requirements == null
                                 || !d.Requirements.ExclusiveSelf
                                 || d.Requirements.ExternalRequirements?.Count > 0))
        {
            throw new NotSupportedException("Enchant requirements include repeatable effects or external rules that have not been verified.");
        }

        // Effects that other effects require, plus two that are always tracked.
        string[] triggers = definitions.SelectMany(d => d.Requirements.MustHaveEffectTypes)
                                       .Concat(new[] { MagicEffectType.Throwable, MagicEffectType.Bloodlust })
                                       .Distinct()
                                       .Where(t => MagicItemEffectDefinitions.AllDefinitions.ContainsKey(t))
                                       .ToArray();

        // Capped at 8 triggers so the per-subset list below has at most 256 entries.
        if (triggers.Length > 8)
        {
            throw new NotSupportedException("Enchant prerequisites exceed the verified snapshot size.");
        }

        var counts = LootRoller.GetEffectCountsPerRarity(rarity, true);
        // Tickets returns one more entry than it is given; the extra last entry is the share with
        // no listed count, which goes to cell Resolved(0) below.
        int[] tickets = EnchantProbabilities.Tickets(counts.Select(c => c.Value).ToArray());

        var magic = new MagicItem { Rarity = rarity };
        var templates = new List<(LegendaryInfo Template, EnchantProbabilities.Fraction Gate)>();
        // Stays 0 when no set piece applies, so the unique gate below then receives all 8388608
        // tickets.
        int legendaryTickets = 0;

        if (UniqueLegendaryHelper.AnySetEnabledAt(rarity))
        {
            var setes = UniqueLegendaryHelper.GetAvailableSetPieces(item, magic, rarity);
            if (setes.Count > 0)
            {
                // Every value this takes comes from EpicLoot's own integer window; see SetTickets.
                legendaryTickets = SetTickets(SetChance.Value);
                AddLegendaryTemplates(setes, new EnchantProbabilities.Fraction(legendaryTickets, 23));
            }
        }

        // Uniques share whatever the set roll leaves; for example, 838861 set tickets leave
        // 7549747 for this gate.
        var legendaryGate = new EnchantProbabilities.Fraction(8388608 - legendaryTickets, 23);

        if (UniqueLegendaryHelper.AnyUniqueEnabledAt(rarity))
        {
            AddLegendaryTemplates(UniqueLegendaryHelper.GetAvailableUniques(item, magic, rarity), legendaryGate);
        }
        else
        {
            // With uniques off, the whole remainder becomes one entry with no template.
            templates.Add((null, legendaryGate));
        }

        var input = new EnchantProbabilityInput();
        var output = new List<MagicItemEffectDefinition>();
        var ranges = new Dictionary<string, MagicItemEffectDefinition.ValueDef>();
        var branches = new List<EnchantProbabilities.Branch>();

        // Every template entry becomes a branch, including those with no template or a generic one.
        foreach (var (template, gate) in templates)
        {
            bool named = template != null && !UniqueLegendaryHelper.IsGenericLegendary(template);
            var probe = new MagicItem
            {
                Rarity = rarity,
                SetID = template == null ? null : UniqueLegendaryHelper.GetSetForLegendaryItem(template),
                LegendaryID = named ? template.ID : null
            };

            if (named)
            {
                // Each guaranteed effect is placed on the probe with value 1, and its range comes
                // from ResolveValues, falling back to the rarity's own values when that gives
                // null.
                foreach (var guaranteed in template.GuaranteedMagicEffects)
                {
                    if (MagicItemEffectDefinitions.TryGet(guaranteed.Type, out var guaranteedDefinition))
                    {
                        probe.Effects.Add(new MagicItemEffect(guaranteedDefinition.Type, 1));
                        AddRange(guaranteedDefinition.Type,
                                 UniqueLegendaryHelper.ResolveValues(guaranteed, rarity)
                                 ?? guaranteedDefinition.GetValuesForRarity(rarity));
                    }
                }
            }

            string[] guarantees = probe.Effects.Select(e => e.EffectType).ToArray();

            // Candidate values only move on this list against already-normalised names, so
            // evaluating each subset once and fanning out trigger bits is exact.
            var forTriggers = new List<MagicItemEffectDefinition>[1 << triggers.Length];
            // Each set bit marks one trigger as already present, skipping triggers that are
            // guaranteed anyway; subset 5, for example, adds triggers 0 and 2.
            for (int subset = 0; subset < forTriggers.Length; subset++)
            {
                probe.Effects = guarantees.Select(t => new MagicItemEffect(t, 1)).ToList();
                for (int bit = 0; bit < triggers.Length; bit++)
                {
                    if ((subset & (1 << bit)) != 0 && !guarantees.Contains(triggers[bit]))
                    {
                        probe.Effects.Add(new MagicItemEffect(triggers[bit], 1));
                    }
                }

                forTriggers[subset] = MagicItemEffectDefinitions.GetAvailableEffects(item, probe, -1, true, false, false);
            }

            // The union over all subsets, so no candidate that any trigger state can unlock is
            // missed.
            var universe = new HashSet<string>(forTriggers.SelectMany(p => p).Select(d => d.Type));
            // Every effect any trigger combination can offer, in definition order.
            var effects = definitions.Where(d => universe.Contains(d.Type)).ToArray();

            // The value bounds are recorded for every candidate the walk could reach, not only the
            // index the drawn index happens to land on, so that the certificate holds wherever the
            // walk stops and whatever it is shifted behind.
            foreach (var d in effects) AddRange(d.Type, d.GetValuesForRarity(rarity));

            // Candidates are addressed as bits of a ulong, so a pool of more than 64 cannot be
            // represented.
            if (effects.Length > 64)
            {
                throw new NotSupportedException("Enchant has more than 64 possible random effects for this item.");
            }

            // Bit slot is set when effects[slot] is among types, so every mask uses the same slot
            // order as effects.
            ulong Mask(IEnumerable<string> types)
            {
                var wanted = new HashSet<string>(types);
                ulong mask = 0;
                for (int slot = 0; slot < effects.Length; slot++)
                {
                    if (wanted.Contains(effects[slot].Type)) mask |= 1UL << slot;
                }

                return mask;
            }

            // Which candidates a reservation of each effect removes, against the pool above rather
            // than the whole definition set.
            ulong[] exclusions = effects.Select(d =>
                    Mask(effects.Where(other =>
                        other.Type == d.Type
                        || MagicItemEffectRequirements.EffectsExclude(d.Type, other.Type)).Select(other => other.Type)))
                .ToArray();

            // A named template's guaranteed count replaces the rolled one; guarantees already placed
            // come off it, floored at zero.
            int Resolved(int count) => Math.Max(0, (named && template.GuaranteedEffectCount > 0
                                                        ? template.GuaranteedEffectCount : count) - guarantees.Length);

            // Cells are indexed by how many random effects remain to roll. With counts 1, 2 and 3,
            // no template count and one guarantee, Resolved maps them to 0, 1 and 2, giving three
            // cells, and the remainder ticket also lands in cell 0.
            var table = new EnchantProbabilities.Fraction[(counts.Count == 0 ? Resolved(0) : counts.Max(c => Resolved(c.Key))) + 1];
            for (int i = 0; i < counts.Count; i++)
            {
                table[Resolved(counts[i].Key)] += new EnchantProbabilities.Fraction(tickets[i], 23);
            }

            table[Resolved(0)] += new EnchantProbabilities.Fraction(tickets[counts.Count], 23);

            // TriggerBits gives each candidate the subset bit it sets once picked, or 0 for
            // non-triggers; OutputIndices and Guaranteed point into the shared output list through
            // Emit.
            branches.Add(new EnchantProbabilities.Branch
            {
                Weights = effects.Select(d => d.SelectionWeight).ToArray(),
                Enabled = forTriggers.Select(p => Mask(p.Select(d => d.Type))).ToArray(),
                Exclusions = exclusions,
                TriggerBits  = effects.Select(d => Array.IndexOf(triggers, d.Type) is var i && i >= 0 ? 1 << i : 0).ToArray(),
                OutputIndices = effects.Select(d => Emit(d.Type)).ToArray(),
                Guaranteed = guarantees.Select(Emit).ToArray(),
                Counts = table,
                Weight = gate
            });
        }

        // Output effects are renumbered into the definitions' own order, so the result does not
        // depend on the order in which templates were visited.
        var canonical = definitions.Where(d => output.Contains(d)).ToArray();
        // remap[i] is where output[i] sits in canonical; both hold the same definitions, so every
        // index resolves.
        var remap = output.Select(d => Array.IndexOf(canonical, d)).ToArray();
        foreach (var b in branches)
        {
            b.OutputIndices = b.OutputIndices.Select(i => remap[i]).ToArray();
            b.Guaranteed = b.Guaranteed.Select(i => remap[i]).ToArray();
        }
        output = canonical.ToList();

        input.Effects = canonical;
        // A range is null for an effect that no definition supplied values for.
        input.Ranges = output.Select(d => ranges.TryGetValue(d.Type, out var range) ? range : null).ToArray();
        input.Numbers = new EnchantProbabilities.Input { EffectCount = output.Count, Branches = branches.ToArray() };

        // Only what feeds EnchantProbabilities keys it.
        var key = new StringBuilder();
        foreach (var d in output) key.Append(d.Type).Append('|');
        foreach (var b in branches)
        {
            key.Append(';').Append(b.Weight.Numerator).Append('/').Append(b.Weight.Bits);
            foreach (var c in b.Counts) key.Append(':').Append(c.Numerator).Append('/').Append(c.Bits);
            // Float weights are written as their raw bit pattern, so two keys differ whenever the
            // exact values do.
            foreach (var w in b.Weights) key.Append(',').Append(BitConverter.ToInt32(BitConverter.GetBytes(w), 0));
            key.Append('|').Append(string.Join(",", b.Enabled)).Append('|').Append(string.Join(",", b.Exclusions))
               .Append('|').Append(string.Join(",", b.TriggerBits))
               .Append('|').Append(string.Join(",", b.OutputIndices))
               .Append('|').Append(string.Join(",", b.Guaranteed));
        }

        input.Key = key.ToString();
        return input;

        // Splits share among templates by their selection weights, dropping those with zero
        // tickets; the leftover ticket share becomes an entry with no template.
        void AddLegendaryTemplates(List<LegendaryInfo> source, EnchantProbabilities.Fraction share)
        {
            int[] weights = EnchantProbabilities.Tickets(source.Select(t => t.SelectionWeight).ToArray());
            for (int s = 0; s < source.Count; s++)
            {
                if (weights[s] > 0)
                {
                    templates.Add((source[s], share * new EnchantProbabilities.Fraction(weights[s], 23)));
                }
            }

            if (weights[source.Count] > 0)
            {
                templates.Add((null, share * new EnchantProbabilities.Fraction(weights[source.Count], 23)));
            }
        }

        // The first value is copied, so later widening never changes the definition's own object;
        // later values only widen MinValue and MaxValue and keep the first Increment.
        void AddRange(string type, MagicItemEffectDefinition.ValueDef value)
        {
            if (value == null) return;

            if (!ranges.TryGetValue(type, out var known))
            {
                ranges[type] = new MagicItemEffectDefinition.ValueDef
                {
                    MinValue = value.MinValue,
                    MaxValue = value.MaxValue,
                    Increment = value.Increment
                };
                return;
            }

            known.MinValue = Math.Min(known.MinValue, value.MinValue);
            known.MaxValue = Math.Max(known.MaxValue, value.MaxValue);
        }

        // Returns the effect's position in output, appending its definition on first use, so each
        // effect gets one index shared by every branch.
        int Emit(string type)
        {
            int index = output.FindIndex(d => d.Type == type);
            if (index < 0)
            {
                index = output.Count;
                output.Add(MagicItemEffectDefinitions.Get(type));
            }

            return index;
        }
    }
}
