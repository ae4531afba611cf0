/*
 * Turns a list of found tracks into three export texts: a JSON package, a readable TXT report and
 * a CSV table. Each builder first runs the entries through ValidateBatch, which copies them to an
 * array and throws ArgumentException for an empty batch or for any entry lacking a track or links,
 * so nothing is built from a partly unusable batch. The JSON builder reuses the single-track
 * object builder and adds the typed input. The TXT and CSV builders order platforms by
 * PlatformNames.Order, then by key. Each call stamps its own current UTC time, so separate builds
 * of one batch can show different export times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    /// <summary>
    /// One found track of a batch search: the line as typed, its Spotify id and the result.
    /// </summary>
    public sealed class TrackExportEntry
    {
        /// <summary>
        /// The line as the user typed it. The JSON and TXT builders write an empty string when it
        /// is null.
        /// </summary>
        public string Input { get; set; }
        public string SpotifyId { get; set; }
        public TrackResult Track { get; set; }
    }

    /// <summary>
    /// Builds the batch export of the track batch search in the formats of the single-track
    /// package (JSON, TXT) plus a CSV table, as AlbumPackageExporter does for albums.
    /// </summary>
    public static class BatchTrackPackageExporter
    {
        public static string BuildJson(IEnumerable<TrackExportEntry> entries)
        {
            var validated = ValidateBatch(entries);
            // Each object comes from the single-track exporter, so every track in the batch JSON
            // has the same shape as in a single package, plus an input field holding the typed
            // line.
            var tracks = validated.Select(entry =>
            {
                var track = TrackPackageExporter.TrackObject(entry.Track, entry.SpotifyId);
                track["input"] = entry.Input ?? string.Empty;
                return track;
            }).ToArray();
            var package = new Dictionary<string, object> {
                { "format", "allador-link-package" },
                { "version", 1 },
                { "exported_utc", DateTime.UtcNow.ToString("o") },
                { "tracks", tracks }
            };
            // MaxJsonLength is raised because JavaScriptSerializer throws when its output would
            // exceed that limit, and a large batch could otherwise reach it.
            return new JavaScriptSerializer { MaxJsonLength = 33554432 }.Serialize(package);
        }

        public static string BuildText(IEnumerable<TrackExportEntry> entries)
        {
            var validated = ValidateBatch(entries); var builder = new StringBuilder();
            builder.AppendLine("ALLADOR TRACK PACKAGE");
            builder.AppendLine("Version: 1");
            builder.AppendLine("Exported UTC: " + DateTime.UtcNow.ToString("o"));
            // Tracks are numbered from 1 in batch order; the third entry, for example, is written
            // as TRACK 3.
            for (int i = 0; i < validated.Length; i++)
            {
                var track = validated[i].Track;
                builder.AppendLine(); builder.AppendLine("TRACK " + (i + 1));
                builder.AppendLine("Input: " + (validated[i].Input ?? string.Empty));
                builder.AppendLine("Title: " + (track.Title ?? string.Empty));
                builder.AppendLine("Artist: " + (track.Artist ?? string.Empty));
                builder.AppendLine("ISRC: " + (track.Isrc ?? string.Empty));
                builder.AppendLine("Spotify Track ID: " + (validated[i].SpotifyId ?? string.Empty));
                builder.AppendLine("Cover: " + (track.CoverUrl ?? string.Empty));
                builder.AppendLine("PLATFORM LINKS");
                foreach (var link in track.Links.OrderBy(item => PlatformNames.Order(item.Key)).ThenBy(item => item.Key))
                    builder.AppendLine(PlatformNames.Display(link.Key) + ": " + link.Value);
            }
            return builder.ToString();
        }

        public static string BuildCsv(IEnumerable<TrackExportEntry> entries)
        {
            var validated = ValidateBatch(entries);
            // The columns are the union of all platforms in the batch, in the same order as the
            // TXT links. Keys that differ only in case are listed once.
            var platforms = validated.SelectMany(entry => entry.Track.Links.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(key => PlatformNames.Order(key)).ThenBy(key => key).ToArray();
            var builder = new StringBuilder();
            builder.AppendLine(string.Join(",", new[] { "input", "title", "artist", "isrc", "spotify_track_id", "cover_url" }.Concat(platforms).Select(AlbumPackageExporter.Csv).ToArray()));
            foreach (var entry in validated)
            {
                var values = new List<string> { entry.Input, entry.Track.Title, entry.Track.Artist, entry.Track.Isrc, entry.SpotifyId, entry.Track.CoverUrl };
                foreach (var platform in platforms)
                {
                    // A track without a link for that platform contributes null to its cell, so
                    // every row has as many values as the header.
                    string link; values.Add(entry.Track.Links.TryGetValue(platform, out link) ? link : null);
                }
                builder.AppendLine(string.Join(",", values.Select(AlbumPackageExporter.Csv).ToArray()));
            }
            return builder.ToString();
        }

        /// <summary>
        /// An empty or null batch, or any entry without a track or links, rejects the whole batch.
        /// </summary>
        static TrackExportEntry[] ValidateBatch(IEnumerable<TrackExportEntry> entries)
        {
            var validated = entries == null ? new TrackExportEntry[0] : entries.ToArray();
            if (validated.Length == 0 || validated.Any(entry => entry == null || entry.Track == null || entry.Track.Links == null || entry.Track.Links.Count == 0))
                throw new ArgumentException("At least one track with links is required.");
            return validated;
        }
    }
}
