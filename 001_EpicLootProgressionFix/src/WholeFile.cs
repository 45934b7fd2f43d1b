/*
 * Reads line-based files that may end in a partial line, and replaces files through a staging
 * copy. CompleteLines drops everything after the last newline, saving the full original beside the
 * file first, then returns the non-blank lines. Replace writes a .tmp file and swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EpicLootProgressionFix;

/// <summary>
/// Reads and replaces a UTF-8 text file without exposing another process to a half-written original. An
/// incomplete final line, the signature of a power loss, is kept aside and removed from the file.
/// </summary>
internal static class WholeFile
{
    internal static IEnumerable<string> CompleteLines(string path)
    {
        var data = File.ReadAllBytes(path);
        // The index just after the last newline, or 0 when there is none, so a file with no
        // newline is treated as wholly incomplete and emptied.
        var end = Array.LastIndexOf(data, (byte)'\n') + 1;
        if (end != data.Length)
        {
            // Keep the interrupted bytes beside the file instead of overwriting the only evidence.
            var evidence = path + ".incomplete-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N");
            // The evidence copy holds the whole original and is written before the file is
            // shortened.
            File.WriteAllBytes(evidence, data);
            Replace(path, data.Take(end).ToArray());
        }
        // Lines are split on '\n' only and blank or whitespace-only lines are dropped; the filter
        // runs lazily on enumeration.
        return System.Text.Encoding.UTF8.GetString(data, 0, end).Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line));
    }

    internal static void Replace(string path, byte[] bytes, bool dataDurable = true)
    {
        var staging = path + ".tmp";
        // FileShare.None keeps others from opening the staging file while it is written.
        using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) also flushes to disk, so the bytes are durable before the swap.
            stream.Flush(dataDurable);
        }
        // File.Replace swaps the staging file in; a missing target is simply moved into place.
        if (File.Exists(path)) File.Replace(staging, path, null);
        else File.Move(staging, path);
    }
}
