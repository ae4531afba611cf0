	/*
	 * Maps platform keys from the API to display names and a fixed sort rank. Name lookup ignores
	 * case, and the rank of a key is its index in OrderedKeys. AllDisplayNames walks that order
	 * through Display. Both tables hold the same 20 keys, so each ranked key has a curated name
	 * rather than a title-cased fallback.
	 */
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	namespace ElvoNo
	{
	    /// <summary>
	    /// Display names and sort order of the MusicLink platform catalogue
	    /// ("Apple Music" instead of the snake_case key "apple_music").
	    /// </summary>
	    public static class PlatformNames
	    {
	        /// <summary>
	        /// The array position is the sort rank used by Order, so reordering entries changes the
	        /// platform order in text exports.
	        /// </summary>
	        private static readonly string[] OrderedKeys = new[]
	        {
	            "spotify","apple_music","youtube_music","youtube","deezer","tidal","amazon_music","soundcloud","qobuz","shazam",
	            "pandora","anghami","audiomack","jiosaavn","boomplay","napster","yandex","audius","amazon_store","musiclink"
	        };

	        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	        {
	            { "musiclink", "MusicLink" },
	            { "spotify", "Spotify" },
	            { "apple_music", "Apple Music" },
	            { "youtube_music", "YouTube Music" },
	            { "youtube", "YouTube" },
	            { "deezer", "Deezer" },
	            { "tidal", "TIDAL" },
	            { "soundcloud", "SoundCloud" },
	            { "amazon_music", "Amazon Music" },
	            { "amazon_store", "Amazon Store" },
	            { "qobuz", "Qobuz" },
	            { "shazam", "Shazam" },
	            { "pandora", "Pandora" },
	            { "anghami", "Anghami" },
	            { "audiomack", "Audiomack" },
	            { "jiosaavn", "JioSaavn" },
	            { "boomplay", "Boomplay" },
	            { "napster", "Napster" },
	            { "yandex", "Yandex Music" },
	            { "audius", "Audius" }
	        };

	        public static string Display(string key) {
	            string name;
	            // Substituting an empty string keeps TryGetValue from throwing
	            // ArgumentNullException on a null key, so null and "" both fall through to the
	            // next check.
	            if (Names.TryGetValue(key ?? string.Empty, out name)) return name;
	            if (string.IsNullOrEmpty(key)) return L.T("Unbekannt", "Unknown");
	            // Unknown platforms keep the API's key: de-snake_case and title-case words
	            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase((key ?? string.Empty).Replace('_', ' '));
	        }
	        public static int Order(string key) {
	            // IndexOf uses ordinal, case-sensitive equality: "deezer" ranks 4, while null or
	            // an unlisted key gets -1 and therefore 1000.
	            int index = Array.IndexOf(OrderedKeys, key);
	            return index < 0 ? 1000 : index; // unknown platforms sort last (then alphabetically)
	        }
	        public static int KnownCount { get { return OrderedKeys.Length; } }
	        public static string[] AllDisplayNames() { return OrderedKeys.Select(k => Display(k)).ToArray(); }
	    }
	}
