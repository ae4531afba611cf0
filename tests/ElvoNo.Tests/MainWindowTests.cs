/*
 * Drives MainForm from end to end against the shared StandIn server, with settings and cache files
 * prepared by AppFiles.Reset. Most tests set the input box and press find or refresh through the
 * Search helper, which waits for the final status message. They then check the status text, the
 * result controls, the cache files on disk and the server's ResolveRequests counter to confirm
 * that cache hits send no request. Covered are track and album search with cache reuse, reviewing
 * refresh changes in a modal dialog, and restoring the last search at startup. The language switch
 * and the history dialog are covered as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElvoNo.Tests
{
    /// <summary>
    /// The main window against the stand-in, driven through its own buttons.
    /// </summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Settings text with an api_key taken from StandIn.Key, written out by AppFiles.Reset so
        /// that searches can reach the resolve endpoint.
        /// </summary>
        private const string Config = "[MusicLink]\r\napi_key=" + StandIn.Key + "\r\n";

        private static string Search(MainForm form, string text, bool refresh = false)
        {
            // The status is cleared first, so the wait below cannot be satisfied by the previous
            // search's message.
            var status = Ui.Field<Label>(form, "_status");
            status.Text = string.Empty;
            Ui.Field<TextBox>(form, "_input").Text = text;
            Ui.Field<Button>(form, refresh ? "_refreshButton" : "_findButton").PerformClick();
            // The search counts as done when the status is not empty, is not a progress text
            // ending in "...", and _busy is false. Only then is the final message returned.
            Ui.PumpUntil(() => status.Text.Length > 0 && !status.Text.EndsWith("...", StringComparison.Ordinal) && !Ui.Field<bool>(form, "_busy"));
            return status.Text;
        }

        [Fact]
        public void FindTrackShowsCardsSavesTheCacheAndServesTheNextSearchFromIt()
        {
            var stub = StandIn.Shared; AppFiles.Reset(Config);
            using (var form = new MainForm(true))
            {
                form.Show();
                // A Spotify track URL resolves and reports six platforms.
                Assert.Equal("Fertig – 6 Plattformen gefunden.", Search(form, "https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT"));
                var results = Ui.Field<FlowLayoutPanel>(form, "_results");
                Assert.Equal(7, results.Controls.Count);
                Assert.Contains(stub.BaseUrl + "/pages/ok/deezer/t1", Ui.All(results).OfType<TextBox>().Select(box => box.Text));
                // The search was written to cache.json under the track id.
                Assert.Contains("\"4cJuI8tOMXTBAE2NifRMzT\"", File.ReadAllText(AppFiles.Path("cache.json")));
                var cached = new PortableStorage(AppFiles.Dir).LoadCache()["4cJuI8tOMXTBAE2NifRMzT"];
                Assert.Equal(stub.BaseUrl + "/images/ap-t1/3000x3000bb.jpg", cached.CoverUrl);
                // Cover options are stored from widest to narrowest, and the chosen cover URL is
                // the 3000x3000 image.
                Assert.Equal(new[] { 3000, 1200, 640, 600, 300 }, cached.CoverOptions.Select(option => option.Width).ToArray());

                // Snapshot of the server's resolve counter; an unchanged value later shows that no
                // request was made.
                int requests = stub.ResolveRequests;
                // The spotify: URI form maps to the same cache key as the URL, so it is served
                // locally.
                Assert.StartsWith("Aus lokalem Cache geladen", Search(form, "spotify:track:4cJuI8tOMXTBAE2NifRMzT"));
                Assert.Equal(requests, stub.ResolveRequests);

                // Blank and unsupported input fail before any request is made and keep the
                // previous results in place.
                Assert.StartsWith("Bitte einen Spotify-Link", Search(form, "   "));
                Assert.StartsWith("Nicht unterstützte Eingabe", Search(form, "https://example.com/track/1"));
                Assert.Equal(7, results.Controls.Count);
                Assert.Equal(requests, stub.ResolveRequests);
            }
        }

        [Fact]
        public void FindAlbumInAlbumModeWhileEachModeKeepsItsInput()
        {
            var stub = StandIn.Shared; AppFiles.Reset(Config);
            using (var form = new MainForm(true))
            {
                form.Show();
                var input = Ui.Field<TextBox>(form, "_input");
                // Typed in track mode. Switching to album mode must clear the box and keep this
                // text for track mode.
                input.Text = "GBX112400002";
                Ui.Field<Button>(form, "_albumButton").PerformClick();
                Assert.Equal(string.Empty, input.Text);
                // A UPC in album mode is resolved and stored in the album cache under the upc:
                // key.
                Assert.Equal("Fertig – 6 Album-Links gefunden.", Search(form, "4012345000011"));
                var albums = new AlbumCacheStore(AppFiles.Dir).Load();
                Assert.Equal("Harbour Lights", albums["upc:4012345000011"].Title);
                int requests = stub.ResolveRequests;
                Assert.StartsWith("Album aus lokalem Cache geladen", Search(form, "4012345000011"));
                Assert.Equal(requests, stub.ResolveRequests);
                // A track link is rejected while in album mode.
                Assert.StartsWith("Bitte einen Spotify- oder Apple-Music-Albumlink", Search(form, "https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT"));

                // Each mode keeps its own text. Leaving album mode saves 4012345000011 and
                // restores the track text, and returning to album mode brings it back.
                input.Text = "4012345000011";
                Ui.Field<Button>(form, "_trackButton").PerformClick();
                Assert.Equal("GBX112400002", input.Text);
                Ui.Field<Button>(form, "_albumButton").PerformClick();
                Assert.Equal("4012345000011", input.Text);
            }
        }

        [Fact]
        public void RefreshReviewsTheChangesBeforeReplacingTheCachedTrack()
        {
            var old = new TrackResult { Title = "Harbour Lights", Artist = "Nordwind Collective", CoverSelectionVersion = 2 };
            old.Links["spotify"] = "https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT";
            old.Links["napster"] = "https://napster.test/gone";
            // Evaluates StandIn.Shared before the cache is seeded and the form is built.
            StandIn.Shared.ToString();
            var storage = AppFiles.Reset(Config);
            // Seeds a cached entry with a napster link that the refreshed result lacks, so the
            // review shows a removal.
            storage.SaveCache(new Dictionary<string, TrackResult> { { "4cJuI8tOMXTBAE2NifRMzT", old } });
            using (var form = new MainForm(true))
            {
                form.Show();
                // The review dialog is modal; a timer answers it from inside its message loop.
                string[] reviewed = null;
                using (var answer = new Timer { Interval = 100 })
                {
                    answer.Tick += delegate
                    {
                        // The timer also ticks before the dialog exists, and a tick without a
                        // visible review dialog does nothing.
                        var review = Application.OpenForms.OfType<LinkChangeForm>().FirstOrDefault(dialog => dialog.Visible);
                        if (review == null) return;
                        // Each row is recorded as platform name and change kind, and then the old
                        // data is kept.
                        reviewed = Ui.All(review).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(row => row.Text + ":" + row.SubItems[1].Text).ToArray();
                        Ui.Button(review, "ALTE DATEN BEHALTEN").PerformClick();
                    };
                    answer.Start();
                    // Passing true presses the refresh button instead of find.
                    Assert.Equal("Alte Cache-Daten beibehalten.", Search(form, "4cJuI8tOMXTBAE2NifRMzT", true));
                }
                Assert.Equal(new[] { "Apple Music:Neu", "YouTube Music:Neu", "Deezer:Neu", "TIDAL:Neu", "Napster:Weggefallen", "MusicLink:Neu" }, reviewed);
                // Keeping the old data leaves the napster link in both the in-memory cache and
                // cache.json.
                Assert.True(Ui.Field<Dictionary<string, TrackResult>>(form, "_cache")["4cJuI8tOMXTBAE2NifRMzT"].Links.ContainsKey("napster"));
                Assert.Contains("napster", File.ReadAllText(AppFiles.Path("cache.json")));
            }
        }

        [Fact]
        public void StartupRestoresTheLastTrackOrAlbumFromTheCache()
        {
            // These settings turn on restoring the last search and turn off the startup info.
            var storage = AppFiles.Reset("[General]\r\nrestore_last_search=true\r\nshow_startup_info=false\r\n");
            var track = new TrackResult { Title = "Restored", Artist = "Allador", CachedUtc = DateTime.UtcNow.ToString("o") };
            track.Links["spotify"] = "https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT";
            storage.SaveCache(new Dictionary<string, TrackResult> { { "4cJuI8tOMXTBAE2NifRMzT", track } });
            Assert.False(storage.LoadShowStartupInfo());
            // The form is never shown, so the restore has already happened during construction.
            using (var form = new MainForm(true))
            {
                Assert.Equal(track.Links["spotify"], Ui.Field<TextBox>(form, "_input").Text);
                Assert.Equal("Restored", Ui.Field<TrackResult>(form, "_currentResult").Title);
            }

            var album = new AlbumResult { Title = "Album", Artist = "Allador", SourceQuery = "4012345000011", CachedUtc = DateTime.UtcNow.ToString("o") };
            album.Links["spotify"] = "https://open.spotify.com/album/2HarbourLightsAlbum000";
            new AlbumCacheStore(AppFiles.Dir).Save(new Dictionary<string, AlbumResult> { { "upc:4012345000011", album } });
            // Once a last album is saved, startup restores album mode and that album instead of
            // the cached track.
            storage.SaveLastAlbum("upc:4012345000011", "4012345000011");
            using (var form = new MainForm(true))
            {
                Assert.True(Ui.Field<bool>(form, "_albumMode"));
                Assert.Equal("4012345000011", Ui.Field<TextBox>(form, "_input").Text);
                Assert.Equal("Album", Ui.Field<AlbumResult>(form, "_currentAlbum").Title);
            }

            // With restoring turned off, no track is loaded at startup.
            storage.SaveStartWithLastSearch(false);
            using (var form = new MainForm(true)) Assert.Null(Ui.Field<TrackResult>(form, "_currentResult"));
        }

        [Fact]
        public void LanguageSwitchRebuildsTheWindowKeepsTheInputAndIsSaved()
        {
            AppFiles.Reset();
            using (var form = new MainForm(true))
            {
                form.Show();
                Ui.Field<TextBox>(form, "_input").Text = "DEABC1234567";
                // Switching to English rebuilds the window. The input text survives and the
                // language is written to storage.
                Ui.Field<Button>(form, "_languageEnButton").PerformClick();
                Assert.Equal("FIND LINKS", Ui.Field<Button>(form, "_findButton").Text);
                Assert.Equal("DEABC1234567", Ui.Field<TextBox>(form, "_input").Text);
                Assert.Equal("en", new PortableStorage(AppFiles.Dir).LoadLanguage());
                Ui.Field<Button>(form, "_languageDeButton").PerformClick();
                Assert.Equal("LINKS FINDEN", Ui.Field<Button>(form, "_findButton").Text);
            }
        }

        [Fact]
        public void HistoryFilterKeepsChecksAndLoadFromCacheReturnsTheSelectedKey()
        {
            var storage = AppFiles.Reset();
            var cache = new Dictionary<string, TrackResult>();
            foreach (var key in new[] { "1111111111111111111111", "2222222222222222222222" })
            {
                var track = new TrackResult { Title = "Title " + key.Substring(0, 1), Artist = "Allador" };
                track.Links["spotify"] = "https://open.spotify.com/track/" + key;
                cache[key] = track;
            }
            // An entry without links is left out of the list, so only two rows appear.
            cache["3333333333333333333333"] = new TrackResult { Title = "No links" };
            using (var history = new HistoryForm(storage, cache))
            {
                history.Show();
                var list = Ui.Field<ListView>(history, "_list");
                Assert.Equal(2, list.Items.Count);
                Ui.Button(history, "ALLE ANHAKEN").PerformClick();
                Ui.Field<TextBox>(history, "_filter").Text = "Title 2";
                // The filter hides rows, but checks survive clearing it, both those set before
                // filtering and those changed while it was active.
                Assert.Single(list.Items);
                list.Items[0].Checked = false;
                Ui.Field<TextBox>(history, "_filter").Text = string.Empty;
                // Each row's Tag holds its cache key.
                Assert.Equal(new[] { "1111111111111111111111" }, list.CheckedItems.Cast<ListViewItem>().Select(row => (string)row.Tag).ToArray());
                list.Items.Cast<ListViewItem>().First(row => (string)row.Tag == "2222222222222222222222").Selected = true;
                // Loading from cache closes the dialog with OK and reports the selected key and
                // the chosen action.
                Ui.Button(history, "AUS CACHE LADEN").PerformClick();
                Assert.Equal("2222222222222222222222", history.SelectedCacheKey);
                Assert.Equal(HistoryAction.LoadFromCache, history.SelectedAction);
                Assert.Equal(DialogResult.OK, history.DialogResult);
            }
        }
    }
}
