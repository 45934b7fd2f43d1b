/*
 * Builds rune names and descriptions from the rune's single enchantment and patches EpicLoot's
 * display name, description and tooltip header to use them. Effect decides whether an item counts;
 * the postfixes change nothing when it returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class RuneNames
{
    /// <summary>
    /// Null for set runes and for runes without exactly one effect.
    /// </summary>
    internal static MagicItemEffect Effect(ItemDrop.ItemData item)
    {
        if (!RuneStacks.IsRune(item) || item.IsSetRune()) return null;
        System.Collections.Generic.List<MagicItemEffect> effects = item.GetMagicItem()?.Effects;
        return effects?.Count == 1 ? effects[0] : null;
    }

    internal static string Name(MagicItemEffect effect)
    {
        // Formats the effect's display text with EpicLoot's private helpers and strips rich-text
        // tags; text that is empty after stripping gives null, so the caller keeps the original
        // name.
        return MagicItemEffectDefinitions.TryGet(effect.EffectType, out MagicItemEffectDefinition definition)
            && Tags.Replace(FormatText(definition.DisplayText, DisplayArguments(effect.EffectType, effect.EffectValue)), "").Trim() is { Length: > 0 } text
            ? "Rune: " + text
            : null;
    }

    internal static string Description(MagicItemEffect effect)
    {
        RuneFits.Result fits = RuneFits.For(effect.EffectType);
        // With no fit data the rune is treated as etchable.
        bool etchable = fits?.Etchable ?? true;
        string text;
        if (!ShardSocketManager.RuneSocketingEnabled)
        {
            text = "Holds one enchantment. To use it, etch it over one of an item's enchantments in the enchanting table's Runes tab; that uses up the rune.";
        }
        else
        {
            string removal;
            // The removal wording follows the socket removal policy for this rune's effect.
            switch (ShardSocketManager.GetRemovalPolicy(ShardType.Rune, effect))
            {
                case SocketRemoval.Destroy:
                    removal = "taking it out destroys it";
                    break;
                case SocketRemoval.Forbidden:
                    removal = "it can't be taken out";
                    break;
                default:
                    removal = "you can take it out again";
                    break;
            }
            text = "Holds one enchantment. Drag it into a socket on gear it fits; " + removal + "." + (etchable ? " Or etch it over one of an item's enchantments in the enchanting table's Runes tab; that uses up the rune." : " It can't be etched.");
        }
        // Without fit data the text ends before any "Fits" section.
        if (fits == null) return text;
        // Rules are always listed; Details only when effect details are shown.
        IEnumerable<string> lines = fits.Rules.Concat(MagicItem.ShowEffectDetails ? fits.Details : Enumerable.Empty<string>());
        return text + "\n\nFits " + fits.Gear + "." + string.Concat(lines.Select(line => "\n" + line));
    }

    private static readonly Regex Tags = new Regex("<[^>]*>");
    /// <summary>
    /// Private MagicItem methods bound once as delegates; binding fails when the class is first
    /// used if their signatures differ.
    /// </summary>
    private static readonly System.Func<string, float, object[]> DisplayArguments = AccessTools.MethodDelegate<System.Func<string, float, object[]>>(AccessTools.Method(typeof(MagicItem), "GetDisplayArgs"));

    private static readonly System.Func<string, object[], string> FormatText = AccessTools.MethodDelegate<System.Func<string, object[], string>>(AccessTools.Method(typeof(MagicItem), "FormatDisplayText"));
}

[HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.GetDisplayName))]
internal static class RuneDisplayName
{
    private static void Postfix(ItemDrop.ItemData itemData, ref string __result)
    {
        MagicItemEffect effect = RuneNames.Effect(itemData);
        if (effect != null) __result = RuneNames.Name(effect) ?? __result;
    }
}

[HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.GetDescription))]
internal static class RuneDescription
{
    private static void Postfix(ItemDrop.ItemData itemData, ref string __result)
    {
        MagicItemEffect effect = RuneNames.Effect(itemData);
        // The game's description is replaced entirely, not appended to.
        if (effect != null) __result = RuneNames.Description(effect);
    }
}

[HarmonyPatch]
internal static class RuneMaterialLine
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(MagicTooltipContext.Gatherer, "GatherHeader");

    private static void Postfix(object __instance)
    {
        // Item and tooltip data come from the gatherer's private fields through
        // MagicTooltipContext.
        if (RuneNames.Effect((ItemDrop.ItemData)MagicTooltipContext.Item.GetValue(__instance)) != null) ((EpicLoot.ItemTooltipData)MagicTooltipContext.Data.GetValue(__instance)).MaterialRarity = -1;
    }
}
