using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MacPad.Host.Video;

/// <summary>
/// Rate-limits repeated ffmpeg stderr lines so diagnosing a bad playback does not drown
/// the log: keep the first few occurrences of each distinct message, then count the
/// repeats and report the count periodically and when the stream ends.
/// </summary>
/// <remarks>
/// Pointer values and digits are collapsed before comparing, so re-opened connections
/// and contexts still count as the same pattern.
/// </remarks>
internal sealed class FfmpegStderrThrottle
{
    /// <summary>Occurrences of a pattern logged verbatim before suppression starts.</summary>
    internal const int LinesLoggedPerPattern = 3;

    /// <summary>Minimum interval between summary log lines for one pattern.</summary>
    internal const long SummaryIntervalMs = 60_000;

    /// <summary>Upper bound on distinct remembered patterns, so a truly random stderr stream cannot grow memory.</summary>
    internal const int MaximumPatterns = 256;

    private const int MaximumPatternLength = 160;

    // Log pointers such as "0x000061a000002300" identify objects (log contexts, packets,
    // codec contexts); keeping them distinct would defeat the grouping. They only ever
    // follow an "@ " marker, which keeps words ending in "x" or "X" intact.
    private static readonly Regex LogContextPointer = new(
        @"(?<=@ )(?:0x)?[0-9A-Fa-f]+",
        RegexOptions.CultureInvariant);
    private static readonly Regex Digits = new(@"\d+", RegexOptions.CultureInvariant);

    private sealed class Group
    {
        public int Seen;
        public int Suppressed;
        public int SuppressedTotal;
        public long SuppressedSinceMs;
    }

    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();

    /// <summary>
    /// The normalized pattern for a stderr line, used both to group lines and as the body
    /// of the summary. Pointers and digits are collapsed so "@ 0x1b2" and "@ 0x3c4" match.
    /// </summary>
    internal static string Normalize(string line)
    {
        string collapsed = Digits.Replace(LogContextPointer.Replace(line, "P"), "N").Trim();
        return collapsed.Length <= MaximumPatternLength ? collapsed : collapsed[..MaximumPatternLength] + "…";
    }

    /// <summary>
    /// Records a stderr line and reports whether it should be logged verbatim. When the
    /// pattern exceeds its allowance, <paramref name="summary"/> may be set with a
    /// "N similar lines suppressed" line that is now due.
    /// </summary>
    public bool Observe(string line, long nowMs, out string? summary)
    {
        summary = null;
        string pattern = Normalize(line);
        if (!_groups.TryGetValue(pattern, out Group? group))
        {
            // Unbounded growth from a pathological stream is worse than repeating a little
            // old news, so past the cap the line is logged verbatim as before.
            if (_groups.Count >= MaximumPatterns)
            {
                return true;
            }

            group = new Group();
            _groups.Add(pattern, group);
            _order.Add(pattern);
        }

        group.Seen++;
        if (group.Seen <= LinesLoggedPerPattern)
        {
            return true;
        }

        if (group.Suppressed == 0)
        {
            group.SuppressedSinceMs = nowMs;
        }

        group.Suppressed++;
        group.SuppressedTotal++;
        long sinceMs = nowMs - group.SuppressedSinceMs;
        if (sinceMs >= SummaryIntervalMs)
        {
            summary = $"ffmpeg stderr: {group.Suppressed} similar lines suppressed in the last {sinceMs / 1000}s: {pattern}";
            group.Suppressed = 0;
        }

        return false;
    }

    /// <summary>
    /// Summary lines for every pattern with suppressions that were never reported, called
    /// when the stderr stream ends so nothing is silently dropped.
    /// </summary>
    public List<string> Finish(int processId)
    {
        var summaries = new List<string>();
        foreach (string pattern in _order)
        {
            Group group = _groups[pattern];
            if (group.Suppressed == 0)
            {
                continue;
            }

            summaries.Add(
                $"ffmpeg pid={processId} stderr ended: {group.Suppressed} more similar lines suppressed " +
                $"({group.SuppressedTotal} in total): {pattern}");
            group.Suppressed = 0;
        }

        return summaries;
    }
}
