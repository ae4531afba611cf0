/*
 * Main picks a mode from the first command-line argument. Each smoke-test or preview mode builds
 * forms over in-memory caches and fake lookup delegates, so no network call is made. It shows each
 * form, pumps messages, runs the form's self-test methods and returns a nonzero exit code that
 * names the failing step, or 0 if every step passes. Preview variants also save PNG screenshots
 * through SavePreview into a work/previews folder two levels above the base directory. With no
 * matching argument, Main installs an error handler, runs MainForm normally and returns 0 when it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread; the int return value
        /// becomes the process exit code read by the test modes.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Assigning the property replaces the protocol flags with TLS 1.2 for HTTPS requests;
            // any exception is swallowed so startup continues with the default protocols.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            catch { }
            // Both calls must come before any form is created; SetCompatibleTextRenderingDefault
            // throws once a window exists, which is why they precede every branch below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Album self-tests use exit codes 61 to 66, one per failing step.
            if (args.Length > 0 && (
                string.Equals(args[0], "--album-workflow-smoke-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[0], "--album-workflow-preview", StringComparison.OrdinalIgnoreCase)))
            {
                bool preview = string.Equals(args[0], "--album-workflow-preview", StringComparison.OrdinalIgnoreCase);
                // Resolves two folders up from the base directory, so a base of ...\bin\Release\
                // gives ...\work\previews.
                string directory = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "..", "..", "work", "previews"));
                // Only the preview variant writes files, so only it needs the folder.
                if (preview) Directory.CreateDirectory(directory);

                using (var mainForm = new MainForm(true))
                {
                    mainForm.Show();
                    // Processes pending window messages so the form is laid out and painted before
                    // its self-test inspects it.
                    Application.DoEvents();
                    if (!mainForm.RunAlbumModeSelfTest()) return 61;
                    if (preview)
                    {
                        // The extra DoEvents lets the album preview render before the screenshot
                        // is taken.
                        mainForm.ShowAlbumPreview();
                        Application.DoEvents();
                        SavePreview(mainForm, Path.Combine(directory, "album-mode.png"));
                    }
                    mainForm.Close();
                }

                // This same string is the dictionary key below and the single key handed to both
                // bulk-refresh forms, so those forms look up this entry.
                string albumCacheKey = "spotify-album:6N9PS4QXF1D0OWPk0Sxtb4";
                // The cached result carries a round-trip ("o") timestamp and only a spotify link;
                // the fake lookup result below has no timestamp and an added apple_music link, so
                // a refresh yields one new link.
                AlbumResult albumTest = new AlbumResult
                {
                    Title = "Album Test",
                    Artist = "Allador",
                    Upc = "123456789012",
                    SpotifyAlbumId = "6N9PS4QXF1D0OWPk0Sxtb4",
                    SourceQuery = "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4",
                    CachedUtc = DateTime.UtcNow.ToString("o")
                };
                albumTest.Links["spotify"] = albumTest.SourceQuery;
                AlbumResult updated = new AlbumResult
                {
                    Title = "Album Test",
                    Artist = "Allador",
                    Upc = "123456789012",
                    SpotifyAlbumId = albumTest.SpotifyAlbumId,
                    SourceQuery = albumTest.SourceQuery
                };
                updated.Links["spotify"] = albumTest.SourceQuery;
                updated.Links["apple_music"] = "https://music.apple.com/de/album/test/1234567890";

                // One dictionary is shared by the history, batch and bulk-refresh forms in this
                // branch.
                Dictionary<string, AlbumResult> cache = new Dictionary<string, AlbumResult>
                {
                    { albumCacheKey, albumTest }
                };
                AlbumCacheStore albumStore = new AlbumCacheStore(AppDomain.CurrentDomain.BaseDirectory);
                using (var historyForm = new HistoryForm(albumStore, cache))
                {
                    historyForm.Show();
                    Application.DoEvents();
                    if (!historyForm.RunAlbumHistorySelfTest()) return 62;
                    if (preview) SavePreview(historyForm, Path.Combine(directory, "album-history.png"));
                    historyForm.Close();
                }

                // The lookup delegate returns an already completed task with the updated result,
                // so the batch search never leaves the process.
                using (var batchForm = new AlbumBatchSearchForm(
                    albumStore, cache,
                    delegate(AlbumLookupInput input) { return Task.FromResult(updated); },
                    albumTest.SourceQuery,
                    false,
                    6500,
                    null,
                    null))
                {
                    batchForm.Show();
                    Application.DoEvents();
                    // The || short-circuits: if the layout test fails, the cached-search test is
                    // not run, and either failure returns 63.
                    if (!batchForm.RunLayoutSelfTest() || !batchForm.RunCachedSearchSelfTest()) return 63;
                    if (preview) SavePreview(batchForm, Path.Combine(directory, "album-batch.png"));
                    batchForm.Close();
                }

                // Layout is checked first (64); the fake refresh (65) runs only after the layout
                // passes.
                using (var refreshForm = new AlbumBulkRefreshForm(
                    cache, new string[] { albumCacheKey },
                    delegate(AlbumLookupInput input) { return Task.FromResult(updated); },
                    6500, false, null))
                {
                    refreshForm.Show();
                    Application.DoEvents();
                    if (!refreshForm.RunLayoutSelfTest()) return 64;
                    if (!refreshForm.RunFakeRefreshSelfTest()) return 65;
                    if (preview) SavePreview(refreshForm, Path.Combine(directory, "album-bulk.png"));
                    refreshForm.Close();
                }

                // Counts how often the lookup is invoked; the step passes only if it is called
                // exactly once, so the form must stop rather than retry after this error.
                int rejectedCalls = 0;
                using (var stopForm = new AlbumBulkRefreshForm(
                    cache, new string[] { albumCacheKey },
                    delegate(AlbumLookupInput input)
                    {
                        rejectedCalls++;
                        // The delegate throws synchronously instead of returning a faulted task;
                        // 429 is the HTTP Too Many Requests status.
                        throw new MusicLinkApiException("Monthly limit", 429, 3600);
                    },
                    6500, false, null))
                {
                    stopForm.Show();
                    Application.DoEvents();
                    if (!stopForm.RunRateLimitStopSelfTest() || rejectedCalls != 1) return 66;
                    stopForm.Close();
                }
                // Reached only when all five album steps passed.
                return 0;
            }

            if (args.Length > 0 && (
                string.Equals(args[0], "--workflow-smoke-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[0], "--workflow-preview", StringComparison.OrdinalIgnoreCase)))
            {
                // Track self-tests: return codes 10 to 47 identify the failing step, and the
                // preview variant saves screenshots.
                bool preview = string.Equals(args[0], "--workflow-preview", StringComparison.OrdinalIgnoreCase);
                string directory = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "..", "..", "work", "previews"));
                if (preview) Directory.CreateDirectory(directory);
                // The theme is loaded before any form in this branch is constructed.
                PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
                Theme.Load(storage);

                // The two tracks differ only in the spotify link and in CoverSelectionVersion;
                // their apple_music links are equal, so Compare sees a single differing link key.
                TrackResult oldTrack = new TrackResult
                {
                    Title = "Test", Artist = "Allador", CoverSelectionVersion = 2
                };
                oldTrack.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111";
                oldTrack.Links["apple_music"] = "https://music.apple.com/test";
                TrackResult newTrack = new TrackResult
                {
                    Title = "Test", Artist = "Allador"
                };
                newTrack.Links["spotify"] = "https://open.spotify.com/track/2222222222222222222222";
                newTrack.Links["apple_music"] = "https://music.apple.com/test";

                // The layout test runs twice, at the form's initial size (10) and after resizing
                // to 760x430 (13).
                using (var checkForm = new LinkCheckForm(oldTrack, false, false))
                {
                    checkForm.Show();
                    Application.DoEvents();
                    if (!checkForm.RunLayoutSelfTest()) return 10;
                    if (preview) SavePreview(checkForm, Path.Combine(directory, "link-check.png"));
                    // DoEvents after the resize lets the layout react before it is checked again.
                    checkForm.ClientSize = new Size(760, 430);
                    Application.DoEvents();
                    if (!checkForm.RunLayoutSelfTest()) return 13;
                    checkForm.Close();
                }
                // Same pattern as the check form: default size fails with 11, 760x500 fails with
                // 14.
                using (var changesForm = new LinkChangeForm(oldTrack, newTrack, LinkChangeSet.Compare(oldTrack, newTrack), false))
                {
                    changesForm.Show();
                    Application.DoEvents();
                    if (!changesForm.RunLayoutSelfTest()) return 11;
                    if (preview) SavePreview(changesForm, Path.Combine(directory, "link-changes.png"));
                    changesForm.ClientSize = new Size(760, 500);
                    Application.DoEvents();
                    if (!changesForm.RunLayoutSelfTest()) return 14;
                    changesForm.Close();
                }

                // Keyed by the 22-character track id from oldTrack's spotify link, and the form's
                // initial query is that same id.
                Dictionary<string, TrackResult> batchCache = new Dictionary<string, TrackResult>();
                batchCache["1111111111111111111111"] = oldTrack;
                using (var batchForm = new BatchSearchForm(
                    storage,
                    batchCache,
                    delegate(TrackLookupInput input) { return Task.FromResult(oldTrack); },
                    delegate(TrackResult track) { return Task.FromResult(0); },
                    "1111111111111111111111", false, null))
                {
                    batchForm.Show();
                    Application.DoEvents();
                    // Here the layout test returns an int, 0 meaning pass; a nonzero value is
                    // added to 20 at the first size or 30 after the resize to 780x540, so a result
                    // of 3 at the second size exits with 33.
                    int result = batchForm.RunLayoutSelfTest();
                    if (result != 0) return 20 + result;
                    if (preview) SavePreview(batchForm, Path.Combine(directory, "batch-search.png"));
                    batchForm.ClientSize = new Size(780, 540);
                    Application.DoEvents();
                    result = batchForm.RunLayoutSelfTest();
                    if (result != 0) return 30 + result;
                    if (!batchForm.RunCachedSearchSelfTest()) return 40;
                    batchForm.Close();
                }
                // The album search form is only checked for layout (45) and captured in preview
                // mode.
                using (var albumForm = new AlbumForm(null))
                {
                    albumForm.Show();
                    Application.DoEvents();
                    if (!albumForm.RunLayoutSelfTest()) return 45;
                    if (preview) SavePreview(albumForm, Path.Combine(directory, "album-search.png"));
                    albumForm.Close();
                }
                // Old and new tracks share ISRC and spotify link but differ in title and
                // apple_music link, so the fake refresh has changes to show.
                TrackResult refreshOldTrack = new TrackResult
                {
                    Title = "Bulk Old", Artist = "Allador", Isrc = "DEABC1234567"
                };
                refreshOldTrack.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111";
                refreshOldTrack.Links["apple_music"] = "https://music.apple.com/old";
                TrackResult refreshNewTrack = new TrackResult
                {
                    Title = "Bulk New", Artist = "Allador", Isrc = "DEABC1234567"
                };
                refreshNewTrack.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111";
                refreshNewTrack.Links["apple_music"] = "https://music.apple.com/new";

                Dictionary<string, TrackResult> refreshCache = new Dictionary<string, TrackResult>();
                refreshCache["1111111111111111111111"] = refreshOldTrack;
                // No wait delegate is supplied here (null), unlike the retry, stop and pacing
                // tests below, which inject one to record waits.
                using (var refreshForm = new HistoryBulkRefreshForm(
                    refreshCache, new string[] { "1111111111111111111111" },
                    delegate(TrackLookupInput input) { return Task.FromResult(refreshNewTrack); }, false, null, 6500))
                {
                    refreshForm.Show();
                    Application.DoEvents();
                    if (!refreshForm.RunLayoutSelfTest()) return 41;
                    if (preview) SavePreview(refreshForm, Path.Combine(directory, "bulk-refresh-before.png"));
                    refreshForm.ClientSize = new Size(900, 600);
                    Application.DoEvents();
                    if (!refreshForm.RunLayoutSelfTest()) return 42;
                    // The fake refresh runs after the resized layout check, so the second
                    // screenshot shows the state after the refresh.
                    if (!refreshForm.RunFakeRefreshSelfTest()) return 43;
                    if (preview) SavePreview(refreshForm, Path.Combine(directory, "bulk-refresh-review.png"));
                    refreshForm.Close();
                }

                // Retry test: the first call throws a 429 and the second succeeds.
                int retryRequests = 0;
                int retryWaitMilliseconds = 0;
                using (var retryForm = new HistoryBulkRefreshForm(
                    refreshCache, new string[] { "1111111111111111111111" },
                    delegate(TrackLookupInput input)
                    {
                        retryRequests++;
                        // The counter is incremented first, so only the very first request throws.
                        if (retryRequests == 1) throw new MusicLinkApiException("Rate limit", 429, 1);
                        return Task.FromResult(refreshNewTrack);
                    }, false,
                    delegate(int milliseconds)
                    {
                        // The wait delegate records the requested delay and completes at once, so
                        // the test takes no real time; with 1 as the exception's third argument
                        // the step demands exactly two requests and at least 1100 ms of recorded
                        // waits.
                        retryWaitMilliseconds += milliseconds;
                        return Task.FromResult(0);
                    }, 6500))
                {
                    retryForm.Show();
                    Application.DoEvents();
                    if (!retryForm.RunFakeRefreshSelfTest() ||
                        retryRequests != 2 || retryWaitMilliseconds < 1100) return 44;
                    retryForm.Close();
                }

                // Same 429 as the retry test but with 3600 as the third argument; here the step
                // demands exactly one request, so this error must end the run without a retry.
                int stoppedRequests = 0;
                using (var stopForm = new HistoryBulkRefreshForm(
                    refreshCache, new string[] { "1111111111111111111111" },
                    delegate(TrackLookupInput input)
                    {
                        stoppedRequests++;
                        throw new MusicLinkApiException("Monthly limit", 429, 3600);
                    }, false,
                    delegate(int milliseconds) { return Task.FromResult(0); }, 6500))
                {
                    stopForm.Show();
                    Application.DoEvents();
                    if (!stopForm.RunRateLimitStopSelfTest() || stoppedRequests != 1) return 47;
                    if (preview) SavePreview(stopForm, Path.Combine(directory, "bulk-refresh-rate-limit.png"));
                    stopForm.Close();
                }

                // A second cached track is added under its own id so the pacing test refreshes two
                // entries.
                TrackResult secondOldTrack = new TrackResult
                {
                    Title = "Second Old", Artist = "Allador", Isrc = "DEABC1234568"
                };
                secondOldTrack.Links["spotify"] = "https://open.spotify.com/track/2222222222222222222222";
                TrackResult secondNewTrack = new TrackResult
                {
                    Title = "Second New", Artist = "Allador", Isrc = "DEABC1234568"
                };
                secondNewTrack.Links["spotify"] = "https://open.spotify.com/track/2222222222222222222222";
                refreshCache["2222222222222222222222"] = secondOldTrack;
                int pacedRequests = 0;
                int pacingWaitMilliseconds = 0;
                // Neither request fails here, yet the step passes only with exactly two requests
                // and at least 6000 ms of recorded waits across them.
                using (var pacingForm = new HistoryBulkRefreshForm(
                    refreshCache,
                    new string[] { "1111111111111111111111", "2222222222222222222222" },
                    delegate(TrackLookupInput input)
                    {
                        pacedRequests++;
                        // The fake lookup picks the result by the incoming SpotifyId, returning
                        // the matching new track for each key.
                        TrackResult result = input.SpotifyId == "1111111111111111111111"
                            ? refreshNewTrack : secondNewTrack;
                        return Task.FromResult(result);
                    }, false,
                    delegate(int milliseconds)
                    {
                        pacingWaitMilliseconds += milliseconds;
                        return Task.FromResult(0);
                    }, 6500))
                {
                    pacingForm.Show();
                    Application.DoEvents();
                    if (!pacingForm.RunFakeRefreshSelfTest() ||
                        pacedRequests != 2 || pacingWaitMilliseconds < 6000) return 46;
                    pacingForm.Close();
                }
                return 0;
            }

            // The dialog gets two cover options of very different sizes, 3000x3000 and 300x300; a
            // failed size test exits with 8.
            if (args.Length > 0 && string.Equals(
                args[0], "--cover-size-smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
                Theme.Load(storage);
                using (var dialog = new CoverSaveSizeDialog(new CoverImageOption[]
                {
                    new CoverImageOption { Source = "Apple Music", Url = "https://example.test/3000.jpg", Width = 3000, Height = 3000 },
                    new CoverImageOption { Source = "Spotify", Url = "https://example.test/300.jpg", Width = 300, Height = 300 }
                }))
                {
                    // CreateControl forces the window handle and child controls to exist before
                    // the form is shown and tested.
                    dialog.CreateControl();
                    dialog.Show();
                    Application.DoEvents();
                    bool passed = dialog.RunSizeSelfTest();
                    dialog.Close();
                    return passed ? 0 : 8;
                }
            }
            // Info form self-test; failure exits with 6.
            if (args.Length > 0 && string.Equals(
                args[0], "--info-smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
                Theme.Load(storage);
                using (var form = new StartupInfoForm())
                {
                    form.CreateControl();
                    form.Show();
                    Application.DoEvents();
                    bool passed = form.RunInfoSelfTest();
                    form.Close();
                    return passed ? 0 : 6;
                }
            }

            // The history cache holds two tracks keyed by their spotify ids, one with a CachedUtc
            // timestamp and one without.
            if (args.Length > 0 && (
                string.Equals(args[0], "--history-smoke-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[0], "--history-preview", StringComparison.OrdinalIgnoreCase)))
            {
                Dictionary<string, TrackResult> cache = new Dictionary<string, TrackResult>();
                TrackResult track = new TrackResult
                {
                    Title = "History Test", Artist = "Allador", Isrc = "DEABC1234567",
                    CachedUtc = DateTime.UtcNow.ToString("o")
                };
                track.Links["spotify"] = "https://open.spotify.com/track/4iV5W9uYEdYUVa79Axb7Rh";
                cache["4iV5W9uYEdYUVa79Axb7Rh"] = track;
                TrackResult second = new TrackResult
                {
                    Title = "Another Track", Artist = "Allador", Isrc = "DEABC1234568"
                };
                second.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111";
                cache["1111111111111111111111"] = second;
                PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
                Theme.Load(storage);
                using (var form = new HistoryForm(storage, cache))
                {
                    form.CreateControl();
                    form.Show();
                    Application.DoEvents();
                    // The && skips the selection test when the first test fails; either failure
                    // exits with 5.
                    bool passed = form.RunHistorySelfTest() && form.RunHistorySelectionSelfTest();
                    // Screenshots are saved at the default size and again after shrinking the
                    // client area to 860x480.
                    if (string.Equals(args[0], "--history-preview", StringComparison.OrdinalIgnoreCase))
                    {
                        string directory = Path.GetFullPath(Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "work", "previews"));
                        Directory.CreateDirectory(directory);
                        SavePreview(form, Path.Combine(directory, "history-checks.png"));
                        form.ClientSize = new Size(860, 480);
                        Application.DoEvents();
                        SavePreview(form, Path.Combine(directory, "history-checks-min.png"));
                    }
                    form.Close();
                    return passed ? 0 : 5;
                }
            }

            // Settings form self-test with a preview screenshot; failure exits with 3.
            if (args.Length > 0 && (
                string.Equals(args[0], "--settings-smoke-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[0], "--settings-preview", StringComparison.OrdinalIgnoreCase)))
            {
                PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
                Theme.Load(storage);
                using (var form = new SettingsForm(storage, new MusicLinkClient(30000), null, false))
                {
                    form.CreateControl();
                    form.Show();
                    Application.DoEvents();
                    bool passed = form.RunSettingsSelfTest();
                    if (string.Equals(args[0], "--settings-preview", StringComparison.OrdinalIgnoreCase))
                    {
                        string directory = Path.GetFullPath(Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "work", "previews"));
                        Directory.CreateDirectory(directory);
                        SavePreview(form, Path.Combine(directory, "settings-api-pacing.png"));
                    }
                    form.Close();
                    return passed ? 0 : 3;
                }
            }

            // Language self-test on the main form; failure exits with 4.
            if (args.Length > 0 && string.Equals(
                args[0], "--language-smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                using (var form = new MainForm(true))
                {
                    form.CreateControl();
                    form.Show();
                    Application.DoEvents();
                    bool passed = form.RunLanguageSelfTest();
                    form.Close();
                    return passed ? 0 : 4;
                }
            }

            // The smoke variant only checks that the main form can be created, shown and closed;
            // the layout variant also runs the layout test and exits with 2 if it fails.
            if (args.Length > 0 && (
                string.Equals(args[0], "--gui-smoke-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[0], "--gui-layout-test", StringComparison.OrdinalIgnoreCase)))
            {
                using (var form = new MainForm(true))
                {
                    form.CreateControl();
                    form.Show();
                    Application.DoEvents();
                    // For the smoke variant the left side is true, so RunLayoutSelfTest is never
                    // called.
                    bool layoutPassed = !string.Equals(args[0], "--gui-layout-test", StringComparison.OrdinalIgnoreCase)
                        || form.RunLayoutSelfTest();
                    form.Close();
                    if (!layoutPassed) return 2;
                }
                return 0;
            }

            // Registered before Application.Run so it covers exceptions raised on the UI thread
            // during the message loop; the handler only shows a message and does not end the
            // process.
            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                MessageBox.Show(
                    L.T("Ein unerwarteter Fehler ist aufgetreten. Bitte starten Sie die Anwendung neu.",
                        "An unexpected error occurred. Please restart the application."),
                    "Allador", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Run blocks until the main form closes; the normal run always returns 0.
            Application.Run(new MainForm(false));
            return 0;
        }
        /// <summary>
        /// Renders the whole form, including border and title bar since Width and Height are used
        /// rather than ClientSize, into a PNG at the given path; the bitmap is disposed after
        /// saving.
        /// </summary>
        private static void SavePreview(Form form, string path)
        {
            using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
