/*
 * Runs the real clients against the shared StandIn server started from stubs/musiclink_stub.py.
 * Requests travel over HTTP to a local process, and the clients learn its address from environment
 * variables. Track, album, error and cover lookups are checked end to end, including the messages
 * for a wrong key, a missing track and an exhausted quota.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ElvoNo.Tests
{
    /// <summary>
    /// Every service call of the program against the stand-in.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Parses the query as track input, failing with the parser's error text, then looks it up
        /// with the shared key.
        /// </summary>
        private static TrackResult LookupTrack(string query)
        {
            TrackLookupInput input; string error;
            Assert.True(TrackLookupInput.TryParse(query, out input, out error), error);
            return new MusicLinkClient(10000).Lookup(input, StandIn.Key);
        }

        [Fact]
        public void TrackLookupBySpotifyLinkIsrcAndAppleLinkFindsTheSameTrack()
        {
            // Reading Shared starts the server on first use and points the service URLs at it.
            L.SetLanguage("en"); var stub = StandIn.Shared;
            var bySpotify = LookupTrack("https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT");
            Assert.Equal("Harbour Lights", bySpotify.Title);
            Assert.Equal("DEX112400001", bySpotify.Isrc);
            // The MusicLink page link is served by the local server, so it starts with its
            // BaseUrl.
            Assert.Equal(stub.BaseUrl + "/pages/ok/musiclink/t1", bySpotify.Links["musiclink"]);
            // A lower-case, hyphenated ISRC and an Apple album link with an i parameter both reach
            // the second track.
            Assert.Equal("Paper Satellites", LookupTrack("gbx-112-400002").Title);
            Assert.Equal("Paper Satellites", LookupTrack("https://music.apple.com/de/album/orbit-sessions/1700000002?i=1700000022").Title);
            // This ISRC has several versions on the server, so the lookup refuses.
            var error = Assert.Throws<MusicLinkProtocolException>(() => LookupTrack("GBX112400003"));
            Assert.Contains("Several track versions", error.Message);
            new MusicLinkClient(10000).TestApiKey(StandIn.Key);
        }

        [Fact]
        public void AlbumLookupByUpcSpotifyAndAppleLink()
        {
            // ToString is called only so that the shared server is started.
            StandIn.Shared.ToString();
            foreach (var query in new[] { "4012345000028", "spotify:album:5OrbitSessionsAlbum001", "https://music.apple.com/de/album/orbit-sessions/1700000002" })
            {
                AlbumLookupInput input; string error;
                Assert.True(AlbumLookupInput.TryParse(query, out input, out error));
                var album = new AlbumMusicLinkClient().Lookup(input, StandIn.Key);
                Assert.Equal("Orbit Sessions", album.Title);
                Assert.Equal("5OrbitSessionsAlbum001", album.SpotifyAlbumId);
                // Each of the three input forms must return the same album with all six platform
                // links.
                Assert.Equal(6, album.Links.Count);
            }
        }

        [Fact]
        public void WrongKeyNotFoundAndQuotaGiveTheirMessages()
        {
            L.SetLanguage("en"); StandIn.Shared.ToString();
            var wrongKey = Assert.Throws<MusicLinkApiException>(() => new MusicLinkClient(10000).TestApiKey("wrong"));
            Assert.Equal(401, wrongKey.StatusCode);
            Assert.Equal("Invalid API key.", wrongKey.Message);
            // An unknown ISRC arrives as an API error, not a protocol error, carrying the
            // not-found text.
            var missing = Assert.Throws<MusicLinkApiException>(() => LookupTrack("ZZX112400009"));
            Assert.Equal("Track not found.", missing.Message);

            // A second server with quota 0 answers with 429.
            using (var limited = new StandIn("quota-key", 0))
            {
                // The variable is process-wide, so the finally block points it back at the shared
                // server for later tests.
                Environment.SetEnvironmentVariable("MUSICLINK_API_URL", limited.BaseUrl + "/v2");
                try
                {
                    var rate = Assert.Throws<MusicLinkApiException>(() => new MusicLinkClient(10000).TestApiKey("quota-key"));
                    Assert.Equal(429, rate.StatusCode);
                    Assert.Equal(3600, rate.RetryAfterSeconds);
                    Assert.Equal("Rate limit reached. Please try again in 3600 seconds.", rate.Message);
                }
                finally { StandIn.Shared.UseForServices(); }
            }
        }

        [Fact]
        public void CoverLookupsFindSpotifyAppleAndAlbumArtworkAtTheirSizes()
        {
            var stub = StandIn.Shared;
            var track = LookupTrack("https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT");
            string spotify = new SpotifyOEmbedClient().TryGetCoverUrl(track);
            string apple = new AppleArtworkClient().TryGetLargestCoverUrl(track);
            Assert.Equal(stub.BaseUrl + "/images/sp-t1/300x300.png", spotify);
            Assert.Equal(stub.BaseUrl + "/images/ap-t1/3000x3000bb.jpg", apple);

            // Widths come back in candidate order here: 640 for the MusicLink cover, 300 for
            // Spotify and 3000 for Apple.
            var options = new CoverImageSelector(10000).FindAvailable(new CoverImageCandidate("MusicLink", track.CoverUrl), new CoverImageCandidate("Spotify", spotify), new CoverImageCandidate("Apple Music", apple));
            Assert.Equal(new[] { 640, 300, 3000 }, options.ConvertAll(option => option.Width).ToArray());

            var album = new AlbumResult();
            album.Links["apple_music"] = "https://music.apple.com/de/album/harbour-lights/1700000001";
            // Album artwork is found from the album's apple_music link alone.
            Assert.Equal(stub.BaseUrl + "/images/ap-a1/3000x3000bb.jpg", AlbumArtworkClient.TryGetLargestCoverUrl(album));
        }
    }
}
