/*
 * Tests the bulk refresh of cached history. HistoryBulkRefreshForm looks up each cached track
 * again and lets the user apply the checked updates. HistoryBulkRefreshCore.Commit saves the cache
 * and fails without touching the in-memory entry when saving throws. The last test pins down the
 * order in which TryGetLookupInput picks a query for a row. Lookups are delegates that record
 * their inputs, so the tests can count the requests made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ElvoNo.Tests
{
    public class HistoryBulkRefreshTests
    {
        /// <summary>
        /// Links are added only for non-null URLs, so a track can lack a Spotify or Apple Music
        /// entry entirely.
        /// </summary>
        private static TrackResult Track(string title, string spotifyUrl, string isrc = null, string appleUrl = null)
        {
            var track = new TrackResult { Title = title, Artist = "Allador", Isrc = isrc };
            if (spotifyUrl != null) track.Links["spotify"] = spotifyUrl;
            if (appleUrl != null) track.Links["apple_music"] = appleUrl;
            return track;
        }

        [Fact]
        public void FormStagesAndPrechecksEachRowThenAppliesTheCheckedOnes()
        {
            AppFiles.Reset();
            var old = Track("Old", "https://open.spotify.com/track/1111111111111111111111");
            var updated = Track("New", "https://open.spotify.com/track/1111111111111111111111", null, "https://music.apple.com/de/album/x/1?i=2");
            var cache = new Dictionary<string, TrackResult> { { "1111111111111111111111", old } };
            var queries = new List<string>();
            // The key list names the same id twice, yet the form must build one row and send one
            // query.
            using (var form = new HistoryBulkRefreshForm(cache, new[] { "1111111111111111111111", "1111111111111111111111" },
                input => { queries.Add(input.SpotifyId); return Task.FromResult(updated); }, true, null, 0))
            {
                form.Show();
                var rows = Ui.All(form).OfType<ListView>().First(list => list.CheckBoxes);
                // Waits until the single row has been checked once its lookup has finished.
                Ui.PumpUntil(() => rows.CheckedItems.Count == 1);
                Assert.Single(rows.Items);
                // After the first column come the status text and then counts matching one added
                // Apple Music link, no changed or removed link, and the unchanged Spotify link.
                Assert.Equal(new[] { "Zur Prüfung bereit", "1", "0", "0", "1" }, rows.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(cell => cell.Text).ToArray());
                Assert.Equal(new[] { "1111111111111111111111" }, queries.ToArray());
                // Applying the checked rows fills ChosenUpdates with the cached track and the new
                // track of each row.
                Ui.Button(form, "ANGEHAKTE ÜBERNEHMEN").PerformClick();
                var chosen = Assert.Single(form.ChosenUpdates);
                Assert.Same(old, chosen.Previous);
                Assert.Same(updated, chosen.Updated);
                Assert.Equal(LinkChangeKind.Added, chosen.Changes.Changes.Single().Kind);
            }
        }

        [Fact]
        public void CommitSavesThenReplacesAndLeavesTheCacheOnAFailedSave()
        {
            string dir = AppFiles.TempDir();
            var storage = new PortableStorage(dir);
            var old = Track("Old", "https://open.spotify.com/track/1111111111111111111111");
            var other = Track("Other", "https://open.spotify.com/track/2222222222222222222222");
            var updated = Track("New", "https://open.spotify.com/track/1111111111111111111111");
            var cache = new Dictionary<string, TrackResult> { { "1111111111111111111111", old }, { "2222222222222222222222", other } };
            var updates = new[] { new HistoryRefreshCandidate { CacheKey = "1111111111111111111111", Previous = old, Updated = updated } };

            // A directory at the CachePath + ".tmp" path makes the save fail. This lets the test
            // check that the in-memory entry stays untouched when writing throws.
            Directory.CreateDirectory(storage.CachePath + ".tmp");
            Assert.ThrowsAny<Exception>(() => HistoryBulkRefreshCore.Commit(storage, cache, updates));
            Assert.Same(old, cache["1111111111111111111111"]);
            // With the blocking directory removed, the same commit succeeds.
            Directory.Delete(storage.CachePath + ".tmp");

            // Commit returns the number of applied updates, here 1.
            Assert.Equal(1, HistoryBulkRefreshCore.Commit(storage, cache, updates));
            Assert.Same(updated, cache["1111111111111111111111"]);
            var saved = storage.LoadCache();
            Assert.Equal("New", saved["1111111111111111111111"].Title);
            // The saved file still holds the entry that was not part of the updates.
            Assert.Equal("Other", saved["2222222222222222222222"].Title);
        }

        [Fact]
        public void RowQueryIsSpotifyLinkThenIsrcThenAppleLinkThenKey()
        {
            TrackLookupInput input;
            var full = Track("A", "https://open.spotify.com/track/1111111111111111111111", "DEABC1234567", "https://music.apple.com/de/album/x/1?i=5");
            // With a Spotify link present, the query is a Spotify lookup.
            Assert.True(HistoryBulkRefreshCore.TryGetLookupInput("1111111111111111111111", full, out input));
            Assert.Equal(TrackInputKind.Spotify, input.Kind);

            // Without a Spotify link, the ISRC wins over the Apple link and gives the isrc: key.
            Assert.True(HistoryBulkRefreshCore.TryGetLookupInput("isrc:DEABC1234567", Track("B", null, "DEABC1234567", "https://music.apple.com/de/album/x/1?i=5"), out input));
            Assert.Equal("isrc:DEABC1234567", input.CacheKey);

            // With only an Apple link, the key comes from its i= track id, 5.
            Assert.True(HistoryBulkRefreshCore.TryGetLookupInput("apple:5", Track("C", null, null, "https://music.apple.com/de/album/x/1?i=5"), out input));
            Assert.Equal("apple:5", input.CacheKey);

            // A link from another platform alone does not count; the 22-character key itself is
            // used as the Spotify id.
            Assert.True(HistoryBulkRefreshCore.TryGetLookupInput("3333333333333333333333", Track("D", "https://deezer.test/no-spotify"), out input));
            Assert.Equal("3333333333333333333333", input.SpotifyId);

            // A key that is not a Spotify id, together with a track without links, gives false and
            // a null input.
            Assert.False(HistoryBulkRefreshCore.TryGetLookupInput("custom-key", Track("E", null), out input));
            Assert.Null(input);
        }
    }
}
