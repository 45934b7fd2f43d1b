/*
 * Decides how affix numbers appear in EpicLoot text. Initialize registers display-value functions:
 * drop-count effects become whole non-negative counts, and the two conversion effects add the
 * local player's converted skill amounts, or zeros when there is no player. The formatting helpers
 * are shared with the other patches, and AffixTextFormatting sends every FormatDisplayText call
 * through FormatArguments so float arguments arrive already formatted.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using Valheim.SettingsGui;

namespace EpicLootProgressionFix;

internal static class AffixDisplayValues
{
    /// <summary>
    /// Matches placeholders such as {0} or {1:0.0}; group 1 is the index and group 2 the optional
    /// format.
    /// </summary>
    private static readonly Regex Arguments = new(@"\{(\d+)(?::([^}]+))?\}");
    /// <summary>
    /// Matches standalone numbers with an optional sign, one decimal part using . or , and an
    /// exponent. The lookarounds skip digits inside words, after # or beside a dot, so "+12.5%"
    /// yields "+12.5" while "v1.2.3" yields nothing.
    /// </summary>
    internal static readonly Regex Numbers = new(@"(?<![\w#.])[+-]?\d+(?:[.,]\d+)?(?:[Ee][+-]?\d+)?(?![\w.])");
    private static readonly AccessTools.FieldRef<bool> InConversion = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(EpicLoot.MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch), "_inSkillsAsSkills"));

    internal static bool IsDropCount(string effectType) => effectType is EpicLoot.MagicEffectType.IncreaseMiningDrop or EpicLoot.MagicEffectType.IncreaseTreeDrop;

    internal static void Initialize()
    {
        foreach (var effect in new[] { EpicLoot.MagicEffectType.IncreaseMiningDrop, EpicLoot.MagicEffectType.IncreaseTreeDrop })
        {
            // Truncates toward zero, then clamps, so 2.7 shows as 2 and -1 as 0.
            EpicLoot.MagicItem.RegisterDisplayValues(effect, value => [Math.Max(0, (int)value)]);
        }

        EpicLoot.MagicItem.RegisterDisplayValues(EpicLoot.MagicEffectType.BlockAsDodgeAsBlock, value =>
        {
            var player = Player.m_localPlayer;
            return player == null ? [value, 0f, 0f] : [value, (float)Converted(player, Skills.SkillType.Dodge, value), (float)Converted(player, Skills.SkillType.Blocking, value)];
        });
        EpicLoot.MagicItem.RegisterDisplayValues(EpicLoot.MagicEffectType.BlockAsWoodCuttingAndPickaxes, value =>
        {
            var player = Player.m_localPlayer;
            return [value, player == null ? 0 : Converted(player, Skills.SkillType.WoodCutting, value) + Converted(player, Skills.SkillType.Pickaxes, value)];
        });
    }

    private static int Converted(Player player, Skills.SkillType source, float value)
    {
        // The EpicLoot flag is raised only around GetSkillFactor and restored in finally, so
        // nesting or an exception leaves it as found. The product is truncated, e.g. 0.35 × 20 =
        // 7.
        var previous = InConversion();
        InConversion() = true;
        try
        {
            return (int)(player.GetSkills().GetSkillFactor(source) * value);
        }
        finally
        {
            InConversion() = previous;
        }
    }

    internal static string Format(object value, string? preferredFormat, CultureInfo culture)
    {
        if (value is float number)
        {
            // Floats ignore preferredFormat: 3f prints "3", 2.5f prints "2.5" and 12.345f prints
            // "12.35".
            return ((double)number).ToString("0.##", culture);
        }

        return value is IFormattable formattable ? formattable.ToString(preferredFormat, culture) : value.ToString();
    }

    internal static string Number(string effectType, float value) => IsDropCount(effectType)
        ? Math.Max(0, (int)value).ToString(CultureInfo.CurrentCulture)
        : Format(value, null, CultureInfo.CurrentCulture);

    internal static string Generic(string effectType, string token) => Numbers.Replace(token, match =>
        float.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? Number(effectType, value) : match.Value);

    internal static object[] FormatArguments(string template, object[] arguments)
    {
        // A copy keeps the caller's array intact. Only float arguments named by a placeholder in
        // the localized template become strings, and out-of-range indexes are skipped.
        var formatted = (object[])arguments.Clone();
        foreach (Match match in Arguments.Matches(Localization.instance.Localize(template)))
        {
            var index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (index < arguments.Length && arguments[index] is float)
            {
                formatted[index] = Format(arguments[index], match.Groups[2].Success ? match.Groups[2].Value : null, CultureInfo.CurrentCulture);
            }
        }

        return formatted;
    }
}

[HarmonyPatch(typeof(EpicLoot.MagicItem), nameof(EpicLoot.MagicItem.FormatDisplayText))]
internal
static class AffixTextFormatting
{
    private static void Prefix(string displayText, ref object[] args) => args = AffixDisplayValues.FormatArguments(displayText, args);
}
