/*
 * Turns resolved AlbumResult values into export packages: JSON, a readable text report or, for
 * batches, CSV, plus a file name built from artist and title. Both JSON builders emit the same
 * shape: a format tag, version 1, a UTC export timestamp and an albums array. A single-album JSON
 * export is therefore a batch of one. Each builder throws ArgumentException before producing
 * output if an album lacks links, and batch inputs are checked together by ValidateBatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    public static class AlbumPackageExporter
    {
        public static string BuildJson(AlbumResult album)
        {
            // An album with null or empty Links cannot be exported, so this check comes before
            // anything is built.
            if (album == null || album.Links == null || album.Links.Count == 0)
                throw new ArgumentException("Album has no links.");
            // Title and artist become empty strings when null, while upc, spotify_album_id and
            // cover_url are passed through and serialize as JSON null when missing.
            var albumPackage = new Dictionary<string, object> {
                { "title", album.Title ?? string.Empty },
                { "artist", album.Artist ?? string.Empty },
                { "upc", album.Upc },
                { "spotify_album_id", album.SpotifyAlbumId },
                { "cover_url", album.CoverUrl },
                { "links", album.Links }
            };
            var package = new Dictionary<string, object> {
                { "format", "allador-album-package" },
                { "version", 1 },
                { "exported_utc", DateTime.UtcNow.ToString("o") },
                { "albums", new object[] { albumPackage } }
            };
            // The output is limited to 4,194,304 characters; a larger package makes Serialize
            // throw.
            return new JavaScriptSerializer { MaxJsonLength = 4194304 }.Serialize(package);
        }

        public static string BuildText(AlbumResult album)
        {
            if (album == null || album.Links == null || album.Links.Count == 0)
                throw new ArgumentException("Album has no links.");
            var builder = new StringBuilder();
            builder.AppendLine("ALLADOR ALBUM PACKAGE");
            builder.AppendLine("Version: 1");
            // The round-trip "o" format writes an ISO 8601 timestamp, which for a UTC value ends
            // in Z.
            builder.AppendLine("Exported UTC: " + DateTime.UtcNow.ToString("o"));
            builder.AppendLine();
            builder.AppendLine("Title: " + (album.Title ?? string.Empty));
            builder.AppendLine("Artist: " + (album.Artist ?? string.Empty));
            builder.AppendLine("UPC: " + (album.Upc ?? string.Empty));
            builder.AppendLine("Spotify Album ID: " + (album.SpotifyAlbumId ?? string.Empty));
            builder.AppendLine("Cover: " + (album.CoverUrl ?? string.Empty));
            builder.AppendLine();
            builder.AppendLine("PLATFORM LINKS");
            // Links are sorted by PlatformNames.Order rank with ties broken by key, and each line
            // shows the display name and the raw URL.
            foreach (var link in album.Links.OrderBy(item => PlatformNames.Order(item.Key)).ThenBy(item => item.Key))
                builder.AppendLine(PlatformNames.Display(link.Key) + ": " + link.Value);
            return builder.ToString();
        }

        public static string BuildBatchJson(IEnumerable<AlbumResult> albums)
        {
            var validated = ValidateBatch(albums);
            var albumPackages = validated.Select(album => new Dictionary<string, object> {
                { "title", album.Title ?? string.Empty },
                { "artist", album.Artist ?? string.Empty },
                { "upc", album.Upc },
                { "spotify_album_id", album.SpotifyAlbumId },
                { "cover_url", album.CoverUrl },
                { "links", album.Links }
            }).ToArray();
            var package = new Dictionary<string, object> {
                { "format", "allador-album-package" },
                { "version", 1 },
                { "exported_utc", DateTime.UtcNow.ToString("o") },
                { "albums", albumPackages }
            };
            // Batches use a 33,554,432-character limit instead of the single-album limit.
            return new JavaScriptSerializer { MaxJsonLength = 33554432 }.Serialize(package);
        }

        public static string BuildBatchText(IEnumerable<AlbumResult> albums)
        {
            var validated = ValidateBatch(albums); var builder = new StringBuilder();
            builder.AppendLine("ALLADOR ALBUM PACKAGE");
            builder.AppendLine("Version: 1");
            builder.AppendLine("Exported UTC: " + DateTime.UtcNow.ToString("o"));
            // Albums are numbered from 1 in input order. Unlike the single-album report, each
            // block also records the SourceQuery that produced it.
            for (int i = 0; i < validated.Length; i++)
            {
                builder.AppendLine(); builder.AppendLine("ALBUM " + (i + 1));
                builder.AppendLine("Input: " + (validated[i].SourceQuery ?? string.Empty));
                builder.AppendLine("Title: " + (validated[i].Title ?? string.Empty));
                builder.AppendLine("Artist: " + (validated[i].Artist ?? string.Empty));
                builder.AppendLine("UPC: " + (validated[i].Upc ?? string.Empty));
                builder.AppendLine("Spotify Album ID: " + (validated[i].SpotifyAlbumId ?? string.Empty));
                builder.AppendLine("Cover: " + (validated[i].CoverUrl ?? string.Empty));
                builder.AppendLine("PLATFORM LINKS");
                foreach (var link in validated[i].Links.OrderBy(item => PlatformNames.Order(item.Key)).ThenBy(item => item.Key))
                    builder.AppendLine(PlatformNames.Display(link.Key) + ": " + link.Value);
            }
            return builder.ToString();
        }

        public static string BuildBatchCsv(IEnumerable<AlbumResult> albums)
        {
            var validated = ValidateBatch(albums);
            // The columns cover the union of platform keys across all albums, deduplicated
            // ignoring case; the first spelling seen is kept, and the columns are ordered like the
            // text reports.
            var platforms = validated.SelectMany(album => album.Links.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(key => PlatformNames.Order(key)).ThenBy(key => key).ToArray();
            var builder = new StringBuilder();
            // The header row holds the six fixed columns followed by one column per platform, all
            // quoted by the same Csv rule as the data.
            builder.AppendLine(string.Join(",", new[] { "input", "title", "artist", "upc", "spotify_album_id", "cover_url" }.Concat(platforms).Select(Csv).ToArray()));
            foreach (var album in validated)
            {
                var values = new List<string> { album.SourceQuery, album.Title, album.Artist, album.Upc, album.SpotifyAlbumId, album.CoverUrl };
                foreach (var platform in platforms)
                {
                    // An album without a given platform gets null there, which Csv writes as an
                    // empty cell, so each row keeps the header's column count.
                    string link; values.Add(album.Links.TryGetValue(platform, out link) ? link : null);
                }
                builder.AppendLine(string.Join(",", values.Select(Csv).ToArray()));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Null becomes empty. A value containing a comma, a quote, CR or LF is wrapped in quotes
        /// with inner quotes doubled, so a"b becomes "a""b", while plain text is left as is.
        /// </summary>
        internal static string Csv(string value) { value = value ?? string.Empty; return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\""; }
        static AlbumResult[] ValidateBatch(IEnumerable<AlbumResult> albums)
        {
            // The sequence is turned into an array once, so it is enumerated a single time; a null
            // or empty batch, or any null album or album without links, fails the whole export.
            var validated = albums == null ? new AlbumResult[0] : albums.ToArray();
            if (validated.Length == 0 || validated.Any(album => album == null || album.Links == null || album.Links.Count == 0))
                throw new ArgumentException("At least one album with links is required.");
            return validated;
        }

        public static string SafeFileName(AlbumResult album)
        {
            // A missing artist or title falls back to Allador or Album. Characters invalid in file
            // names become underscores, whitespace runs collapse to one underscore and outer
            // underscores are trimmed. Artist "A B" with title "C/D" gives A_B_C_D_Album.json.
            string name = (album == null ? null : album.Artist) ?? "Allador";
            name += "_" + ((album == null ? null : album.Title) ?? "Album") + "_Album";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = Regex.Replace(name, "\\s+", "_").Trim('_');
            // If trimming leaves an empty name, Allador_Album is used instead, and .json is always
            // appended.
            return (name.Length == 0 ? "Allador_Album" : name) + ".json";
        }
    }
}
