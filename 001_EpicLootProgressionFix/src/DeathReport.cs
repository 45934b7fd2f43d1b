/*
 * Builds the text of the daily death rankings and finds the 24-hour windows they cover. Format
 * turns per-player or per-cause totals into a Discord ansi code block of at most 2000 characters.
 * Each wording comes from the configuration, with a built-in default used when the configured text
 * cleans to nothing. Plain, Name and Clean sanitise every string that enters the block.
 * ResolveZone, LatestDeadline and PreviousDeadline turn the configured zone and hour into the UTC
 * instants that bound a window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace EpicLootProgressionFix;

static class DeathReport
{
    internal sealed class Text
    {
        internal string PlayerTitle = "Death ranking — last 24 hours";
        internal string CauseTitle = "What kills us — last 24 hours";
        internal string OtherPlayers = "Other players:";
        internal string OtherCauses = "Other causes:";
        internal string NoDeaths = "Nobody died.";
        internal string TotalDeaths = "Total deaths:";
        internal string MissingName = "Player";
        internal string UnknownCause = "Unknown";
    }

    internal sealed class Row
    {
        internal string Key = null!;
        internal string Name = null!;
        internal int Count;
        internal DateTime LatestUtc;
    }

    /// <summary>
    /// Cuts at a text-element boundary, so no surrogate pair or combining mark is split, and
    /// appends an ellipsis. With the default limit of 500, a 502-character value whose last element
    /// before the cut starts at 499 keeps 499 characters plus the ellipsis, 500 in all.
    /// </summary>
    internal static string Plain(string? value, string fallback, int limit = 500)
    {
        value = Clean(value);
        if (value.Length == 0) value = Clean(fallback);
        if (value.Length <= limit) return value;
        var end = StringInfo.ParseCombiningCharacters(value).TakeWhile(index => index <= limit - 1).Last();
        return value.Substring(0, end) + "…";
    }

    /// <summary>
    /// Limits by text elements rather than chars, so 60 emoji or accented letters fit whole; no
    /// ellipsis is added here.
    /// </summary>
    internal static string Name(string? value, string fallback)
    {
        value = Plain(value, fallback);
        return StringInfo.ParseCombiningCharacters(value).Length <= 60 ? value : new StringInfo(value).SubstringByTextElements(0, 60);
    }

    /// <summary>
    /// Ties in count fall back to ordinal name, then key, so the order never depends on input
    /// order. Equal counts share a place, so counts 5, 5, 3 print as 1, 1, 3.
    /// </summary>
    internal static string Format(IEnumerable<Row> totals, bool causes, Text wording)
    {
        var defaults = new Text();
        var title = Plain(causes ? wording.CauseTitle : wording.PlayerTitle, causes ? defaults.CauseTitle : defaults.PlayerTitle);
        var overflow = Plain(causes ? wording.OtherCauses : wording.OtherPlayers, causes ? defaults.OtherCauses : defaults.OtherPlayers);
        var missing = Plain(wording.MissingName, defaults.MissingName);
        var unknown = Plain(wording.UnknownCause, defaults.UnknownCause);
        var ranked = totals.Select(row => new Row
        {
            Key = row.Key,
            Count = row.Count,
            Name = causes && row.Key == "unknown" ? Name(unknown, defaults.UnknownCause) : Name(row.Name, causes ? unknown : missing),
        }).OrderByDescending(row => row.Count).ThenBy(row => row.Name, StringComparer.Ordinal).ThenBy(row => row.Key, StringComparer.Ordinal).ToList();
        var total = ranked.Count == 0 ? "" : "\n" + Plain(wording.TotalDeaths, defaults.TotalDeaths) + " " + ranked.Sum(row => (long)row.Count);
        var text = new StringBuilder("```ansi\n" + title + "\n\n");
        if (ranked.Count == 0) text.Append(Plain(wording.NoDeaths, defaults.NoDeaths));
        int shown = 0, previousCount = -1;
        for (int index = 0; index < ranked.Count; index++)
        {
            var row = ranked[index];
            if (row.Count != previousCount) shown = index + 1;
            previousCount = row.Count;
            var line = $"{shown}. {row.Name}: {row.Count}\n";
            var hidden = overflow + " " + (ranked.Count - index) + ".\n";
            // Room is kept for this line, the overflow note when rows remain, the total and the
            // four-character closing fence. The note reserved on earlier rows was never shorter,
            // so the note appended here always fits.
            if (text.Length + line.Length + (index + 1 < ranked.Count ? hidden.Length : 0) + total.Length + 4 > 2000)
            {
                text.Append(hidden);
                break;
            }
            text.Append(line);
        }
        return text.Append(total).Append("\n```").ToString();
    }

    /// <summary>
    /// A blank name means UTC. Only the Warsaw pair is retried under its other naming, and any
    /// other missing zone throws with the name in the message.
    /// </summary>
    internal static TimeZoneInfo ResolveZone(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? "UTC" : name.Trim();
        try { return TimeZoneInfo.FindSystemTimeZoneById(name); }
        catch (TimeZoneNotFoundException exception)
        {
            var alias = name == "Europe/Warsaw" ? "Central European Standard Time" : name == "Central European Standard Time" ? "Europe/Warsaw" : null;
            if (alias != null) { try { return TimeZoneInfo.FindSystemTimeZoneById(alias); } catch (TimeZoneNotFoundException) { } }
            throw new InvalidOperationException("Death leaderboard Report time zone is unavailable: " + name + ". Set a valid time zone and restart.", exception);
        }
    }

    // The deadline is the given hour in the zone's civil time; ambiguous times choose the earlier instant, an invalid
    // time rolls forward to the first valid minute.
    internal static DateTime LatestDeadline(DateTime utcNow, TimeZoneInfo zone, int hour)
    {
        // The larger of the two offsets yields the earlier UTC instant: 02:30 at +02:00 is 00:30
        // UTC, but at +01:00 it is 01:30 UTC.
        DateTime End(DateTime day)
        {
            var local = DateTime.SpecifyKind(day.AddHours(hour), DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
            return zone.IsAmbiguousTime(local) ? new DateTimeOffset(local, zone.GetAmbiguousTimeOffsets(local).Max()).UtcDateTime : TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
        if (hour < 0 || hour > 23) throw new ArgumentOutOfRangeException(nameof(hour));
        var today = TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone).Date;
        var current = End(today);
        // A deadline exactly at now counts as passed. With hour 20, a local time of 18:00 gives
        // yesterday's 20:00, and 21:00 gives today's.
        return current <= utcNow ? current : End(today.AddDays(-1));
    }

    /// <summary>
    /// Starting one tick before a deadline yields the deadline of the day before, and each day is
    /// computed on its own so clock changes are respected.
    /// </summary>
    internal static DateTime PreviousDeadline(DateTime deadlineUtc, TimeZoneInfo zone, int hour) =>
        LatestDeadline(deadlineUtc.AddTicks(-1), zone, hour);

    // Rank rows keep no markup tags, control or format characters, backticks or repeated whitespace.
    internal static string Clean(string? text)
    {
        // Tags go first, so "<b>Ann</b>" keeps only Ann. Newlines and tabs are control characters
        // and vanish rather than becoming spaces. Backticks become apostrophes so a name cannot
        // close the code block.
        var value = Regex.Replace(text ?? "", "<[^>]+>", "");
        var characters = new string(value.Where(character => !char.IsControl(character) && CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format).ToArray()).Replace('`', '\'');
        return Regex.Replace(characters, @"\s+", " ").Trim();
    }
}
