using System;
using System.Collections.Generic;

namespace ElvoNo
{
    /// <summary>
    /// One non-blank line of the batch input. Input is null when the line is invalid or a
    /// duplicate; Error is null when the line is valid.
    /// </summary>
    public sealed class BatchInputLine
    {
        public string Original { get; set; }
        public TrackLookupInput Input { get; set; }
        public string Error { get; set; }
    }

    public static class BatchInputParser
    {
        /// <summary>
        /// Returns one entry per non-blank line, trimmed and in order. Duplicates are found by
        /// cache key compared ordinally, as the track cache compares its keys, so Spotify IDs that
        /// differ only in case stay separate; the later line is marked as the duplicate.
        /// </summary>
        public static List<BatchInputLine> Parse(string text)
        {
            var lines = new List<BatchInputLine>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in (text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;
                TrackLookupInput input; string error;
                if (!TrackLookupInput.TryParse(trimmed, out input, out error)) lines.Add(new BatchInputLine { Original = trimmed, Error = error });
                else if (!keys.Add(input.CacheKey)) lines.Add(new BatchInputLine { Original = trimmed, Error = L.T("Doppelter Eintrag.", "Duplicate entry.") });
                else lines.Add(new BatchInputLine { Original = trimmed, Input = input });
            }
            return lines;
        }
    }
}
