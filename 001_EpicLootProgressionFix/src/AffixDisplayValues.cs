/*
 * Turns raw effect values into the numbers and strings shown in effect text. Initialize registers
 * per-effect display-value builders with EpicLoot, while Format, Number and Generic render single
 * values, whole value tokens and the float arguments of a display template, and the other patches
 * in this add-on call these helpers. Drop-count effects always show as whole, non-negative counts.
 */
using HarmonyLib;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EpicLootProgressionFix
{
    internal static class AffixDisplayValues
    {
        /// <summary>
        /// Matches template placeholders such as {0} or {1:0.#}, capturing the argument index in
        /// group 1 and the optional format in group 2.
        /// </summary>
        private static readonly Regex Arguments = new Regex(@"\{(\d+)(?::([^}]+))?\}");
        /// <summary>
        /// Finds standalone numbers with an optional sign, a dot or comma decimal part and an
        /// exponent, skipping digits that touch a word character or dot on either side or follow a
        /// '#'.
        /// </summary>
        internal static readonly Regex Numbers = new Regex(@"(?<![\w#.])[+-]?\d+(?:[.,]\d+)?(?:[Ee][+-]?\d+)?(?![\w.])");
        private static readonly AccessTools.FieldRef<bool> InConversion =
            AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(EpicLoot.MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch), "_inSkillsAsSkills"));

        internal static bool IsDropCount(string effectType)
        {
            return effectType == EpicLoot.MagicEffectType.IncreaseMiningDrop ||
                   effectType == EpicLoot.MagicEffectType.IncreaseTreeDrop;
        }

        internal static void Initialize()
        {
            // Truncates, then clamps at zero, so 2.7 shows as 2 and -1 as 0.
            foreach (string type in new[] { EpicLoot.MagicEffectType.IncreaseMiningDrop, EpicLoot.MagicEffectType.IncreaseTreeDrop })
                EpicLoot.MagicItem.RegisterDisplayValues(type, value => new object[] { Math.Max(0, (int)value) });
            EpicLoot.MagicItem.RegisterDisplayValues(EpicLoot.MagicEffectType.BlockAsDodgeAsBlock, value =>
            {
                Player player = Player.m_localPlayer;
                // With no local player the two converted amounts show as zero.
                return player == null ? new object[] { value, 0f, 0f } : new object[] {
                    value,
                    (float)Converted(player, Skills.SkillType.Dodge, value),
                    (float)Converted(player, Skills.SkillType.Blocking, value) };
            });
            EpicLoot.MagicItem.RegisterDisplayValues(EpicLoot.MagicEffectType.BlockAsWoodCuttingAndPickaxes, value =>
            {
                Player player = Player.m_localPlayer;
                return new object[] { value, player == null ? 0 : Converted(player, Skills.SkillType.WoodCutting, value) + Converted(player, Skills.SkillType.Pickaxes, value) };
            });
        }

        private static int Converted(Player player, Skills.SkillType source, float value)
        {
            // The previous flag value is restored in finally, so nested calls and exceptions from
            // GetSkillFactor leave it as it was. The cast truncates: a factor of 0.5 and a value
            // of 15 give 7.
            bool old = InConversion();
            InConversion() = true;
            try { return (int)(player.GetSkills().GetSkillFactor(source) * value); }
            finally { InConversion() = old; }
        }

        internal static string Format(object value, string preferredFormat, CultureInfo culture)
        {
            // Floats ignore the preferred format and show at most two decimals with trailing zeros
            // dropped: 1.5 gives "1.5", 2 gives "2" and 1.234 gives "1.23".
            if (value is float number)
                return ((double)number).ToString("0.##", culture);
            return value is IFormattable formattable
                ? formattable.ToString(preferredFormat, culture)
                : value.ToString();
        }

        internal static string Number(string effectType, float value)
        {
            return IsDropCount(effectType)
                ? Math.Max(0, (int)value).ToString(CultureInfo.CurrentCulture)
                : Format(value, null, CultureInfo.CurrentCulture);
        }

        internal static string Generic(string effectType, string token)
        {
            // A comma decimal is read as a dot, so "1,5" becomes 1.5, and a match that still fails
            // to parse is kept as written.
            return Numbers.Replace(token, match =>
                float.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? Number(effectType, value)
                    : match.Value);
        }

        internal static object[] FormatArguments(string template, object[] arguments)
        {
            // Works on a shallow copy, so the caller's array is unchanged. Placeholders are read
            // from the localized template because only that text shows which format each argument
            // gets. Out-of-range indexes and non-float arguments are skipped, and when an index
            // appears twice the later placeholder's format wins.
            var formatted = (object[])arguments.Clone();
            foreach (Match token in Arguments.Matches(Localization.instance.Localize(template)))
            {
                int index = int.Parse(token.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index < arguments.Length && arguments[index] is float)
                    formatted[index] = Format(arguments[index], token.Groups[2].Success ? token.Groups[2].Value : null, CultureInfo.CurrentCulture);
            }
            return formatted;
        }
    }
}
