/*
 * Tests the batch search window, the batch input parser and the three batch export formats. The
 * first test gives BatchSearchForm a fixed cache and a lookup delegate that counts its calls, then
 * checks that cached and invalid lines never reach the lookup. The parser test pins down trimming,
 * blank-line skipping, ordinal duplicate detection and ISRC normalisation. The export tests check
 * the JSON, text and CSV builders and their refusal of empty or link-less input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ElvoNo.Tests
{
    public class BatchSearchTests
    {
        /// <summary>
        /// Builds a track whose cover URL and Spotify and Deezer links embed the given id, so
        /// exported rows can be told apart by id.
        /// </summary>
        private static TrackResult Track(string title, string spotifyId)
        {
            var track = new TrackResult { Title = title, Artist = "Allador", Isrc = "DEABC1234567", CoverUrl = "https://img.test/" + spotifyId + ".jpg", CoverSelectionVersion = 2 };
            track.Links["spotify"] = "https://open.spotify.com/track/" + spotifyId;
            track.Links["deezer"] = "https://deezer.test/" + spotifyId;
            return track;
        }

        [Fact]
        public void BatchSearchServesCachedLinesAndMarksInvalidOnesWithoutLookups()
        {
            var storage = AppFiles.Reset();
            // The cache compares keys ordinally, so only the exact 22-character id is a hit.
            var cache = new Dictionary<string, TrackResult>(StringComparer.Ordinal) { { "1111111111111111111111", Track("Cached", "1111111111111111111111") } };
            int lookups = 0;
            // The lookup delegate counts its calls and returns null. The expected count stays zero
            // because every valid line is served from the cache.
            using (var form = new BatchSearchForm(storage, cache, input => { lookups++; return Task.FromResult<TrackResult>(null); }, track => Task.FromResult(0),
                "1111111111111111111111\r\n\r\nnot a track\r\nhttps://open.spotify.com/track/1111111111111111111111", false))
            {
                form.Show();
                Ui.Button(form, "SUCHE STARTEN").PerformClick();
                var list = Ui.All(form).OfType<ListView>().Single();
                // Waits for the export button to become enabled, which the test treats as the sign
                // that the run has finished.
                Ui.PumpUntil(() => Ui.Button(form, "SAMMELEXPORT").Enabled);
                // Four input lines give three rows. The blank line is dropped, "not a track" is
                // invalid, and the Spotify URL names the same id as the first line, so it is
                // flagged as a duplicate.
                Assert.Equal(new[] { "Aus Cache", "Ungültig", "Ungültig" }, list.Items.Cast<ListViewItem>().Select(row => row.SubItems[2].Text).ToArray());
                Assert.Equal("Doppelter Eintrag.", list.Items[2].ToolTipText);
                // LastResult is the cached instance itself, not an equal copy.
                Assert.Same(cache["1111111111111111111111"], form.LastResult);
                Assert.Equal(0, lookups);
            }
        }

        [Fact]
        public void ParserKeepsOrderSkipsBlankLinesAndComparesKeysOrdinally()
        {
            L.SetLanguage("en");
            // Mixes LF and CRLF line ends with a padded id, a blank line, an upper-cased id, a
            // spotify: URI and a hyphenated ISRC.
            var lines = BatchInputParser.Parse("  4cJuI8tOMXTBAE2NifRMzT \n\n4CJUI8TOMXTBAE2NIFRMZT\r\nhello\r\nspotify:track:4cJuI8tOMXTBAE2NifRMzT\nDE-ABC-12-34567");
            // Original holds the trimmed text of each non-blank line in input order; the blank
            // line yields no entry.
            Assert.Equal(new[] { "4cJuI8tOMXTBAE2NifRMzT", "4CJUI8TOMXTBAE2NIFRMZT", "hello", "spotify:track:4cJuI8tOMXTBAE2NifRMzT", "DE-ABC-12-34567" }, lines.Select(line => line.Original).ToArray());
            Assert.Null(lines[0].Error);
            // The upper-cased id differs only in case and is not a duplicate, because keys compare
            // ordinally.
            Assert.Null(lines[1].Error);
            Assert.StartsWith("Unsupported input", lines[2].Error);
            Assert.Null(lines[2].Input);
            // The spotify: URI names the same id as the first line, so it is rejected as a
            // duplicate and gets no Input.
            Assert.Equal("Duplicate entry.", lines[3].Error);
            Assert.Null(lines[3].Input);
            // Hyphens are stripped from the ISRC, and the key gets the isrc: prefix.
            Assert.Equal("isrc:DEABC1234567", lines[4].Input.CacheKey);
        }

        [Fact]
        public void ExportsCarryEveryTrackInJsonTextAndCsv()
        {
            var first = Track("First", "1111111111111111111111");
            // The quotes and the comma in this title exercise CSV quoting.
            var second = Track("Say \"Hi\", World", "2222222222222222222222");
            second.Links["apple_music"] = "https://music.apple.com/de/album/x/1?i=2";
            var entries = new List<TrackExportEntry> {
                new TrackExportEntry { Input = "1111111111111111111111", SpotifyId = "1111111111111111111111", Track = first },
                new TrackExportEntry { Input = "line two", SpotifyId = "2222222222222222222222", Track = second } };

            var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(BatchTrackPackageExporter.BuildJson(entries));
            Assert.Equal("allador-link-package", json["format"]);
            var tracks = (object[])json["tracks"];
            var secondJson = (Dictionary<string, object>)tracks[1];
            Assert.Equal("line two", secondJson["input"]);
            Assert.Equal("2222222222222222222222", secondJson["spotify_track_id"]);
            // Three links: spotify, deezer and the added apple_music.
            Assert.Equal(3, ((Dictionary<string, object>)secondJson["links"]).Count);

            string text = BatchTrackPackageExporter.BuildText(entries);
            Assert.StartsWith("ALLADOR TRACK PACKAGE", text);
            int block = text.IndexOf("TRACK 2", StringComparison.Ordinal);
            // Within the second track's block, the Spotify line comes before the Apple Music line.
            Assert.True(text.IndexOf("Spotify: ", block, StringComparison.Ordinal) < text.IndexOf("Apple Music: ", block, StringComparison.Ordinal));
            Assert.Contains("Spotify Track ID: 2222222222222222222222", text);

            // Splits on either line ending and drops empty lines, so csv[0] is the header and
            // csv[1] and csv[2] are the entries in order.
            var csv = BatchTrackPackageExporter.BuildCsv(entries).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("input,title,artist,isrc,spotify_track_id,cover_url,spotify,apple_music,deezer", csv[0]);
            // The title field is quoted and its inner quotes are doubled.
            Assert.StartsWith("line two,\"Say \"\"Hi\"\", World\",Allador,", csv[2]);
            Assert.EndsWith(",https://deezer.test/2222222222222222222222", csv[2]);
            // The first track has no Apple Music link, so that column is empty right before the
            // Deezer URL.
            Assert.Contains(",,https://deezer.test/1111111111111111111111", csv[1]);
        }

        [Fact]
        public void ExportRefusesAnEmptyBatchOrAnEntryWithoutLinks()
        {
            // An empty batch, a track without links and an entry without a Track each throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => BatchTrackPackageExporter.BuildJson(new List<TrackExportEntry>()));
            var noLinks = new List<TrackExportEntry> { new TrackExportEntry { Input = "x", Track = new TrackResult() } };
            Assert.Throws<ArgumentException>(() => BatchTrackPackageExporter.BuildCsv(noLinks));
            Assert.Throws<ArgumentException>(() => BatchTrackPackageExporter.BuildText(new List<TrackExportEntry> { new TrackExportEntry { Input = "x" } }));
        }
    }
}
