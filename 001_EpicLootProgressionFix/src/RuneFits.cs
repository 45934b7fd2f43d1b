/*
 * What gear a rune's enchantment fits, read from the effect definition's requirements, for the
 * rune's description: whether it can be etched, the gear, the rules always listed and the details
 * listed only when effect details are shown.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;

namespace EpicLootProgressionFix;

internal static class RuneFits
{
    internal sealed class Result
    {
        internal bool Etchable;
        internal string Gear;
        internal List<string> Rules = new List<string>();
        internal List<string> Details = new List<string>();
    }

    /// <summary>
    /// Null for an unknown effect type.
    /// </summary>
    internal static Result For(string effectType)
    {
        if (!MagicItemEffectDefinitions.TryGet(effectType, out MagicItemEffectDefinition definition)) return null;
        MagicItemEffectRequirements requirements = definition.Requirements ?? new MagicItemEffectRequirements();
        // An effect that never rolls can't replace a rolled enchantment.
        Result result = new Result { Etchable = !requirements.NoRoll, Gear = requirements.ItemUsesHealthOnAttack == true ? "gear that costs health to attack with" : "gear this enchantment can roll on" };
        if (requirements.AllowedRarities.Count > 0) result.Rules.Add("Only on " + string.Join(", ", requirements.AllowedRarities) + " gear.");
        if (requirements.ExcludedRarities.Count > 0) result.Rules.Add("Not on " + string.Join(", ", requirements.ExcludedRarities) + " gear.");
        if (requirements.MustHaveEffectTypes.Count > 0) result.Rules.Add("Needs " + string.Join(" or ", requirements.MustHaveEffectTypes.Select(Name)) + ".");
        if (requirements.ExclusiveEffectTypes.Count > 0) result.Details.Add("Not with " + string.Join(", ", requirements.ExclusiveEffectTypes.Select(Name)) + ".");
        if (requirements.ExclusiveSelf) result.Details.Add("Only once on an item.");
        return result;
    }

    private static string Name(string effectType) =>
        MagicItemEffectDefinitions.TryGet(effectType, out MagicItemEffectDefinition definition) && !string.IsNullOrEmpty(definition.DisplayText)
            ? Localization.instance.Localize(definition.DisplayText) : effectType;
}
