/*
 * Turns user input (a Spotify track ID, URL or URI, an Apple Music track link, or an ISRC) into a
 * typed lookup key, paces calls to the MusicLink service, and parses its JSON reply into a
 * TrackResult with title, artist, cover and per-platform links. TrackLookupInput.TryParse
 * classifies the input and builds a cache key. The caller passes its request through
 * MusicLinkRequestPacer.LookupAsync, which spaces calls by the interval MusicLinkPacing picks for
 * a plan and retries once after a 429. MusicLinkResponseParser.ParseForInput then picks the single
 * track that matches the input's identifier. Messages built with L.T read the shared language flag
 * when they are created, and CacheSelection picks the newest cached result that has links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ElvoNo {
public static class L {
    /// <summary>
    /// Shared static state. SetLanguage maps any value other than "en" to "de", so this field only
    /// ever holds one of those two.
    /// </summary>
    private static string _language = "de";
    public static string Language { get { return _language; } }
    public static bool IsEnglish { get { return _language == "en"; } }
    public static void SetLanguage(string language) {
        _language = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
    }
    /// <summary>
    /// Only the language flag decides which text is returned. For example, after SetLanguage("EN"),
    /// T("Hallo", "Hello") returns "Hello".
    /// </summary>
    public static string T(string german, string english) {
        return IsEnglish ? english : german;
    }
}
}

namespace ElvoNo {
    public static class MusicLinkPacing {
        /// <summary>
        /// The match ignores case. Null, empty or unknown names become "free", which gets the
        /// longest interval below.
        /// </summary>
        public static string NormalizePlan(string plan) {
            // Only known account/API plans may lower the per-request pacing interval.
            if (string.Equals(plan, "hobby", StringComparison.OrdinalIgnoreCase)) return "hobby";
            if (string.Equals(plan, "developer", StringComparison.OrdinalIgnoreCase)) return "developer";
            if (string.Equals(plan, "pro", StringComparison.OrdinalIgnoreCase)) return "pro";
            return "free";
        }

        /// <summary>
        /// For example, "Developer" normalizes to "developer" and yields 550 ms, which allows at
        /// most about two request starts per second. An unrecognized plan gets 6500 ms.
        /// </summary>
        public static int MinimumIntervalMilliseconds(string plan) {
            switch (NormalizePlan(plan)) {
                case "hobby": return 1100;
                case "developer": return 550;
                case "pro": return 330;
                default: return 6500;
            }
        }
    }

    public static class MusicLinkUrls {
        // MusicLink's primary host is musiclink.one; ml.jadquir.com is retained as an API alias.
        public static string CanonicalizeWebsiteLink(string url) {
            // Only absolute http or https URLs on the alias host are rewritten. Any other input,
            // including null or a relative URL, is returned unchanged.
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.Equals(uri.Host, "ml.jadquir.com", StringComparison.OrdinalIgnoreCase) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return url;
            // Forces https, swaps the host and resets the port to the scheme default (Port = -1).
            // Path, query and fragment are carried over from the original URI.
            var builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Host = "musiclink.one", Port = -1 };
            return builder.Uri.AbsoluteUri;
        }
    }

    // A dependency-free limiter for MusicLink's request quota. All lookups made through one
    // instance share the same pacing interval and the same cooldown after an HTTP 429 response.
    public sealed class MusicLinkRequestPacer {
        /// <summary>
        /// The spacing is measured between request starts, not between one completion and the next
        /// start.
        /// </summary>
        private readonly int _minimumIntervalMilliseconds;
        /// <summary>
        /// Injectable wait function, so the waiting can be replaced; it defaults to Task.Delay.
        /// </summary>
        private readonly Func<int, Task> _delay;
        /// <summary>
        /// MinValue means no request has started yet, so the first call is not delayed.
        /// </summary>
        private DateTime _lastRequestStartedUtc = DateTime.MinValue;

        public MusicLinkRequestPacer(int minimumIntervalMilliseconds, Func<int, Task> delay = null) {
            // Zero is allowed and turns pacing off; negative values are rejected.
            if (minimumIntervalMilliseconds < 0) throw new ArgumentOutOfRangeException("minimumIntervalMilliseconds");
            _minimumIntervalMilliseconds = minimumIntervalMilliseconds;
            _delay = delay ?? (milliseconds => Task.Delay(milliseconds));
        }

        /// <summary>
        /// Waits out the pacing gap, then runs the request. It retries exactly once, and only when
        /// the first attempt fails with a 429 whose Retry-After is between 0 and 90 seconds.
        /// stopRequested is polled before each wait slice and again before the request, and a stop
        /// surfaces as OperationCanceledException. waiting receives the remaining milliseconds
        /// before each slice.
        /// </summary>
        public async Task<T> LookupAsync<T>(Func<Task<T>> request, Func<bool> stopRequested, Action<int> waiting) {
            if (request == null) throw new ArgumentNullException("request");
            int additionalDelayMilliseconds = 0;
            // Keep a one-retry guarantee. A 429 restarts the shared pacer so queued
            // requests observe the same cooldown instead of immediately retrying.
            for (int attempt = 0; attempt < 2; attempt++) {
                // For example, with an interval of 1100 ms and the last start 400 ms ago, the
                // delay is 700 ms. If more than 1100 ms have passed, Max clamps the delay to 0.
                int pacingDelayMilliseconds = _lastRequestStartedUtc == DateTime.MinValue
                    ? 0
                    : Math.Max(0, _minimumIntervalMilliseconds - (int)(DateTime.UtcNow - _lastRequestStartedUtc).TotalMilliseconds);
                // On the retry, the larger of the normal pacing gap and the Retry-After backoff
                // wins, so the pacing math never shortens the cooldown.
                int remainingDelayMilliseconds = Math.Max(pacingDelayMilliseconds, additionalDelayMilliseconds);
                // Wait in short slices so stopping a long backoff stays responsive.
                while (remainingDelayMilliseconds > 0) {
                    if (stopRequested != null && stopRequested()) throw new OperationCanceledException();
                    if (waiting != null) waiting(remainingDelayMilliseconds);
                    // For example, 2500 ms is waited as 1000, 1000 and 500, with waiting reporting
                    // 2500, 1500 and 500.
                    int slice = Math.Min(1000, remainingDelayMilliseconds);
                    await _delay(slice).ConfigureAwait(false);
                    remainingDelayMilliseconds -= slice;
                }
                if (stopRequested != null && stopRequested()) throw new OperationCanceledException();
                // The start time is recorded before the call, so the next caller's gap counts from
                // this start, and a retry after a 429 also measures from here.
                _lastRequestStartedUtc = DateTime.UtcNow;
                // These propagate to the caller unchanged: any other exception, a 429 on the
                // second attempt, a 429 without a usable Retry-After, or a 429 while a stop is
                // requested. Only the filtered case loops again.
                try { return await request().ConfigureAwait(false); }
                catch (MusicLinkApiException ex) when (attempt == 0 && ex.StatusCode == 429 && ex.RetryAfterSeconds.HasValue &&
                                                       ex.RetryAfterSeconds.Value >= 0 && ex.RetryAfterSeconds.Value <= 90 &&
                                                       (stopRequested == null || !stopRequested())) {
                    // For example, a Retry-After of 5 gives 5100 ms. A Retry-After of 0 gives 100
                    // ms, which is raised to the 1100 ms floor.
                    additionalDelayMilliseconds = Math.Max(1100, ex.RetryAfterSeconds.Value * 1000 + 100);
                }
            }
            // The filter only catches on attempt 0, so attempt 1 either returns or throws, and
            // this line is not reached in practice.
            throw new InvalidOperationException("MusicLink retry loop ended unexpectedly.");
        }
    }

    /// <summary>
    /// Immutable classification of free-text input; instances are created only by TryParse.
    /// </summary>
    public sealed class TrackLookupInput {
        /// <summary>
        /// ISRC shape: two letters, then three letters or digits, then seven digits. It is checked
        /// after dashes and spaces are removed and the text is upper-cased.
        /// </summary>
        private static readonly Regex IsrcRegex = new Regex("^[A-Z]{2}[A-Z0-9]{3}[0-9]{7}$", RegexOptions.Compiled);

        public TrackInputKind Kind { get; private set; }
        public string Query { get; private set; }
        public string SpotifyId { get; private set; }
        /// <summary>
        /// For Spotify input this is the bare 22-character ID. Other kinds get an "isrc:" or
        /// "apple:" prefix, and a bare ID cannot contain a colon, so keys of different kinds cannot
        /// collide.
        /// </summary>
        public string CacheKey { get; private set; }

        private TrackLookupInput(TrackInputKind kind, string query, string spotifyId, string cacheKey) {
            Kind = kind; Query = query; SpotifyId = spotifyId; CacheKey = cacheKey;
        }

        /// <summary>
        /// Tries Spotify first, then ISRC, then Apple Music, and the first match wins. The Spotify
        /// parser's own error is discarded, so non-Spotify input falls through to the later checks.
        /// </summary>
        public static bool TryParse(string input, out TrackLookupInput parsed, out string error) {
            parsed = null; error = null;
            string trimmed = (input ?? string.Empty).Trim();
            if (trimmed.Length == 0) {
                error = L.T("Bitte einen Spotify-Link/eine Spotify-ID, einen Apple-Music-Link oder eine ISRC eingeben.",
                            "Please enter a Spotify link/ID, an Apple Music link, or an ISRC.");
                return false;
            }

            string spotifyId, spotifyError;
            if (SpotifyInput.TryExtractTrackId(trimmed, out spotifyId, out spotifyError)) {
                parsed = new TrackLookupInput(TrackInputKind.Spotify, trimmed, spotifyId, spotifyId);
                return true;
            }

            // For example, "us-ab1-23-45678" becomes "USAB12345678", which matches as US, AB1 and
            // 2345678.
            string compactIsrc = trimmed.Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (IsrcRegex.IsMatch(compactIsrc)) {
                // Query holds the normalized ISRC, which ParseForInput later compares with each
                // candidate's isrc field.
                parsed = new TrackLookupInput(TrackInputKind.Isrc, compactIsrc, null, "isrc:" + compactIsrc);
                return true;
            }

            Uri uri;
            // Only the two Apple hosts are accepted. An Apple link that names no single track
            // fails here with its own message instead of the generic one below.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) {
                if (string.Equals(uri.Host, "music.apple.com", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.Host, "geo.music.apple.com", StringComparison.OrdinalIgnoreCase)) {
                    string appleId = ExtractAppleTrackId(uri);
                    if (!string.IsNullOrWhiteSpace(appleId)) {
                        parsed = new TrackLookupInput(TrackInputKind.AppleMusic, trimmed, null, "apple:" + appleId);
                        return true;
                    }
                    error = L.T("Der Apple-Music-Link verweist nicht eindeutig auf einen einzelnen Track.",
                                "The Apple Music link does not clearly identify a single track.");
                    return false;
                }
            }

            error = L.T("Nicht unterstützte Eingabe. Erlaubt sind Spotify-Track-Link/-ID, Apple-Music-Track-Link oder ISRC.",
                        "Unsupported input. Use a Spotify track link/ID, Apple Music track link, or ISRC.");
            return false;
        }

        private static string ExtractAppleTrackId(Uri uri) {
            // Songs from albums use /album/name/id?i=trackId; standalone songs use /song/name/id.
            string query = uri.Query.TrimStart('?');
            foreach (string part in query.Split('&')) {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && string.Equals(pair[0], "i", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(pair[1], "^[0-9]+$")) {
                    return pair[1];
                }
            }
            // Without that parameter, the last path segment is used, but only if it is all digits
            // and a song segment appears somewhere in the path. An album link without i therefore
            // returns null.
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            int songIndex = Array.FindIndex(parts, p => string.Equals(p, "song", StringComparison.OrdinalIgnoreCase));
            string candidate = parts.Length > 0 ? parts[parts.Length - 1] : null;
            return songIndex >= 0 && !string.IsNullOrWhiteSpace(candidate) && Regex.IsMatch(candidate, "^[0-9]+$") ? candidate : null;
        }
    }

    public static class SpotifyInput {
        private static readonly Regex IdRegex = new Regex("^[A-Za-z0-9]{22}$", RegexOptions.Compiled);
        private static readonly Regex UriRegex = new Regex("^spotify:track:([A-Za-z0-9]{22})$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts three forms: a bare 22-character alphanumeric ID, a spotify:track: URI (prefix
        /// matched ignoring case), or an http or https open.spotify.com URL with the ID right after
        /// a track segment.
        /// </summary>
        public static bool TryExtractTrackId(string input, out string trackId, out string error) {
            trackId = null; error = null;
            string trimmed = (input ?? string.Empty).Trim();
            if (trimmed.Length == 0) { error = L.T("Bitte eine Spotify Track-ID, Track-URL oder URI eingeben.", "Please enter a Spotify track ID, track URL, or URI."); return false; }
            if (IdRegex.IsMatch(trimmed)) { trackId = trimmed; return true; }
            Match uriMatch = UriRegex.Match(trimmed);
            if (uriMatch.Success) { trackId = uriMatch.Groups[1].Value; return true; }
            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) {
                if (string.Equals(uri.Host, "open.spotify.com", StringComparison.OrdinalIgnoreCase)) {
                    string path = uri.AbsolutePath.Trim('/');
                    string[] parts = path.Split('/');
                    // Searching for the track segment lets prefixed paths such as
                    // /intl-de/track/<id> work. Query strings like ?si= are outside AbsolutePath
                    // and are ignored.
                    int trackIndex = Array.FindIndex(parts, p => string.Equals(p, "track", StringComparison.OrdinalIgnoreCase));
                    if (trackIndex >= 0 && trackIndex + 1 < parts.Length && IdRegex.IsMatch(parts[trackIndex + 1])) {
                        trackId = parts[trackIndex + 1]; return true;
                    }
                    error = L.T("Die Spotify-URL enthält keine gültige Track-ID.", "The Spotify URL does not contain a valid track ID.");
                    return false;
                }
            }
            error = L.T("Ungültige Spotify-Eingabe. Erwartet wird eine 22-stellige Track-ID, eine open.spotify.com/track-URL oder spotify:track:…",
                        "Invalid Spotify input. Expected a 22-character track ID, an open.spotify.com/track URL, or spotify:track:…");
            return false;
        }
    }

    /// <summary>
    /// Mutable result shared by the parser and the cache. Links ignores case in its keys, so
    /// "Spotify" and "spotify" address the same entry.
    /// </summary>
    public sealed class TrackResult {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Isrc { get; set; }
        public string PublicId { get; set; }
        public string CoverUrl { get; set; }
        public int CoverSelectionVersion { get; set; }
        public List<CoverImageOption> CoverOptions { get; set; }
        public Dictionary<string, string> Links { get; set; }
        /// <summary>
        /// UTC timestamp in round-trip ("o") format, set by the parser and parsed back by
        /// CacheSelection.
        /// </summary>
        public string CachedUtc { get; set; }
        public TrackResult() { CoverOptions = new List<CoverImageOption>(); Links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }

    public static class CacheSelection {
        // Select the entry with links whose cache timestamp is the newest.
        public static bool TryGetMostRecent(Dictionary<string, TrackResult> cache, out string spotifyId, out TrackResult track) {
            spotifyId = null; track = null;
            if (cache == null) return false;
            DateTime newestUtc = DateTime.MinValue;
            foreach (KeyValuePair<string, TrackResult> entry in cache) {
                TrackResult candidate = entry.Value;
                // Entries without links are skipped entirely, so an empty cache, or one where no
                // entry has links, returns false.
                if (candidate == null || candidate.Links == null || candidate.Links.Count == 0) continue;
                DateTime cachedUtc = DateTime.MinValue;
                bool hasTimestamp = !string.IsNullOrWhiteSpace(candidate.CachedUtc)
                    && DateTime.TryParse(candidate.CachedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out cachedUtc);
                // The first entry with links is taken even without a valid timestamp. After that,
                // only a strictly newer parsed timestamp replaces the pick, so entries with
                // unparsable times never displace it, and ties keep the entry seen first.
                if (track == null || (hasTimestamp && cachedUtc > newestUtc)) {
                    spotifyId = entry.Key; track = candidate; newestUtc = hasTimestamp ? cachedUtc : DateTime.MinValue;
                }
            }
            return track != null;
        }
    }

    /// <summary>
    /// Thrown when a reply is empty, malformed or unusable for the requested input; its messages
    /// are localized through L.
    /// </summary>
    public sealed class MusicLinkProtocolException : Exception {
        public MusicLinkProtocolException(string message) : base(message) { }
    }

    public static class MusicLinkResponseParser {
        public static TrackResult ParseForInput(string json, TrackLookupInput input) {
            if (input == null) throw new ArgumentNullException("input");
            // The identifier to match depends on the input kind. Spotify input uses its SpotifyId,
            // Apple input passes the original link to AppleArtworkClient.ExtractTrackId, and ISRC
            // input uses the normalized ISRC. At most one of the three is non-null.
            string appleId = input.Kind == TrackInputKind.AppleMusic ? AppleArtworkClient.ExtractTrackId(input.Query) : null;
            string isrc = input.Kind == TrackInputKind.Isrc ? input.Query : null;
            return ParseCore(json, input.SpotifyId, appleId, isrc);
        }

        /// <summary>
        /// Entry point for Spotify lookups. With a null or blank ID, SelectBest falls through to
        /// accepting only a reply that contains a single track.
        /// </summary>
        public static TrackResult Parse(string json, string requestedSpotifyId) { return ParseCore(json, requestedSpotifyId, null, null); }

        private static TrackResult ParseCore(string json, string requestedSpotifyId, string requestedAppleId, string requestedIsrc) {
            if (string.IsNullOrWhiteSpace(json)) throw new MusicLinkProtocolException(L.T("MusicLink hat eine leere Antwort geliefert.", "MusicLink returned an empty response."));
            object parsed;
            try {
                // The JSON length limit is raised to 4 MiB. Any deserialization failure, including
                // exceeding that limit, becomes a protocol exception.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                parsed = serializer.DeserializeObject(json);
            } catch (Exception) { throw new MusicLinkProtocolException(L.T("MusicLink hat keine gültige JSON-Antwort geliefert.", "MusicLink did not return a valid JSON response.")); }

            var root = parsed as Dictionary<string, object>;
            if (root == null) throw new MusicLinkProtocolException(L.T("Unerwartetes Antwortformat von MusicLink.", "Unexpected MusicLink response format."));
            object successValue;
            // Only an explicit boolean false rejects the reply; a missing or non-boolean success
            // field is tolerated.
            if (root.TryGetValue("success", out successValue) && successValue is bool && (bool)successValue == false) throw new MusicLinkProtocolException(L.T("MusicLink konnte den Track nicht auflösen.", "MusicLink could not resolve the track."));
            object dataValue;
            if (!root.TryGetValue("data", out dataValue)) throw new MusicLinkProtocolException(L.T("In der MusicLink-Antwort fehlen Track-Daten.", "Track data is missing from the MusicLink response."));
            // JavaScriptSerializer returns JSON arrays as object[] and JSON objects as
            // Dictionary<string, object>, and the casts here depend on that.
            object[] data = dataValue as object[];
            if (data == null || data.Length == 0) throw new MusicLinkProtocolException(L.T("Track nicht gefunden.", "Track not found."));
            var track = SelectBest(data, requestedSpotifyId, requestedAppleId, requestedIsrc);
            if (track == null) throw new MusicLinkProtocolException(L.T("Kein eindeutiger Track in der MusicLink-Antwort gefunden.", "No unambiguous track was found in the MusicLink response."));
            var result = new TrackResult();
            result.Title = GetString(track, "title"); result.Artist = GetString(track, "artist");
            if (string.IsNullOrWhiteSpace(result.Title) || string.IsNullOrWhiteSpace(result.Artist)) throw new MusicLinkProtocolException(L.T("In der MusicLink-Antwort fehlen Titel oder Artist.", "The MusicLink response is missing a title or artist."));
            result.Isrc = GetString(track, "isrc"); result.PublicId = GetString(track, "id");
            string coverUrl = GetString(track, "image_url");
            Uri coverUri;
            // A cover URL that is not an absolute http or https URL is dropped, leaving CoverUrl
            // null. A missing title or artist, by contrast, is fatal.
            if (!string.IsNullOrWhiteSpace(coverUrl) && Uri.TryCreate(coverUrl, UriKind.Absolute, out coverUri) && (coverUri.Scheme == Uri.UriSchemeHttps || coverUri.Scheme == Uri.UriSchemeHttp)) result.CoverUrl = coverUrl;
            result.CachedUtc = DateTime.UtcNow.ToString("o");

            object platformValue;
            var platforms = track.TryGetValue("platforms", out platformValue) ? platformValue as Dictionary<string, object> : null;
            if (platforms == null) throw new MusicLinkProtocolException(L.T("MusicLink hat keine Plattform-Links geliefert.", "MusicLink did not return any platform links."));
            // Each platform value may be a plain string or an object with a url field. Values that
            // are not absolute http or https URLs are skipped, and a "musiclink" entry is
            // canonicalized.
            foreach (var entry in platforms) {
                string linkText = PlatformLinkText(entry.Value);
                Uri linkUri;
                if (!string.IsNullOrWhiteSpace(linkText) && Uri.TryCreate(linkText, UriKind.Absolute, out linkUri) && (linkUri.Scheme == Uri.UriSchemeHttps || linkUri.Scheme == Uri.UriSchemeHttp))
                    result.Links[entry.Key] = string.Equals(entry.Key, "musiclink", StringComparison.OrdinalIgnoreCase) ? MusicLinkUrls.CanonicalizeWebsiteLink(linkText) : linkText;
            }
            if (result.Links.Count == 0) throw new MusicLinkProtocolException(L.T("MusicLink hat keine gültigen Plattform-Links geliefert.", "MusicLink did not return any valid platform links."));
            string websiteUrl = GetString(track, "url");
            Uri websiteUri;
            // A valid top-level url overwrites any "musiclink" link taken from platforms. It runs
            // after the empty check, so it cannot rescue a reply whose platform links were all
            // invalid.
            if (!string.IsNullOrWhiteSpace(websiteUrl) && Uri.TryCreate(websiteUrl, UriKind.Absolute, out websiteUri) && (websiteUri.Scheme == Uri.UriSchemeHttps || websiteUri.Scheme == Uri.UriSchemeHttp)) result.Links["musiclink"] = MusicLinkUrls.CanonicalizeWebsiteLink(websiteUrl);
            return result;
        }

        /// <summary>
        /// Keeps only objects whose type is "track", then filters by the first identifier given, in
        /// the order Spotify, Apple, ISRC. A match must be unique. For Spotify and Apple, zero or
        /// several matches return null; for ISRC, several matches throw with advice to use a
        /// specific link.
        /// </summary>
        private static Dictionary<string, object> SelectBest(object[] data, string spotifyId, string appleId, string isrc) {
            var tracks = new List<Dictionary<string, object>>();
            foreach (object item in data) {
                var candidate = item as Dictionary<string, object>;
                if (candidate == null) continue;
                if (!string.Equals(GetString(candidate, "type"), "track", StringComparison.OrdinalIgnoreCase)) continue;
                tracks.Add(candidate);
            }
            if (tracks.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(spotifyId)) {
                // For example, if ID X is requested and two candidates both have spotify links
                // resolving to X, exact holds two entries and the result is null, which ParseCore
                // reports as no unambiguous track.
                var exact = tracks.Where(candidate => { string matchId, error; return SpotifyInput.TryExtractTrackId(GetPlatformUrl(candidate, "spotify"), out matchId, out error) && string.Equals(matchId, spotifyId, StringComparison.Ordinal); }).ToList();
                return exact.Count == 1 ? exact[0] : null;
            }
            if (!string.IsNullOrWhiteSpace(appleId)) {
                var exact = tracks.Where(candidate => string.Equals(AppleIdFromUrl(GetPlatformUrl(candidate, "apple_music")), appleId, StringComparison.Ordinal)).ToList();
                return exact.Count == 1 ? exact[0] : null;
            }
            if (!string.IsNullOrWhiteSpace(isrc)) {
                var exact = tracks.Where(candidate => string.Equals(GetString(candidate, "isrc"), isrc, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exact.Count > 1) throw new MusicLinkProtocolException(L.T("Mehrere Track-Versionen mit dieser ISRC gefunden. Bitte einen eindeutigen Spotify- oder Apple-Music-Track-Link verwenden.", "Several track versions share this ISRC. Please use a specific Spotify or Apple Music track link."));
                return exact.Count == 1 ? exact[0] : null;
            }
            // Without an identifier, only a single track is accepted.
            return tracks.Count == 1 ? tracks[0] : null;
        }
        private static string GetPlatformUrl(Dictionary<string, object> candidate, string platform) {
            object platformsValue;
            var platforms = candidate.TryGetValue("platforms", out platformsValue) ? platformsValue as Dictionary<string, object> : null;
            object value;
            if (platforms == null || !platforms.TryGetValue(platform, out value)) return null;
            return PlatformLinkText(value);
        }

        /// <summary>
        /// Returns null for null, numbers, or objects without a string url.
        /// </summary>
        private static string PlatformLinkText(object value) {
            string text = value as string;
            if (text != null) return text;
            var dictionary = value as Dictionary<string, object>;
            object urlValue;
            return dictionary != null && dictionary.TryGetValue("url", out urlValue) ? urlValue as string : null;
        }

        /// <summary>
        /// Tries AppleArtworkClient.ExtractTrackId first. Otherwise it accepts a music.apple.com
        /// path that has a song segment and whose last segment parses as a positive long.
        /// Re-formatting with the invariant culture drops leading zeros, so "00123" becomes "123".
        /// </summary>
        private static string AppleIdFromUrl(string url) {
            string direct = AppleArtworkClient.ExtractTrackId(url);
            if (!string.IsNullOrWhiteSpace(direct)) return direct;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.Equals(uri.Host, "music.apple.com", StringComparison.OrdinalIgnoreCase)) return null;
            string path = uri.AbsolutePath.Trim('/');
            string[] parts = path.Split('/');
            long id;
            return parts.Length >= 2 && parts.Any(part => string.Equals(part, "song", StringComparison.OrdinalIgnoreCase)) &&
                   long.TryParse(parts[parts.Length - 1], out id) && id > 0
                   ? id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   : null;
        }

        /// <summary>
        /// Recovers the Spotify ID from a stored result's spotify link. It returns null when that
        /// link is absent or is not a recognizable track link.
        /// </summary>
        public static string SpotifyIdFromResult(TrackResult result) {
            if (result == null || result.Links == null) return null;
            string url, trackId, error;
            return result.Links.TryGetValue("spotify", out url) && SpotifyInput.TryExtractTrackId(url, out trackId, out error) ? trackId : null;
        }

        /// <summary>
        /// A non-string value, such as a number, yields null just like a missing key.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key) {
            object value;
            return source.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
