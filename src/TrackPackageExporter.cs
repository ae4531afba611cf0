    /*
     * Turns one TrackResult into an export package, either structured JSON or readable text, and
     * derives a file name from its artist and title. BuildJson wraps the per-track map from
     * TrackObject in a root object that carries a format tag, version 1 and an export time.
     * BuildText writes a fixed header, then one line per link, named and ordered through
     * PlatformNames. Each call stamps the current UTC time, so two exports of the same track
     * differ in their timestamp.
     */
    using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web.Script.Serialization;

	namespace ElvoNo
	{
	    /// <summary>
	    /// Creates portable track packages.
	    /// The JSON package stays structured for machine imports,
	    /// the TXT package stays readable for humans.
	    /// </summary>
	    public static class TrackPackageExporter
	    {
	        public static string BuildJson(TrackResult track, string spotifyTrackId)
	        {
	            if (track == null) throw new ArgumentNullException("track");

	            var trackObject = TrackObject(track, spotifyTrackId);

	            var root = new Dictionary<string, object>();
	            root["format"] = "allador-link-package";
	            root["version"] = 1;
	            // The "o" format gives an ISO 8601 round-trip string, ending in "Z" for a UTC
	            // value.
	            root["exported_utc"] = DateTime.UtcNow.ToString("o");
	            // tracks stays an array even when it holds a single track.
	            root["tracks"] = new object[] { trackObject };

	            var serializer = new JavaScriptSerializer();
	            // Output longer than 4,194,304 characters makes Serialize throw
	            // InvalidOperationException.
	            serializer.MaxJsonLength = 4 * 1024 * 1024;
	            return serializer.Serialize(root);
	        }

	        /// <summary>
	        /// The fields of one track in a JSON package, shared with the batch export.
	        /// </summary>
	        internal static Dictionary<string, object> TrackObject(TrackResult track, string spotifyTrackId)
	        {
	            var trackObject = new Dictionary<string, object>();
	            trackObject["spotify_track_id"] = spotifyTrackId ?? string.Empty;
	            trackObject["title"] = track.Title ?? string.Empty;
	            trackObject["artist"] = track.Artist ?? string.Empty;
	            // isrc and cover_url stay null and serialize as JSON null, whereas the text fields
	            // above become "".
	            trackObject["isrc"] = track.Isrc;
	            trackObject["cover_url"] = track.CoverUrl;
	            // The copy ignores case, so two link keys that differ only in case throw
	            // ArgumentException. Null links export as an empty object.
	            trackObject["links"] = new Dictionary<string, string>(
	                (track.Links ?? new Dictionary<string, string>()),
	                StringComparer.OrdinalIgnoreCase);
	            return trackObject;
	        }

	        public static string BuildText(TrackResult track, string spotifyTrackId)
	        {
	            if (track == null) throw new ArgumentNullException("track");

	            var sb = new StringBuilder();
	            sb.AppendLine("ALLADOR TRACK PACKAGE");
	            sb.AppendLine("Version: 1");
	            sb.AppendLine("Exported UTC: " + DateTime.UtcNow.ToString("o"));
	            sb.AppendLine();
	            sb.AppendLine("Title: " + (track.Title ?? string.Empty));
	            sb.AppendLine("Artist: " + (track.Artist ?? string.Empty));
	            sb.AppendLine("ISRC: " + (track.Isrc ?? string.Empty));
	            sb.AppendLine("Spotify Track ID: " + (spotifyTrackId ?? string.Empty));
	            sb.AppendLine("Cover: " + (track.CoverUrl ?? string.Empty));
	            sb.AppendLine();
	            sb.AppendLine("PLATFORM LINKS");

	            if (track.Links != null)
	            {
	                // Example: links for "deezer", "youtube" and "foo_bar" print as YouTube (rank
	                // 3), Deezer (rank 4), then "Foo Bar" (rank 1000). Keys with equal rank are
	                // ordered by key.
	                var orderedLinks = track.Links
	                    .OrderBy(l => PlatformNames.Order(l.Key))
	                    .ThenBy(l => l.Key);

	                foreach (var link in orderedLinks)
	                    sb.AppendLine(PlatformNames.Display(link.Key) + ": " + link.Value);
	            }

	            return sb.ToString();
	        }

	        /// <summary>
	        /// Always returns a non-empty ".json" name. A null track or field falls back to
	        /// "Track"/"Export", and a name left empty after cleanup becomes "Allador_Track".
	        /// </summary>
	        public static string SafeFileName(TrackResult track)
	        {
	            string artist = track == null ? null : track.Artist;
	            string title = track == null ? null : track.Title;

	            // Only null falls back; empty strings pass through, so artist "" and title "" give
	            // "_", which the trim below empties.
	            if (artist == null) artist = "Track";
	            if (title == null) title = "Export";

	            string name = artist + "_" + title;
	            // Example: artist "AC/DC" and title "Back  in Black" become "AC_DC_Back  in Black"
	            // here, then "AC_DC_Back_in_Black.json" after whitespace runs are collapsed.
	            char[] invalid = Path.GetInvalidFileNameChars();
	            for (int i = 0; i < invalid.Length; i++)
	                name = name.Replace(invalid[i], '_');

	            name = Regex.Replace(name, @"\s+", "_").Trim('_');
	            if (name.Length == 0) name = "Allador_Track";
	            return name + ".json";
	        }
	    }

	}
