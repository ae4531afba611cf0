/*
 * Pins down the rules under the lookup jobs without any server. It covers how track and album
 * inputs are parsed into kinds and cache keys, how MusicLink JSON answers are narrowed to one
 * result, how the request pacer waits and retries, how the portable INI and cache files are read,
 * and which cached row counts as most recent. The parsing helpers return null for refused input,
 * so a rejection can be asserted in one line. Tests that compare error text first switch L to
 * English, because messages follow the current language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ElvoNo.Tests
{
    /// <summary>
    /// The rules the jobs rest on: input forms, response parsing, pacing, storage and cache choice.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Wraps TrackLookupInput.TryParse, returns null when parsing fails and drops the error
        /// text. Album does the same for album input.
        /// </summary>
        private static TrackLookupInput Track(string text)
        {
            TrackLookupInput input; string error;
            return TrackLookupInput.TryParse(text, out input, out error) ? input : null;
        }

        private static AlbumLookupInput Album(string text)
        {
            AlbumLookupInput input; string error;
            return AlbumLookupInput.TryParse(text, out input, out error) ? input : null;
        }

        [Fact]
        public void TrackInputAcceptsSpotifyIsrcAndAppleTrackFormsOnly()
        {
            // Locale path segments such as intl-de and the query string are ignored, and a Spotify
            // cache key is the bare track id.
            Assert.Equal("4cJuI8tOMXTBAE2NifRMzT", Track("https://open.spotify.com/intl-de/track/4cJuI8tOMXTBAE2NifRMzT?si=x").CacheKey);
            Assert.Equal(TrackInputKind.Spotify, Track("SPOTIFY:TRACK:4cJuI8tOMXTBAE2NifRMzT").Kind);
            // ISRC input is upper-cased and stripped of hyphens, so us-abc-12-34567 becomes
            // USABC1234567 under the isrc: prefix.
            Assert.Equal("isrc:USABC1234567", Track("us-abc-12-34567").CacheKey);
            // In an Apple album link the track comes from the i query parameter, while a song link
            // ends in the id itself.
            Assert.Equal("apple:123", Track("https://music.apple.com/de/album/x/99?i=123").CacheKey);
            Assert.Equal("apple:456", Track("https://geo.music.apple.com/us/song/name/456").CacheKey);
            string id, error;
            Assert.False(SpotifyInput.TryExtractTrackId("https://open.spotify.com/album/4cJuI8tOMXTBAE2NifRMzT", out id, out error));
            TrackLookupInput parsed;
            L.SetLanguage("en");
            // An Apple album link without i names no single track, so it is refused with a message
            // and not treated as an album.
            Assert.False(TrackLookupInput.TryParse("https://music.apple.com/de/album/x/99", out parsed, out error));
            Assert.Equal("The Apple Music link does not clearly identify a single track.", error);
            // A Spotify id of the wrong form and an empty string both fail to parse.
            Assert.Null(Track("https://open.spotify.com/track/short"));
            Assert.Null(Track(""));
        }

        [Fact]
        public void AlbumInputAcceptsSpotifyUpcAndAppleAlbumFormsButNoTrackLinks()
        {
            // Album keys carry their own prefixes: spotify-album:, upc: and apple-album:.
            Assert.Equal("spotify-album:5OrbitSessionsAlbum001", Album("spotify:album:5OrbitSessionsAlbum001").CacheKey);
            // A bare Spotify album id is expanded into the full album URL that is used as the
            // query.
            Assert.Equal("https://open.spotify.com/album/5OrbitSessionsAlbum001", Album("5OrbitSessionsAlbum001").Query);
            // Spaces and hyphens are removed from a UPC, so 4012 3450-0002 yields the 12 digits
            // 401234500002.
            Assert.Equal("upc:401234500002", Album("4012 3450-0002").CacheKey);
            Assert.Equal("apple-album:1700000002", Album("https://music.apple.com/de/album/orbit-sessions/1700000002").CacheKey);
            // An Apple link with an i parameter points at a track and is refused as album input. A
            // Spotify track link and a digit string as short as 12345 are refused as well.
            Assert.Null(Album("https://music.apple.com/de/album/orbit-sessions/1700000002?i=1700000022"));
            Assert.Null(Album("https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT"));
            Assert.Null(Album("12345"));
        }

        /// <summary>
        /// Two versions share one ISRC. Version1 gives its Spotify link as a nested object with url
        /// and its Apple Music link as a plain string, and it also carries an ftp link under bad.
        /// </summary>
        private const string Version1 = "{\"type\":\"track\",\"id\":\"a\",\"title\":\"Song\",\"artist\":\"A\",\"isrc\":\"DEX112400001\",\"url\":\"https://ml.jadquir.com/s/a\",\"platforms\":{\"spotify\":{\"url\":\"https://open.spotify.com/track/1111111111111111111111\"},\"apple_music\":\"https://music.apple.com/de/album/x/1?i=11\",\"bad\":\"ftp://x\"}}";
        private const string Version2 = "{\"type\":\"track\",\"id\":\"b\",\"title\":\"Song (Live)\",\"artist\":\"A\",\"isrc\":\"DEX112400001\",\"platforms\":{\"spotify\":\"https://open.spotify.com/track/2222222222222222222222\"}}";

        [Fact]
        public void TrackParserPicksTheExactMatchAndRefusesFailureEmptyAndAmbiguousAnswers()
        {
            L.SetLanguage("en");
            string both = "{\"success\":true,\"data\":[" + Version1 + "," + Version2 + "]}";
            // With both versions in data, the Spotify id picks Version1 exactly.
            var bySpotify = MusicLinkResponseParser.ParseForInput(both, Track("1111111111111111111111"));
            Assert.Equal("Song", bySpotify.Title);
            // The answer's url is exposed under the musiclink key on the host shown, keeping the
            // /s/a path. The ftp link is dropped.
            Assert.Equal("https://musiclink.one/s/a", bySpotify.Links["musiclink"]);
            Assert.False(bySpotify.Links.ContainsKey("bad"));
            Assert.Equal("a", MusicLinkResponseParser.ParseForInput(both, Track("https://music.apple.com/de/album/x/1?i=11")).PublicId);
            // SpotifyIdFromResult reads the id back out of the spotify link.
            Assert.Equal("1111111111111111111111", MusicLinkResponseParser.SpotifyIdFromResult(bySpotify));

            // The ISRC matches both versions, so the parser refuses instead of guessing. With no
            // input at all, two entries are refused too.
            Assert.Contains("Several track versions", Assert.Throws<MusicLinkProtocolException>(() => MusicLinkResponseParser.ParseForInput(both, Track("DEX112400001"))).Message);
            Assert.Contains("unambiguous", Assert.Throws<MusicLinkProtocolException>(() => MusicLinkResponseParser.Parse(both, null)).Message);
            // success:false is reported as unresolved even though data holds a track, and an empty
            // data array is reported as not found.
            Assert.Equal("MusicLink could not resolve the track.", Assert.Throws<MusicLinkProtocolException>(() => MusicLinkResponseParser.Parse("{\"success\":false,\"data\":[" + Version1 + "]}", null)).Message);
            Assert.Equal("Track not found.", Assert.Throws<MusicLinkProtocolException>(() => MusicLinkResponseParser.Parse("{\"data\":[]}", null)).Message);
        }

        [Fact]
        public void AlbumParserNeedsOneAlbumOrTheSpotifyMatch()
        {
            // a has a UPC and a Spotify link; b has neither, only a deezer link.
            string a = "{\"type\":\"album\",\"id\":\"a\",\"title\":\"One\",\"artist\":\"A\",\"upc\":\"4012345000011\",\"url\":\"https://ml.jadquir.com/a\",\"platforms\":{\"spotify\":\"https://open.spotify.com/album/2HarbourLightsAlbum000\"}}";
            string b = "{\"type\":\"album\",\"id\":\"b\",\"title\":\"Two\",\"artist\":\"A\",\"platforms\":{\"deezer\":\"https://deezer.test/b\"}}";
            // A Spotify album input finds a even when it comes second in data.
            var found = AlbumResponseParser.Parse("{\"data\":[" + b + "," + a + "]}", Album("2HarbourLightsAlbum000"));
            Assert.Equal("One", found.Title);
            Assert.Equal("https://musiclink.one/a", found.Links["musiclink"]);
            // A single answer is accepted for a UPC input, and SpotifyAlbumId is taken from its
            // Spotify link.
            Assert.Equal("2HarbourLightsAlbum000", AlbumResponseParser.Parse("{\"data\":[" + a + "]}", Album("4012345000011")).SpotifyAlbumId);
            // Two albums are refused for a UPC input even though one of them matches that UPC. A
            // Spotify input with no matching entry is refused as well.
            Assert.Throws<MusicLinkProtocolException>(() => AlbumResponseParser.Parse("{\"data\":[" + a + "," + b + "]}", Album("4012345000011")));
            Assert.Throws<MusicLinkProtocolException>(() => AlbumResponseParser.Parse("{\"data\":[" + b + "]}", Album("2HarbourLightsAlbum000")));
        }

        [Fact]
        public async Task PacerSpacesRequestsRetriesOneShortRateLimitAndStopsOnLongOnesOrDuringAWait()
        {
            var waits = new List<int>();
            // Waits go through the injected delegate, which records each requested delay and
            // returns at once, so no real time passes.
            var pacer = new MusicLinkRequestPacer(2500, milliseconds => { waits.Add(milliseconds); return Task.FromResult(0); });
            // The first lookup has nothing to be spaced from and waits nothing.
            Assert.Equal(1, await pacer.LookupAsync(() => Task.FromResult(1), null, null));
            Assert.Empty(waits);
            // Under a 2500 ms interval the second lookup waits in more than one step, and the
            // first step is 1000 ms.
            Assert.Equal(2, await pacer.LookupAsync(() => Task.FromResult(2), null, null));
            Assert.True(waits.Count >= 2 && waits[0] == 1000);

            int calls = 0; waits.Clear();
            var retried = new MusicLinkRequestPacer(0, milliseconds => { waits.Add(milliseconds); return Task.FromResult(0); });
            // A 429 with a Retry-After of 2 seconds is retried once. The function runs twice, and
            // the first three recorded waits add up to 2100 ms.
            Assert.Equal(7, await retried.LookupAsync(() => { if (++calls == 1) throw new MusicLinkApiException("limit", 429, 2); return Task.FromResult(7); }, null, null));
            Assert.Equal(2, calls);
            Assert.Equal(2100, waits[0] + waits[1] + waits[2]);

            calls = 0;
            // A Retry-After of 3600 seconds is not waited out, and the exception is rethrown after
            // a single call.
            var error = await Assert.ThrowsAsync<MusicLinkApiException>(() => retried.LookupAsync<int>(() => { calls++; throw new MusicLinkApiException("limit", 429, 3600); }, null, null));
            Assert.Equal(429, error.StatusCode);
            Assert.Equal(1, calls);

            // This first lookup only marks a request, so the next lookup has to wait.
            var stopped = new MusicLinkRequestPacer(5000, milliseconds => Task.FromResult(0));
            await stopped.LookupAsync(() => Task.FromResult(0), null, null);
            bool stop = false; calls = 0;
            // The third argument receives the remaining wait and here raises the flag that the
            // second argument reports. The lookup is then cancelled before its function ever runs.
            await Assert.ThrowsAsync<OperationCanceledException>(() => stopped.LookupAsync(() => { calls++; return Task.FromResult(0); }, () => stop, remaining => stop = true));
            Assert.Equal(0, calls);
        }

        [Fact]
        public void StorageReadsIniCommentsSectionsAndValuesWithEqualsAndTreatsACorruptCacheAsEmpty()
        {
            string dir = AppFiles.TempDir();
            var storage = new PortableStorage(dir);
            // A key before any section and both commented lines are ignored. Inside [musiclink]
            // the value is trimmed and keeps every = after the first, giving a=b=c.
            File.WriteAllText(storage.ConfigPath, "api_key=outside\r\n; comment\r\n# api_key=commented\r\n[musiclink]\r\n api_key = a=b=c \r\n[General]\r\nshow_startup_info=false\r\nlanguage=en\r\n");
            Assert.Equal("a=b=c", storage.LoadApiKey());
            Assert.False(storage.LoadShowStartupInfo());
            Assert.Equal("en", storage.LoadLanguage());
            // Line breaks are removed before saving, and rewriting the key leaves the General
            // values in place.
            storage.SaveApiKey("new\r\nkey");
            Assert.Equal("newkey", storage.LoadApiKey());
            Assert.False(storage.LoadShowStartupInfo());

            // An unparsable cache file reads as an empty cache and does not throw.
            File.WriteAllText(storage.CachePath, "{ broken");
            Assert.Empty(storage.LoadCache());
        }

        [Fact]
        public void CacheSelectionPicksTheNewestRowWithLinks()
        {
            Func<string, bool, TrackResult> track = (time, links) => { var t = new TrackResult { CachedUtc = time }; if (links) t.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111"; return t; };
            // newest-empty has the latest time but no links, and none has no time, so neither can
            // win. new beats old because 2025 is later than 2024.
            var cache = new Dictionary<string, TrackResult> { { "old", track("2024-01-01T00:00:00Z", true) }, { "newest-empty", track("2026-01-01T00:00:00Z", false) }, { "new", track("2025-01-01T00:00:00Z", true) }, { "none", track(null, true) } };
            string key; TrackResult result;
            Assert.True(CacheSelection.TryGetMostRecent(cache, out key, out result));
            Assert.Equal("new", key);

            Func<string, AlbumResult> album = time => { var a = new AlbumResult { CachedUtc = time }; a.Links["spotify"] = "https://open.spotify.com/album/2HarbourLightsAlbum000"; return a; };
            // c is the newest album but has no links, so b is chosen.
            var albums = new Dictionary<string, AlbumResult> { { "a", album("2024-01-01T00:00:00Z") }, { "b", album("2025-01-01T00:00:00Z") }, { "c", new AlbumResult { CachedUtc = "2027-01-01T00:00:00Z" } } };
            AlbumResult chosen;
            Assert.True(AlbumCacheSelection.TryGetMostRecent(albums, out key, out chosen));
            Assert.Equal("b", key);
            Assert.False(CacheSelection.TryGetMostRecent(new Dictionary<string, TrackResult>(), out key, out result));
        }

        [Fact]
        public void AlbumIdentityAndHistoryQueryFollowTheCacheKey()
        {
            var updated = new AlbumResult { SpotifyAlbumId = "2HarbourLightsAlbum000", Upc = "4012345000011", MusicLinkId = "m1" };
            updated.Links["apple_music"] = "https://music.apple.com/de/album/harbour-lights/1700000001/";
            // The kind of cache key decides the comparison. A Spotify key is checked against the
            // updated SpotifyAlbumId, so a different id is refused even when MusicLinkId matches
            // the previous result.
            Assert.True(MainForm.AlbumIdentityMatches("spotify-album:2HarbourLightsAlbum000", null, updated));
            Assert.False(MainForm.AlbumIdentityMatches("spotify-album:5OrbitSessionsAlbum001", new AlbumResult { MusicLinkId = "m1" }, updated));
            // A UPC key with a different UPC fails. An apple-album key matches the id in the
            // apple_music link despite its trailing slash.
            Assert.False(MainForm.AlbumIdentityMatches("upc:4012345000028", null, updated));
            Assert.True(MainForm.AlbumIdentityMatches("apple-album:1700000001", null, updated));
            // A key of no known kind falls back to comparing MusicLinkId with the previous result.
            Assert.True(MainForm.AlbumIdentityMatches("custom", new AlbumResult { MusicLinkId = "m1" }, updated));
            // A matching UPC alone, with no previous result and nothing else set on the updated
            // one, does not count as a match.
            Assert.False(MainForm.AlbumIdentityMatches("upc:4012345000011", null, new AlbumResult { Upc = "4012345000011" }));

            // A Spotify key yields the canonical album URL and ignores SourceQuery.
            Assert.Equal("https://open.spotify.com/album/2HarbourLightsAlbum000", MainForm.AlbumQueryForHistory("spotify-album:2HarbourLightsAlbum000", new AlbumResult { SourceQuery = "4012345000011" }));
            // A UPC key keeps SourceQuery when its digits equal the key, as 4012 3450 0001 1 reads
            // as 4012345000011. Otherwise it falls back to the key's UPC.
            Assert.Equal("4012 3450 0001 1", MainForm.AlbumQueryForHistory("upc:4012345000011", new AlbumResult { SourceQuery = "4012 3450 0001 1" }));
            Assert.Equal("4012345000011", MainForm.AlbumQueryForHistory("upc:4012345000011", new AlbumResult { SourceQuery = "4012345000028" }));
            // An Apple key yields the result's apple_music link.
            Assert.Equal(updated.Links["apple_music"], MainForm.AlbumQueryForHistory("apple-album:1700000001", updated));
        }
    }
}
