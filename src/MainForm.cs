/*
 * Main window of a desktop tool that looks up a track or album across music platforms, keeps the
 * results in local caches stored under the application's base directory, and shows them as a
 * header plus one card per platform link. Input text is parsed into a cache key. A usable cached
 * row is shown without calling MusicLink. Otherwise the lookup client runs on a background task,
 * cover candidates are compared, a forced refresh of an existing row goes through a change-review
 * dialog, and the row is saved. Track and album modes have separate caches, inputs and current
 * results, and every search and dialog entry point first checks the shared _busy flag.
 * RebuildForTheme tears the controls down and rebuilds them while keeping these values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The helper objects below are created once in the constructor and shared by interactive
        /// search, history refresh and batch search. Batch and refresh dialogs reach the lookup
        /// clients through LookupForBatch and LookupAlbumForBatch rather than holding them
        /// directly.
        /// </summary>
        private readonly PortableStorage _storage;
        private readonly MusicLinkClient _client;
        private readonly SpotifyOEmbedClient _spotifyOEmbed;
        private readonly AppleArtworkClient _appleArtwork;
        private readonly CoverImageSelector _coverSelector;
        private readonly AlbumMusicLinkClient _albumClient;
        private readonly AlbumCacheStore _albumStore;
        /// <summary>
        /// Album rows keyed by strings such as "spotify-album:…", "upc:…" or "apple-album:…". A row
        /// only counts as history, or as a cache hit, when its Links map is non-empty.
        /// </summary>
        private Dictionary<string, AlbumResult> _albumCache;
        /// <summary>
        /// Track rows keyed by TrackLookupInput.CacheKey, or by a history key passed as an
        /// override. The same rule of a non-empty Links map decides whether a row is usable.
        /// </summary>
        private Dictionary<string, TrackResult> _cache;
        /// <summary>
        /// A blank key makes every network search open the settings dialog first and give up if it
        /// is still blank afterwards.
        /// </summary>
        private string _apiKey;
        private TextBox _input;
        private Button _findButton;
        private Button _refreshButton;
        private Button _historyButton;
        private Button _batchButton;
        private Button _albumButton;
        private Button _trackButton;
        private Label _modeLabel;
        private Label _searchPrompt;
        private Label _status;
        private FlowLayoutPanel _results;
        private Panel _headerPanel;
        private Panel _searchPanel;
        private Button _settingsButton;
        private Button _languageDeButton;
        private Button _languageEnButton;
        private LinkLabel _attributionLink;
        /// <summary>
        /// The last track and album shown, kept separately so that switching modes or rebuilding
        /// the UI can redisplay them. Refresh code compares them by reference against replaced
        /// cache objects.
        /// </summary>
        private TrackResult _currentResult;
        private AlbumResult _currentAlbum;
        /// <summary>
        /// Per-mode input text. SwitchMode and RebuildForTheme copy the visible text into the slot
        /// of the active mode, so each mode gets back its own query.
        /// </summary>
        private string _trackInput = string.Empty;
        private string _albumInput = string.Empty;
        private bool _albumMode;
        /// <summary>
        /// Not used for display. It is passed to the track package exporter when a package is
        /// saved.
        /// </summary>
        private string _currentSpotifyId;
        /// <summary>
        /// Set by SetBusy while a lookup or cover comparison is running. Searches, history, batch
        /// search and mode switches return early while it is set, so only one operation changes the
        /// caches at a time.
        /// </summary>
        private bool _busy;

        public MainForm(bool skipStartupPrompt)
        {
            // Caches, API key, language and theme are all loaded before BuildUi, because BuildUi
            // reads them when it creates labels, colours and the history button's enabled state.
            _storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
            _client = new MusicLinkClient(30000);
            _spotifyOEmbed = new SpotifyOEmbedClient();
            _appleArtwork = new AppleArtworkClient();
            _coverSelector = new CoverImageSelector(15000);
            _albumClient = new AlbumMusicLinkClient();
            _albumStore = new AlbumCacheStore(AppDomain.CurrentDomain.BaseDirectory);
            _albumCache = _albumStore.Load();
            _cache = _storage.LoadCache();
            _apiKey = _storage.LoadApiKey();
            L.SetLanguage(_storage.LoadLanguage());
            Theme.Load(_storage);
            BuildUi(true);
            // The restore runs after BuildUi because it writes into _input and the results panel.
            if (_storage.LoadStartWithLastSearch()) RestoreStartupSearch();
            if (!skipStartupPrompt)
            {
                // Both prompts wait until the window is visible so they can use the main form as
                // their owner. The startup notice comes first, then settings if no API key is
                // stored. Passing skipStartupPrompt as true suppresses both.
                Shown += delegate
                {
                    if (_storage.LoadShowStartupInfo()) ShowStartupInformation();
                    if (string.IsNullOrWhiteSpace(_apiKey)) OpenSettings(true);
                };
            }
        }

        private void ShowStartupInformation()
        {
            // The preference is saved only when the user ticked the option. A failed write is
            // reported in the status line and the notice simply appears again next start.
            using var info = new StartupInfoForm();
            info.ShowDialog(this);
            if (!info.DoNotShowAgain) return;
            try { _storage.SaveShowStartupInfo(false); }
            catch (UnauthorizedAccessException) { SetStatus(L.T("Die Auswahl für den Starthinweis konnte nicht gespeichert werden.", "The startup notice preference could not be saved."), true); }
            catch (IOException) { SetStatus(L.T("Die Auswahl für den Starthinweis konnte nicht gespeichert werden.", "The startup notice preference could not be saved."), true); }
        }

        private void RestoreLastSearch()
        {
            // Uses the stored last id when that cache row is usable. Otherwise it falls back to
            // the most recent usable row, and returns without doing anything if there is none.
            var id = _storage.LoadLastSearchId();
            TrackResult result = null;
            var cachedLastResult = !string.IsNullOrWhiteSpace(id) && _cache.TryGetValue(id, out result) && result != null && result.Links != null && result.Links.Count > 0;
            if (!cachedLastResult)
            {
                // Empty or stale config rows are not a restorable search. Keep
                // startup remediation deterministic without changing the files.
                if (!CacheSelection.TryGetMostRecent(_cache, out id, out result)) return;
            }
            _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(result);
            // The stored input text is trusted only when the stored id itself was used. For a
            // fallback row the text is rebuilt from that row: its Spotify link, then its ISRC,
            // then the cache key. For example, if the stored id A is gone and row B is picked, B's
            // Spotify link appears instead of A's old query.
            var input = cachedLastResult ? _storage.LoadLastSearchInput() : null;
            string platformUrl;
            if (string.IsNullOrWhiteSpace(input) && result.Links.TryGetValue("spotify", out platformUrl))
            {
                input = platformUrl;
            }
            if (string.IsNullOrWhiteSpace(input) && !string.IsNullOrWhiteSpace(result.Isrc)) input = result.Isrc;
            // The restored panel belongs to one cache row only when that row was
            // named or inferred above. Never combine a restored input from
            // search A with a cached result selected for search B.
            _input.Text = string.IsNullOrWhiteSpace(input) ? id : input;
            ShowResult(result);
            // Saving again after _input is filled keeps the stored id and the stored input text
            // describing the same row.
            RememberLastSearch(id);
            SetStatus(L.T("Letzten Sucheintrag aus lokalem Cache wiederhergestellt.", "Last search restored from local cache."), false);
        }


        private void RestoreStartupSearch()
        {
            // Album mode is restored only when the last mode was "album" and an album row could be
            // restored. Otherwise the track restore runs and the form stays in track mode.
            if (_storage.LoadLastMode() == "album" && RestoreLastAlbum()) return;
            RestoreLastSearch();
        }

        private bool RestoreLastAlbum()
        {
            var key = _storage.LoadLastAlbumKey();
            AlbumResult album = null;
            // Same rule as the track restore: take the stored key when its row has links, else
            // fall back to the most recent usable album row, else report failure so the caller
            // restores a track.
            var cachedLastResult = !string.IsNullOrWhiteSpace(key) && _albumCache.TryGetValue(key, out album) && album != null && album.Links != null && album.Links.Count > 0;
            if (!cachedLastResult && !AlbumCacheSelection.TryGetMostRecent(_albumCache, out key, out album)) return false;
            // SwitchMode swaps the input box contents, so it has to run before _input.Text is set
            // here or the restored query would be overwritten.
            SwitchMode(true);
            var input = cachedLastResult ? _storage.LoadLastAlbumInput() : null;
            // The stored input is kept only when it parses to the very same cache key. Anything
            // else is replaced by a query rebuilt from the key and row.
            if (string.IsNullOrWhiteSpace(input) || !AlbumLookupInput.TryParse(input, out var parsed, out _) || !string.Equals(parsed.CacheKey, key, StringComparison.Ordinal))
            {
                input = AlbumQueryForHistory(key, album);
            }
            _input.Text = input;
            ShowAlbumResult(album);
            RememberLastAlbum(key);
            SetStatus(L.T("Letztes Album aus lokalem Cache wiederhergestellt.", "Last album restored from local cache."), false);
            return true;
        }

        private void RememberLastSearch(string spotifyId)
        { try { _storage.SaveLastSearch(spotifyId, _input.Text); } catch (UnauthorizedAccessException) { } catch (IOException) { } }
        private void RememberLastAlbum(string key)
        { try { _storage.SaveLastAlbum(key, _input.Text); } catch (UnauthorizedAccessException) { } catch (IOException) { } }

        private void BuildUi(bool initializeSize)
        {
            // BuildUi is also called from RebuildForTheme after all controls are cleared. There
            // initializeSize is false, so the user's current window size is kept.
            Text = "Universal Track Link Finder (by Allador)"; if (initializeSize) ClientSize = new Size(720, 660); MinimumSize = new Size(660, 540);
            Theme.Apply(this);

            _headerPanel = new Panel { Dock = DockStyle.Top, Height = 153, Padding = new Padding(28, 20, 24, 12), BackColor = Theme.Header };
            var title = new Label { Text = "Universal Track Link Finder (by Allador)", ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 16), AutoSize = true, Location = new Point(26, 16) };
            // Three components give major.minor.build for the subtitle.
            var version = typeof(MainForm).Assembly.GetName().Version.ToString(3);
            var sub = new Label { Text = L.T("Musiklinks plattformübergreifend finden", "Find music links across platforms") + " (v" + version + ")", ForeColor = Theme.Text, Font = new Font("Segoe UI", 10), AutoSize = true, Location = new Point(29, 55) };
            _attributionLink = new LinkLabel { Text = "Powered by MusicLink", AutoSize = true, Location = new Point(29, 79), LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent, Font = new Font("Segoe UI", 8.5F) };
            // Any failure to launch the browser is ignored; the link just does nothing.
            _attributionLink.LinkClicked += delegate { try { Process.Start("https://musiclink.one/"); } catch { } };
            _settingsButton = Theme.SecondaryButton(L.T("⚙  EINSTELLUNGEN", "⚙  SETTINGS"), 150);
            _settingsButton.Location = new Point(0, 31);
            _settingsButton.Click += delegate { OpenSettings(false); };
            _languageDeButton = Theme.SecondaryButton("DE", 73); _languageDeButton.Height = 25; _languageDeButton.Click += delegate { ChangeLanguage("de"); };
            _languageEnButton = Theme.SecondaryButton("ENG", 73); _languageEnButton.Height = 25; _languageEnButton.Click += delegate { ChangeLanguage("en"); };
            _trackButton = Theme.SecondaryButton("TRACK", 115);
            _trackButton.Location = new Point(28, 113);
            _trackButton.Height = 29;
            _trackButton.Click += delegate { SwitchMode(false); };
            _albumButton = Theme.SecondaryButton("ALBUM", 115);
            _albumButton.Location = new Point(148, 113);
            _albumButton.Height = 29;
            _albumButton.Click += delegate { SwitchMode(true); };
            _modeLabel = new Label { Text = string.Empty, AutoSize = true, Font = new Font("Segoe UI Semibold", 9), ForeColor = Theme.Text, Location = new Point(280, 119) };
            _headerPanel.Controls.Add(title); _headerPanel.Controls.Add(sub); _headerPanel.Controls.Add(_attributionLink); _headerPanel.Controls.Add(_settingsButton); _headerPanel.Controls.Add(_languageDeButton); _headerPanel.Controls.Add(_languageEnButton); _headerPanel.Controls.Add(_trackButton); _headerPanel.Controls.Add(_albumButton); _headerPanel.Controls.Add(_modeLabel);
            _headerPanel.SizeChanged += delegate { UpdateHeaderLayout(); };

            _searchPanel = new Panel { Dock = DockStyle.Top, Height = 165, Padding = new Padding(28, 18, 28, 12), BackColor = Theme.Background };
            _searchPrompt = new Label { AutoSize = true, ForeColor = Theme.Muted, Location = new Point(28, 17) };
            _input = Theme.TextBox(false);
            _input.Location = new Point(28, 43);
            _input.Size = new Size(100, 27);
            _input.KeyDown += InputKeyDown;
            // Find and refresh read _albumMode when clicked, so the same buttons serve both modes.
            // Refresh passes true to force an API request even when a cached row exists.
            _findButton = Theme.Button(L.T("LINKS FINDEN", "FIND LINKS"), 135); _findButton.Location = new Point(28, 86); _findButton.Click += async delegate { if (_albumMode) await SearchAlbum(false); else await Search(false); };
            _refreshButton = Theme.SecondaryButton(L.T("NEU ABFRAGEN", "REFRESH"), 135);
            _refreshButton.Location = new Point(173, 86);
            _refreshButton.Click += async delegate { if (_albumMode) await SearchAlbum(true); else await Search(true); };
            _historyButton = Theme.SecondaryButton(L.T("VERLAUF LADEN", "LOAD HISTORY"), 145);
            _historyButton.Location = new Point(318, 86);
            _historyButton.Enabled = HasHistoryEntries();
            _historyButton.Click += async delegate { if (_albumMode) await OpenAlbumHistory(); else await OpenHistory(); };
            _batchButton = Theme.SecondaryButton(L.T("MEHRFACHSUCHE", "BATCH SEARCH"), 145);
            _batchButton.Location = new Point(473, 86);
            _batchButton.Click += delegate { if (_albumMode) OpenAlbumBatchSearch(); else OpenBatchSearch(); };
            _status = new Label { Text = L.T("Bereit.", "Ready."), ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(28, 128), Size = new Size(100, 24) };
            _searchPanel.Controls.Add(_searchPrompt); _searchPanel.Controls.Add(_input); _searchPanel.Controls.Add(_findButton); _searchPanel.Controls.Add(_refreshButton); _searchPanel.Controls.Add(_historyButton); _searchPanel.Controls.Add(_batchButton); _searchPanel.Controls.Add(_status);
            _searchPanel.SizeChanged += delegate { UpdateSearchLayout(); };

            _results = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 6, 28, 22), BackColor = Theme.Background };
            _results.SizeChanged += delegate { ResizeResultCards(); };
            // Add by z-order: result fills the space left by the two top panels.
            Controls.Add(_results); Controls.Add(_searchPanel); Controls.Add(_headerPanel);
            // The layout helpers run once here because the SizeChanged handlers only fire on later
            // resizes. UpdateModeUi also sets the mode-dependent captions and background.
            UpdateHeaderLayout(); UpdateSearchLayout(); UpdateLanguageButtons(); UpdateModeUi(); AcceptButton = _findButton;
        }

        private void UpdateHeaderLayout()
        {
            // Returns early when the header or settings button has not been built yet.
            if (_headerPanel == null || _settingsButton == null) return;
            // Right-aligns the settings button with a 26 px margin but never lets it move left of
            // x = 300. For a 700 px header and a 150 px button the left edge is 700 - 150 - 26 =
            // 524.
            _settingsButton.Left = Math.Max(300, _headerPanel.ClientSize.Width - _settingsButton.Width - 26);
            _languageDeButton.Location = new Point(_settingsButton.Left, 75);
            _languageEnButton.Location = new Point(_languageDeButton.Right + 4, 75);
        }

        private void UpdateLanguageButtons()
        {
            if (_languageDeButton == null || _languageEnButton == null) return;
            StyleLanguageButton(_languageDeButton, !L.IsEnglish);
            StyleLanguageButton(_languageEnButton, L.IsEnglish);
        }

        /// <summary>
        /// Also used for the TRACK/ALBUM buttons: the active one gets accent fill and no border,
        /// the other gets the light panel colour and a 1 px border.
        /// </summary>
        private static void StyleLanguageButton(Button button, bool active)
        {
            button.BackColor = active ? Theme.Accent : Theme.PanelLight;
            button.ForeColor = active ? Theme.Current.ButtonText : Theme.Text;
            button.FlatAppearance.BorderSize = active ? 0 : 1;
        }

        private void ChangeLanguage(string language)
        {
            // Choosing the language already in use does nothing. The comparison ignores case.
            if (string.Equals(L.Language, language, StringComparison.OrdinalIgnoreCase)) return;
            var saved = true;
            // The change is applied even when it cannot be persisted. The warning is set after
            // RebuildForTheme because the rebuild overwrites the status line.
            try { _storage.SaveLanguage(language); } catch (UnauthorizedAccessException) { saved = false; } catch (IOException) { saved = false; }
            L.SetLanguage(language);
            RebuildForTheme();
            if (!saved) SetStatus(L.T("Sprache geändert, konnte aber nicht in config.ini gespeichert werden.", "Language changed, but could not be saved to config.ini."), true);
        }

        private void UpdateSearchLayout()
        {
            if (_searchPanel == null || _input == null || _status == null) return;
            // 56 px is the 28 px left and right padding of the search panel. A 664 px panel gives
            // a 608 px input, with floors of 100 px for the input and 80 px for the status.
            _input.Width = Math.Max(100, _searchPanel.ClientSize.Width - 56);
            _status.Width = Math.Max(80, _searchPanel.ClientSize.Width - 56);
        }

        private Color ModeBackground()
        {
            // Album mode darkens the theme background in steps of 12, 10, 8, 6, 4 and 2 percent
            // and takes the first shade that keeps a contrast of at least 4.5 against the text,
            // muted and error colours. If none passes, the plain background is used. Integer
            // division applies, so a red channel of 200 at 12 percent becomes 200 * 88 / 100 =
            // 176.
            if (!_albumMode) return Theme.Background;
            var original = Theme.Background;
            for (var step = 12; step >= 2; step -= 2)
            {
                var candidate = Color.FromArgb(original.R * (100 - step) / 100, original.G * (100 - step) / 100, original.B * (100 - step) / 100);
                if (ThemePalette.Contrast(candidate, Theme.Text) >= 4.5 && ThemePalette.Contrast(candidate, Theme.Muted) >= 4.5 && ThemePalette.Contrast(candidate, Theme.Error) >= 4.5) return candidate;
            }
            return original;
        }

        private void UpdateModeUi()
        {
            _searchPrompt.Text = _albumMode ? L.T("Spotify-/Apple-Music-Albumlink, Spotify-Album-ID oder UPC", "Spotify/Apple Music album link, Spotify album ID, or UPC") : L.T("Spotify-Link/-ID, Apple-Music-Link oder ISRC", "Spotify link/ID, Apple Music link, or ISRC");
            _findButton.Text = _albumMode ? L.T("ALBUM FINDEN", "FIND ALBUM") : L.T("LINKS FINDEN", "FIND LINKS");
            _modeLabel.Text = _albumMode ? L.T("ALBUM-MODUS", "ALBUM MODE") : L.T("TRACK-MODUS", "TRACK MODE");
            StyleLanguageButton(_trackButton, !_albumMode);
            StyleLanguageButton(_albumButton, _albumMode);
            // The search panel and results panel share the mode background. ShowAlbumResult uses
            // the same value for its header, so album mode looks uniform.
            _searchPanel.BackColor = _results.BackColor = ModeBackground();
            // History stays disabled while busy and when the current mode's cache has no usable
            // rows.
            _historyButton.Enabled = !_busy && HasHistoryEntries();
        }

        private void SwitchMode(bool album)
        {
            // Ignored while busy or when the requested mode is already active, so repeated clicks
            // do not swap the input slots twice.
            if (_busy || album == _albumMode) return;
            // The outgoing mode's text is stored before the incoming mode's text is loaded.
            // Results are cleared and only the incoming mode's own last result is redisplayed, so
            // a track never appears in album mode or the other way round.
            if (_albumMode) _albumInput = _input.Text; else _trackInput = _input.Text;
            _albumMode = album;
            _input.Text = album ? _albumInput : _trackInput;
            Theme.ClearControls(_results);
            UpdateModeUi();
            if (album && _currentAlbum != null) ShowAlbumResult(_currentAlbum);
            if (!album && _currentResult != null) ShowResult(_currentResult);
            SetStatus(L.T(album ? "Album-Modus aktiv." : "Track-Modus aktiv.", album ? "Album mode active." : "Track mode active."), false);
        }

        private bool HasHistoryEntries()
        {
            // Checks only the cache of the active mode, so the history button's state flips when
            // the mode changes.
            if (_albumMode) return _albumCache != null && _albumCache.Any(item => item.Value != null && item.Value.Links != null && item.Value.Links.Count > 0);
            return _cache != null && _cache.Any(item => item.Value != null && item.Value.Links != null && item.Value.Links.Count > 0);
        }

        private async Task OpenHistory()
        {
            if (_busy) return;
            using var history = new HistoryForm(_storage, _cache);
            // The history form can delete rows even when it is cancelled, so the button state is
            // recalculated before returning.
            if (history.ShowDialog(this) != DialogResult.OK)
            {
                _historyButton.Enabled = HasHistoryEntries();
                return;
            }
            if (history.SelectedAction == HistoryAction.RefreshCheckedFromApi)
            {
                RefreshCheckedHistory(history.SelectedCacheKeys);
                return;
            }
            var key = history.SelectedCacheKey;
            if (string.IsNullOrWhiteSpace(key)) return;
            TrackResult cached;
            if (!_cache.TryGetValue(key, out cached) || cached == null) return;
            // The input shows the Spotify link if there is one, else the ISRC, else the raw cache
            // key, so a later Find re-parses to a comparable lookup.
            _input.Text = cached.Links != null && cached.Links.TryGetValue("spotify", out var spotifyUrl)
                ? spotifyUrl
                : (!string.IsNullOrWhiteSpace(cached.Isrc) ? cached.Isrc : key);
            if (history.SelectedAction == HistoryAction.RefreshFromApi)
            {
                // The history key is passed as an override so the refresh replaces that exact row,
                // even if the input text would parse to a different key.
                await Search(true, key);
                TrackResult latest;
                // If the cache still holds the same object, the refresh did not replace it: the
                // change was declined, the save failed, or the lookup threw. The cached row is
                // shown again so the panel matches the cache.
                if (_cache.TryGetValue(key, out latest) && ReferenceEquals(latest, cached))
                {
                    _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(cached);
                    ShowResult(cached);
                }
                return;
            }
            _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(cached);
            ShowResult(cached);
            // Loading from history uses the cache only; the call below just updates the remembered
            // last search.
            RememberLastSearch(key);
            SetStatus(L.T("Track aus dem Verlauf geladen – keine API-Anfrage verwendet.", "Track loaded from history – no API request used."), false);
        }

        private async Task OpenAlbumHistory()
        {
            if (_busy) return;
            // The same HistoryForm type is opened over the album store and album cache.
            using var history = new HistoryForm(_albumStore, _albumCache);
            if (history.ShowDialog(this) != DialogResult.OK)
            {
                _historyButton.Enabled = HasHistoryEntries();
                // The history form can remove cache entries. If the visible
                // result came from a removed entry, clear it so the UI does not
                // keep a row that has no corresponding cache object left.
                if (_currentAlbum != null && !_albumCache.Values.Contains(_currentAlbum)) { _currentAlbum = null; Theme.ClearControls(_results); }
                return;
            }
            if (history.SelectedAction == HistoryAction.RefreshCheckedFromApi) { RefreshCheckedAlbums(history.SelectedCacheKeys); return; }
            var key = history.SelectedAlbumKey;
            if (string.IsNullOrWhiteSpace(key) || !_albumCache.TryGetValue(key, out var album) || album == null) return;
            _input.Text = AlbumQueryForHistory(key, album);
            // A single album refresh is handled completely by SearchAlbum, which shows its own
            // review dialog and status.
            if (history.SelectedAction == HistoryAction.RefreshFromApi) { await SearchAlbum(true, key); return; }
            ShowAlbumResult(album);
            RememberLastAlbum(key);
            SetStatus(L.T("Album aus dem Verlauf geladen – keine API-Anfrage.", "Album loaded from history – no API request."), false);
        }

        internal static string AlbumQueryForHistory(string key, AlbumResult album)
        {
            // A stored SourceQuery wins only while it still parses to the same key. Otherwise the
            // query is rebuilt from the key prefix: "spotify-album:" (14 characters) becomes a
            // Spotify album URL, "upc:" (4 characters) becomes the bare code, so "upc:12345" gives
            // "12345". Failing that, the Apple Music link or finally the key itself is used.
            if (!string.IsNullOrWhiteSpace(album.SourceQuery) && AlbumLookupInput.TryParse(album.SourceQuery, out var stored, out _) && string.Equals(stored.CacheKey, key, StringComparison.Ordinal)) return album.SourceQuery;
            if (key.StartsWith("spotify-album:", StringComparison.Ordinal)) return "https://open.spotify.com/album/" + key.Substring(14);
            if (key.StartsWith("upc:", StringComparison.Ordinal)) return key.Substring(4);
            if (album.Links != null && album.Links.TryGetValue("apple_music", out var apple)) return apple;
            return key;
        }


        private void RefreshCheckedAlbums(string[] keys)
        {
            // Needs at least one key and an API key. If the key is missing, settings open once and
            // the method gives up if it is still blank.
            if (keys == null || keys.Length == 0) return;
            if (string.IsNullOrWhiteSpace(_apiKey)) { OpenSettings(true); if (string.IsNullOrWhiteSpace(_apiKey)) return; }
            // The pause between requests comes from the configured MusicLink plan and is passed to
            // the bulk refresh form.
            using var refresh = new AlbumBulkRefreshForm(_albumCache, keys, LookupAlbumForBatch, MusicLinkPacing.MinimumIntervalMilliseconds(_storage.LoadMusicLinkPlan()), true, null);
            if (refresh.ShowDialog(this) != DialogResult.OK || refresh.ChosenUpdates == null) { SetStatus(L.T("Album-Sammelaktualisierung nicht übernommen.", "Album bulk refresh not applied."), false); return; }
            // Updates go into a copy that is saved first. The in-memory cache is only changed
            // after the save succeeded, so a thrown save leaves both file and memory as they were.
            var replacement = new Dictionary<string, AlbumResult>(_albumCache, StringComparer.Ordinal);
            foreach (var update in refresh.ChosenUpdates) replacement[update.Key] = update.Updated;
            try
            {
                _albumStore.Save(replacement);
                foreach (var update in refresh.ChosenUpdates)
                {
                    _albumCache[update.Key] = update.Updated;
                    // The visible album is redrawn only when the object it shows is the one just
                    // replaced, found by reference to update.Previous.
                    if (ReferenceEquals(_currentAlbum, update.Previous)) { ShowAlbumResult(update.Updated); RememberLastAlbum(update.Key); }
                }
                SetStatus(L.T(refresh.ChosenUpdates.Length + " Alben aktualisiert.", refresh.ChosenUpdates.Length + " albums updated."), false);
            }
            catch (Exception ex) { SetStatus(L.T("Aktualisierung nicht gespeichert; alter Album-Cache erhalten.", "Refresh not saved; old album cache retained."), true); MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void RefreshCheckedHistory(string[] keys)
        {
            if (keys == null || keys.Length == 0) return;
            if (string.IsNullOrWhiteSpace(_apiKey)) { OpenSettings(true); if (string.IsNullOrWhiteSpace(_apiKey)) { SetStatus(L.T("Für die Sammelaktualisierung wird ein MusicLink API-Key benötigt.", "A MusicLink API key is required for bulk refresh."), true); return; } }
            HistoryRefreshCandidate[] updates;
            // The form is disposed before committing, and only its chosen updates are kept for
            // HistoryBulkRefreshCore.Commit, which writes them to storage and the cache.
            using (var refresh = new HistoryBulkRefreshForm(_cache, keys, LookupForBatch, true, null, MusicLinkPacing.MinimumIntervalMilliseconds(_storage.LoadMusicLinkPlan())))
            {
                if (refresh.ShowDialog(this) != DialogResult.OK || refresh.ChosenUpdates == null) { SetStatus(L.T("Sammelaktualisierung nicht übernommen; Cache unverändert.", "Bulk refresh not applied; cache unchanged."), false); return; }
                updates = refresh.ChosenUpdates;
            }
            try
            {
                var applied = HistoryBulkRefreshCore.Commit(_storage, _cache, updates);
                // If the displayed track was among the replaced objects, it is redrawn from its
                // updated row, and the input falls back from the Spotify link to the ISRC to the
                // current text.
                var current = updates.FirstOrDefault(item => ReferenceEquals(_currentResult, item.Previous));
                if (current != null)
                {
                    _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(current.Updated);
                    string spotify;
                    _input.Text = current.Updated.Links.TryGetValue("spotify", out spotify) ? spotify : (!string.IsNullOrWhiteSpace(current.Updated.Isrc) ? current.Updated.Isrc : _input.Text);
                    ShowResult(current.Updated);
                    RememberLastSearch(current.CacheKey);
                }
                _historyButton.Enabled = HasHistoryEntries();
                SetStatus(L.T(applied + " Tracks im Cache aktualisiert.", applied + " tracks updated in the cache."), false);
            }
            catch (Exception ex) { SetStatus(L.T("Sammelaktualisierung konnte nicht gespeichert werden; alte Daten bleiben erhalten.", "Bulk refresh could not be saved; old data remains."), true); MessageBox.Show(this, ex.Message, L.T("Sammelaktualisierung", "Bulk refresh"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void OpenBatchSearch()
        {
            if (_busy) return;
            using var batch = new BatchSearchForm(_storage, _cache, LookupForBatch, SelectBestCover, _input.Text, !string.IsNullOrWhiteSpace(_apiKey), null);
            batch.ShowDialog(this);
            // The form can change the shared cache even when the user cancels the
            // dialog, so always synchronize the history button with its current state.
            _historyButton.Enabled = HasHistoryEntries();
            // A null LastResult means the batch produced nothing to show, so the main panel keeps
            // its current result.
            if (batch.LastResult == null) return;
            _input.Text = batch.LastInput;
            _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(batch.LastResult);
            ShowResult(batch.LastResult);
            RememberLastSearch(batch.LastCacheKey);
            SetStatus(L.T("Letzter Track der Mehrfachsuche angezeigt.", "Showing the last track from batch search."), false);
        }

        private void OpenAlbumBatchSearch()
        {
            if (_busy) return;
            // Unlike track batch search, the album form receives the pacing interval and the album
            // cover selector directly.
            using var batch = new AlbumBatchSearchForm(_albumStore, _albumCache, LookupAlbumForBatch, _input.Text, !string.IsNullOrWhiteSpace(_apiKey), MusicLinkPacing.MinimumIntervalMilliseconds(_storage.LoadMusicLinkPlan()), null, SelectBestAlbumCover);
            batch.ShowDialog(this);
            _historyButton.Enabled = HasHistoryEntries();
            if (batch.LastResult == null) return;
            _input.Text = batch.LastInput;
            ShowAlbumResult(batch.LastResult);
            RememberLastAlbum(batch.LastCacheKey);
            SetStatus(L.T("Letztes Album der Mehrfachsuche angezeigt.", "Showing the last album from batch search."), false);
        }

        private async Task<AlbumResult> LookupAlbumForBatch(AlbumLookupInput input)
        {
            // Used as the lookup delegate by album batch and bulk refresh forms. The blocking
            // client call runs on a background task and the cover is chosen before the result is
            // returned. Exceptions are not caught here but reach the calling form.
            var album = await Task.Factory.StartNew(() => _albumClient.Lookup(input, _apiKey));
            await SelectBestAlbumCover(album);
            return album;
        }

        private async Task<TrackResult> LookupForBatch(TrackLookupInput input)
        {
            // Track counterpart used by batch search and history bulk refresh. Lookup and cover
            // selection run in the same order and exceptions propagate the same way.
            var track = await Task.Factory.StartNew(() => _client.Lookup(input, _apiKey));
            await SelectBestCover(track);
            return track;
        }
        private async void InputKeyDown(object sender, KeyEventArgs e)
        {
            // Enter searches in the active mode and Shift+Enter forces a refresh. SuppressKeyPress
            // stops the key from also reaching the text box.
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            if (_albumMode) await SearchAlbum(e.Shift); else await Search(e.Shift);
        }

        // Album lookup/cache is intentionally independent of the track refresh
        // path below. Keeping a separate key namespace makes album identification
        // visible and avoids accidental interchange with track payloads.
        private async Task SearchAlbum(bool forceRefresh, string cacheKeyOverride = null)
        {
            // The parse error text is shown as is, and nothing is looked up when the input cannot
            // be parsed.
            if (_busy) return;
            if (!AlbumLookupInput.TryParse(_input.Text, out var lookupInput, out var parseError))
            {
                SetStatus(parseError, true);
                return;
            }
            // A history refresh passes its own key so the row it was opened on is replaced,
            // regardless of what the parsed input would produce.
            var key = string.IsNullOrWhiteSpace(cacheKeyOverride) ? lookupInput.CacheKey : cacheKeyOverride;
            AlbumResult cached;
            // Without a forced refresh, any cached row with links is a hit and MusicLink is not
            // called.
            if (!forceRefresh && _albumCache.TryGetValue(key, out cached) && cached != null && cached.Links != null && cached.Links.Count > 0)
            {
                if (cached.CoverSelectionVersion < 1)
                {
                    // Legacy album payloads predate album cover candidates. Keep
                    // the already cached links locally and enrich only the
                    // cover listing; never refresh or retarget.
                    SetBusy(true);
                    // A failed save is ignored here: the enriched cover data stays in memory and
                    // the links are still shown.
                    try { await SelectBestAlbumCover(cached); try { _albumStore.Save(_albumCache); } catch { } }
                    finally { SetBusy(false); }
                }
                ShowAlbumResult(cached);
                RememberLastAlbum(key);
                SetStatus(L.T("Album aus lokalem Cache geladen – " + cached.Links.Count + " Plattformen.", "Album loaded from local cache – " + cached.Links.Count + " platforms."), false);
                return;
            }
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                // Without an API key the settings dialog opens, and the search stops if it is
                // still blank afterwards.
                OpenSettings(true);
                if (string.IsNullOrWhiteSpace(_apiKey)) return;
            }
            SetBusy(true);
            SetStatus(L.T("Album wird gesucht ...", "Searching for album ..."), false);
            try
            {
                var album = await Task.Factory.StartNew(() => _albumClient.Lookup(lookupInput, _apiKey));
                await SelectBestAlbumCover(album);
                AlbumResult previous = null;
                // Replacing only happens on a forced refresh of a key that already has a row. A
                // new key just gets added.
                var replacingCache = forceRefresh && _albumCache.TryGetValue(key, out previous) && previous != null;
                // A refreshed album that cannot be tied to the cached key is discarded before the
                // review dialog opens, and the previous row stays untouched.
                if (replacingCache && !AlbumIdentityMatches(key, previous, album))
                {
                    SetStatus(L.T("Album-Zuordnung unklar – bisherige Daten bleiben erhalten.", "Album identity unclear – previous data retained."), true);
                    return;
                }
                // Album refresh reuses TrackResult.Links as its computed change
                // payload so the existing review view can be reused without
                // coupling album transport to the track schema.
                if (replacingCache)
                {
                    using var refreshReview = new LinkChangeForm(previous.AsTrackResult(), album.AsTrackResult(), LinkChangeSet.Compare(previous.AsTrackResult(), album.AsTrackResult()), true);
                    // Declining the review redraws the previous album and keeps the cache as it
                    // was.
                    if (refreshReview.ShowDialog(this) != DialogResult.OK) { ShowAlbumResult(previous); SetStatus(L.T("Bisherige Album-Links beibehalten.", "Previous album links retained."), false); return; }
                }
                // Commit only against a fresh cache map so a failed save
                // retains this key's previous payload in memory.
                var commit = new Dictionary<string, AlbumResult>(_albumCache, StringComparer.Ordinal);
                commit[key] = album;
                var saved = true;
                // The live cache is written only after Save succeeded. When saving a brand-new
                // album fails, the album is still shown but is not kept in memory.
                try { _albumStore.Save(commit); _albumCache[key] = album; }
                catch { saved = false; }
                if (!saved && replacingCache) { ShowAlbumResult(previous); SetStatus(L.T("Aktualisierung nicht gespeichert; alte Album-Daten bleiben erhalten.", "Refresh not saved; old album data retained."), true); return; }
                ShowAlbumResult(album);
                RememberLastAlbum(key);
                _historyButton.Enabled = HasHistoryEntries();
                SetStatus(saved ? L.T("Fertig – " + album.Links.Count + " Album-Links gefunden.", "Done – " + album.Links.Count + " album links found.") : L.T("Album gefunden; Cache konnte nicht gespeichert werden.", "Album found; cache could not be saved."), !saved);
            }
            catch (MusicLinkApiException ex) { SetStatus(ex.Message, true); }
            catch (MusicLinkProtocolException ex) { SetStatus(ex.Message, true); }
            catch (Exception) { SetStatus(L.T("Unerwarteter Fehler bei der Album-Suche.", "Unexpected album search error."), true); }
            finally { SetBusy(false); }
        }

        internal static bool AlbumIdentityMatches(string key, AlbumResult previous, AlbumResult updated)
        {
            // A result without links never matches. "lineage" means both results carry the same
            // non-blank MusicLinkId, and it is the fallback wherever the returned data lacks the
            // key's own identifier.
            if (updated == null || updated.Links == null || updated.Links.Count == 0) return false;
            var lineage = previous != null && !string.IsNullOrWhiteSpace(previous.MusicLinkId) && string.Equals(previous.MusicLinkId, updated.MusicLinkId, StringComparison.Ordinal);
            // When the result has the identifier, only that identifier decides. For
            // "spotify-album:ABC", an updated SpotifyAlbumId of "ABC" matches, while "XYZ" is
            // rejected even if the MusicLinkId agrees.
            if (key.StartsWith("spotify-album:", StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(updated.SpotifyAlbumId)) return string.Equals(updated.SpotifyAlbumId, key.Substring(14), StringComparison.Ordinal);
                return lineage;
            }
            if (key.StartsWith("upc:", StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(updated.Upc)) return string.Equals(updated.Upc, key.Substring(4), StringComparison.Ordinal);
                return lineage;
            }
            // Apple keys are matched against the last path segment of the Apple Music link. For
            // "apple-album:123", a path ending in "/name/123/" is trimmed to ".../123" and
            // matches. A link that is not an absolute URI fails outright.
            if (key.StartsWith("apple-album:", StringComparison.Ordinal))
            {
                string url;
                if (!updated.Links.TryGetValue("apple_music", out url)) return lineage;
                Uri applePath;
                if (Uri.TryCreate(url, UriKind.Absolute, out applePath))
                    return applePath.AbsolutePath.TrimEnd('/').EndsWith("/" + key.Substring(12), StringComparison.Ordinal);
                return false;
            }
            return lineage;
        }
        private async Task SelectBestAlbumCover(AlbumResult album)
        {
            if (album == null) return;
            // The Spotify and Apple candidate lookups run one after the other, each on its own
            // background task.
            var spotify = await Task.Factory.StartNew(() => _spotifyOEmbed.TryGetCoverUrl(album.AsTrackResult()));
            var apple = await Task.Factory.StartNew(() => AlbumArtworkClient.TryGetLargestCoverUrl(album));
            var original = album.CoverUrl;
            // FindAvailable receives the current cover and the two candidates and returns the ones
            // it reports as available, with their pixel sizes.
            var available = await Task.Factory.StartNew(() => _coverSelector.FindAvailable(
                new CoverImageCandidate(SourceForCoverUrl(original), original),
                new CoverImageCandidate("Spotify", spotify),
                new CoverImageCandidate("Apple Music", apple)));
            var appleOption = available.FirstOrDefault(option => string.Equals(option.Url, apple, StringComparison.OrdinalIgnoreCase));
            if (appleOption != null)
            {
                // Smaller square Apple variants are added below the largest available Apple size,
                // skipping sizes already present. A 3000×3000 Apple cover adds 1200, 600 and 300.
                // A 1000×1000 one skips 1200 and adds 600 and 300.
                foreach (var size in new[] { 1200, 600, 300 })
                {
                    if (size >= Math.Max(appleOption.Width, appleOption.Height) ||
                        available.Any(option => option.Width == size && option.Height == size))
                    {
                        continue;
                    }
                    var variant = AppleArtworkClient.BuildSizeUrl(appleOption.Url, size);
                    if (!string.IsNullOrWhiteSpace(variant) &&
                        !string.Equals(variant, appleOption.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        available.Add(new CoverImageOption { Source = "Apple Music", Url = variant, Width = size, Height = size });
                    }
                }
            }
            // The largest option by pixel count becomes the cover. With no options at all, the
            // previous URL is kept. Version 1 marks the album so a later cache hit skips this
            // enrichment.
            album.CoverOptions = available.OrderByDescending(option => option.PixelCount).ToList();
            album.CoverUrl = album.CoverOptions.Count > 0 ? album.CoverOptions[0].Url : original;
            album.CoverSelectionVersion = 1;
        }
        private async Task Search(bool forceRefresh, string cacheKeyOverride = null)
        {
            if (_busy) return;
            TrackLookupInput lookupInput;
            string parseError;
            // Same flow as SearchAlbum: parse, check the cache, ask for a key if missing, look up,
            // pick covers, review a forced refresh, then save.
            if (!TrackLookupInput.TryParse(_input.Text, out lookupInput, out parseError))
            {
                SetStatus(parseError, true);
                return;
            }
            string cachedKey = string.IsNullOrWhiteSpace(cacheKeyOverride) ? lookupInput.CacheKey : cacheKeyOverride;
            TrackResult cachedResult;
            if (!forceRefresh && _cache.TryGetValue(cachedKey, out cachedResult) && cachedResult != null && cachedResult.Links != null && cachedResult.Links.Count > 0)
            {
                // Track rows need cover version 2. Rows with a lower version go through
                // SelectBestCover once more on a cache hit, and the cache is saved with any error
                // ignored.
                if (cachedResult.CoverSelectionVersion < 2)
                {
                    // Only legacy cover metadata needs refresh. The cached links and
                    // track identity remain untouched; this must never call MusicLink.
                    SetBusy(true);
                    SetStatus(L.T("MusicLink-, Spotify- und Apple-Cover werden verglichen ...", "Comparing MusicLink, Spotify, and Apple covers ..."), false);
                    try
                    {
                        await SelectBestCover(cachedResult);
                        try { _storage.SaveCache(_cache); } catch { }
                    }
                    finally { SetBusy(false); }
                }
                // If the row yields no Spotify id, the id parsed from the input is used for
                // package export.
                _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(cachedResult) ?? lookupInput.SpotifyId;
                ShowResult(cachedResult);
                RememberLastSearch(cachedKey);
                SetStatus(L.T("Aus lokalem Cache geladen – " + cachedResult.Links.Count + " Plattformen gefunden.", "Loaded from local cache – " + cachedResult.Links.Count + " platforms found."), false);
                return;
            }
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                SetStatus(L.T("Es ist kein MusicLink API-Key eingerichtet.", "No MusicLink API key is configured."), true);
                OpenSettings(true);
                if (string.IsNullOrWhiteSpace(_apiKey)) return;
            }
            SetBusy(true);
            SetStatus(forceRefresh ? L.T("MusicLink wird neu abgefragt ...", "Refreshing from MusicLink ...") : L.T("Track wird gesucht ...", "Searching for track ..."), false);
            try
            {
                // The blocking MusicLink call runs off the UI thread. Its API and protocol
                // exceptions are turned into status messages by the catch blocks below.
                var result = await Task.Factory.StartNew(() => _client.Lookup(lookupInput, _apiKey));
                SetStatus(L.T("MusicLink-, Spotify- und Apple-Cover werden verglichen ...", "Comparing MusicLink, Spotify, and Apple covers ..."), false);
                await SelectBestCover(result);
                SetStatus(L.T("Ergebnisse werden verarbeitet ...", "Processing results ..."), false);
                TrackResult old = null;
                var replacingCache = forceRefresh && _cache.TryGetValue(cachedKey, out old) && old != null;
                if (replacingCache)
                {
                    // The review dialog shows the computed link changes. Cancelling keeps and
                    // redraws the old row and leaves the cache file untouched.
                    var changes = LinkChangeSet.Compare(old, result);
                    using var changeForm = new LinkChangeForm(old, result, changes, false);
                    if (changeForm.ShowDialog(this) != DialogResult.OK)
                    {
                        _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(old);
                        ShowResult(old);
                        SetStatus(L.T("Alte Cache-Daten beibehalten.", "Kept the old cached data."), false);
                        return;
                    }
                }
                // The row is placed in the live cache before saving because SaveCache writes that
                // same dictionary. If a replacement fails to save, the old object is put back. A
                // new row that fails to save stays in memory for this session only.
                _cache[cachedKey] = result;
                bool savedCache = true;
                try { _storage.SaveCache(_cache); }
                catch (Exception)
                {
                    if (replacingCache)
                    {
                        _cache[cachedKey] = old;
                        _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(old);
                        ShowResult(old);
                        SetStatus(L.T("Aktualisierung nicht gespeichert; alte Cache-Daten bleiben erhalten.", "Refresh could not be saved; old cached data remains."), true);
                        return;
                    }
                    savedCache = false;
                }
                _currentSpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(result) ?? lookupInput.SpotifyId;
                ShowResult(result);
                // The history button is enabled right away because the cache now holds this row.
                RememberLastSearch(cachedKey); _historyButton.Enabled = true;
                var message = savedCache ? L.T("Fertig – " + result.Links.Count + " Plattformen gefunden.", "Done – " + result.Links.Count + " platforms found.") : L.T("Ergebnis gefunden; Cache konnte neben der EXE nicht gespeichert werden.", "Result found; cache could not be saved next to the EXE.");
                SetStatus(message, !savedCache);
            }
            catch (MusicLinkApiException ex) { SetStatus(ex.Message, true); }
            catch (MusicLinkProtocolException ex) { SetStatus(ex.Message, true); }
            catch (Exception) { SetStatus(L.T("Unerwarteter Fehler bei der Verarbeitung. Bitte erneut versuchen.", "Unexpected processing error. Please try again."), true); }
            finally { SetBusy(false); }
        }

        private void ShowResult(TrackResult result)
        {
            // _currentResult is set first so a rebuild or mode switch can redisplay it. Layout is
            // suspended while all cards are recreated.
            _currentResult = result;
            _results.SuspendLayout();
            Theme.ClearControls(_results);
            var header = new Panel { Width = GetResultCardWidth(), Height = 190, BackColor = Theme.Background, Margin = new Padding(0, 0, 0, 10) };
            var cover = new PictureBox { Location = new Point(0, 3), Size = new Size(140, 140), BackColor = Theme.Panel, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            header.Controls.Add(cover);
            // The cover loads asynchronously and fills the picture box later. Without a URL, a
            // placeholder label goes inside the box.
            if (!string.IsNullOrWhiteSpace(result.CoverUrl)) LoadCoverImage(cover, result.CoverUrl);
            else cover.Controls.Add(new Label { Text = L.T("Kein Cover", "No cover"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(35, 60) });

            header.Controls.Add(new Label { Text = result.Title, Font = new Font("Segoe UI Semibold", 16), ForeColor = Theme.Text, AutoEllipsis = true, Location = new Point(160, 3), Size = new Size(Math.Max(220, header.Width - 160), 30), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            header.Controls.Add(new Label { Text = result.Artist, Font = new Font("Segoe UI", 11), ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(161, 37), Size = new Size(Math.Max(220, header.Width - 161), 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            if (!string.IsNullOrWhiteSpace(result.Isrc))
            {
                header.Controls.Add(new Label { Text = "ISRC: " + result.Isrc, Font = new Font("Segoe UI", 9), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(161, 66) });
            }
            var save = Theme.Button(L.T("TRACK-PAKET SPEICHERN", "SAVE TRACK PACKAGE"), 190); save.Location = new Point(160, 104); save.Click += delegate { SaveTrackPackage(result); };
            header.Controls.Add(save);
            // The button is disabled for the duration of the save to block a second click.
            // Afterwards its state follows the result shown at that moment, which may have changed
            // while the dialogs were open.
            var saveCover = Theme.SecondaryButton(L.T("COVER SPEICHERN", "SAVE COVER"), 150); saveCover.Location = new Point(header.Width - saveCover.Width, 104); saveCover.Anchor = AnchorStyles.Top | AnchorStyles.Right; saveCover.Enabled = !string.IsNullOrWhiteSpace(result.CoverUrl); saveCover.Click += async delegate { saveCover.Enabled = false; try { await SaveCover(result); } finally { saveCover.Enabled = !string.IsNullOrWhiteSpace(_currentResult == null ? null : _currentResult.CoverUrl); } };
            header.Controls.Add(saveCover);
            // The link check dialog gets this result object as captured here, not whatever is on
            // screen when it is clicked.
            var check = Theme.SecondaryButton(L.T("LINKS PRÜFEN", "CHECK LINKS"), 190); check.Location = new Point(160, 145); check.Click += delegate { using (var dialog = new LinkCheckForm(result, true, false)) dialog.ShowDialog(this); };
            header.Controls.Add(check); _results.Controls.Add(header);

            // Cards are ordered by the platform order from PlatformNames, with ties broken by the
            // platform key.
            foreach (var link in result.Links.OrderBy(k => PlatformNames.Order(k.Key)).ThenBy(k => k.Key)) _results.Controls.Add(CreateLinkCard(link.Key, link.Value));
            ResizeResultCards();
            _results.ResumeLayout();
            // Scrolls back to the header so a new result starts at the top.
            _results.ScrollControlIntoView(header);
        }

        private void ShowAlbumResult(AlbumResult album)
        {
            // Album counterpart of ShowResult. Null title and artist show as empty text, and a
            // missing UPC shows as a dash.
            _currentAlbum = album;
            _results.SuspendLayout(); Theme.ClearControls(_results);
            var header = new Panel { Width = GetResultCardWidth(), Height = 190, BackColor = ModeBackground(), Margin = new Padding(0, 0, 0, 10) };
            var cover = new PictureBox { Location = new Point(0, 3), Size = new Size(140, 140), BackColor = Theme.Panel, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            header.Controls.Add(cover);
            if (!string.IsNullOrWhiteSpace(album.CoverUrl)) LoadCoverImage(cover, album.CoverUrl);
            else cover.Controls.Add(new Label { Text = L.T("Kein Cover", "No cover"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(35, 60) });
            header.Controls.Add(new Label { Text = album.Title ?? string.Empty, Font = new Font("Segoe UI Semibold", 16), ForeColor = Theme.Text, AutoEllipsis = true, Location = new Point(160, 3), Size = new Size(Math.Max(220, header.Width - 160), 30), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            header.Controls.Add(new Label { Text = album.Artist ?? string.Empty, Font = new Font("Segoe UI", 11), ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(161, 37), Size = new Size(Math.Max(220, header.Width - 161), 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            header.Controls.Add(new Label { Text = "UPC: " + (album.Upc ?? "–"), Font = new Font("Segoe UI", 9), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(161, 66) });
            var save = Theme.Button(L.T("ALBUM-PAKET SPEICHERN", "SAVE ALBUM PACKAGE"), 190); save.Location = new Point(160, 104); save.Click += delegate { SaveAlbumPackage(album); };
            header.Controls.Add(save);
            // Re-enabling follows _currentAlbum, not the captured album, for the same reason as
            // the track cover button.
            var saveCover = Theme.SecondaryButton(L.T("COVER SPEICHERN", "SAVE COVER"), 150); saveCover.Location = new Point(header.Width - saveCover.Width, 104); saveCover.Anchor = AnchorStyles.Top | AnchorStyles.Right; saveCover.Enabled = !string.IsNullOrWhiteSpace(album.CoverUrl); saveCover.Click += async delegate { saveCover.Enabled = false; try { await SaveAlbumCover(album); } finally { saveCover.Enabled = !string.IsNullOrWhiteSpace(_currentAlbum == null ? null : _currentAlbum.CoverUrl); } };
            header.Controls.Add(saveCover);
            // The album is converted to a track-shaped result for the shared link check dialog.
            // The third argument is true for albums.
            var check = Theme.SecondaryButton(L.T("LINKS PRÜFEN", "CHECK LINKS"), 190); check.Location = new Point(160, 145); check.Click += delegate { using (var dialog = new LinkCheckForm(album.AsTrackResult(), true, true)) dialog.ShowDialog(this); };
            header.Controls.Add(check); _results.Controls.Add(header);
            foreach (var link in album.Links.OrderBy(k => PlatformNames.Order(k.Key)).ThenBy(k => k.Key)) _results.Controls.Add(CreateLinkCard(link.Key, link.Value));
            ResizeResultCards(); _results.ResumeLayout(); _results.ScrollControlIntoView(header);
        }

        private void SaveAlbumPackage(AlbumResult album)
        {
            using var dialog = new SaveFileDialog { Title = L.T("Album-Paket speichern", "Save album package"), Filter = L.T("JSON Album-Paket (*.json)|*.json|Textdatei (*.txt)|*.txt", "JSON album package (*.json)|*.json|Text file (*.txt)|*.txt"), FileName = AlbumPackageExporter.SafeFileName(album), DefaultExt = "json", AddExtension = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The second filter entry selects plain text. ChangeExtension forces the extension to
            // match the chosen format, and the file is written as UTF-8 without a byte order mark.
            try { var text = dialog.FilterIndex == 2; File.WriteAllText(Path.ChangeExtension(dialog.FileName, text ? ".txt" : ".json"), text ? AlbumPackageExporter.BuildText(album) : AlbumPackageExporter.BuildJson(album), new UTF8Encoding(false)); SetStatus(L.T("Album-Paket gespeichert.", "Album package saved."), false); }
            catch (Exception) { SetStatus(L.T("Album-Paket konnte nicht gespeichert werden.", "Could not save album package."), true); }
        }

        private async Task SaveAlbumCover(AlbumResult album)
        {
            if (album == null || string.IsNullOrWhiteSpace(album.CoverUrl)) return;
            // Null entries are dropped. With no stored options, the current cover is downloaded
            // once to measure it, and that single option is offered.
            var options = album.CoverOptions == null ? new List<CoverImageOption>() : album.CoverOptions.Where(option => option != null).ToList();
            if (options.Count == 0)
            {
                try
                {
                    using (var preview = await Task.Factory.StartNew(() => DownloadImage(album.CoverUrl)))
                    {
                        options.Add(new CoverImageOption { Source = SourceForCoverUrl(album.CoverUrl), Url = album.CoverUrl, Width = preview.Width, Height = preview.Height });
                    }
                }
                catch (Exception) { SetStatus(L.T("Coverbild konnte nicht geladen werden.", "Could not load cover image."), true); return; }
            }
            using var sizeDialog = new CoverSaveSizeDialog(options);
            if (sizeDialog.ShowDialog(this) != DialogResult.OK || sizeDialog.SelectedOption == null) return;
            var selected = sizeDialog.SelectedOption;
            using var dialog = new SaveFileDialog { Title = L.T("Album-Cover speichern", "Save album cover"), Filter = L.T("JPEG-Bild (*.jpg)|*.jpg|Alle Dateien (*.*)|*.*", "JPEG image (*.jpg)|*.jpg|All files (*.*)|*.*"), FileName = Path.GetFileNameWithoutExtension(AlbumPackageExporter.SafeFileName(album)) + "_Cover_" + selected.Width + "x" + selected.Height + ".jpg", DefaultExt = "jpg", AddExtension = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The selected URL is downloaded again and always saved as JPEG, whatever extension
            // the chosen file name has.
            try { await Task.Factory.StartNew(() => { using (var image = DownloadImage(selected.Url)) image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Jpeg); }); SetStatus(L.T("Album-Cover gespeichert.", "Album cover saved."), false); }
            catch (Exception) { SetStatus(L.T("Album-Cover konnte nicht gespeichert werden.", "Could not save album cover."), true); }
        }
        /// <summary>
        /// Fire-and-forget loader. If the picture box was disposed before the download finished,
        /// for example because results were rebuilt, the image is disposed at once. Otherwise it is
        /// disposed together with the box. Download errors leave the box empty.
        /// </summary>
        private async void LoadCoverImage(PictureBox target, string url)
        {
            try
            {
                var image = await Task.Factory.StartNew(() => DownloadImage(url));
                if (target.IsDisposed) image.Dispose(); else { target.Image = image; target.Disposed += delegate { image.Dispose(); }; }
            }
            catch { }
        }

        private static Image DownloadImage(string url)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "PririNia/3.0.0";
                var data = client.DownloadData(url);
                using (var stream = new MemoryStream(data))
                using (var image = Image.FromStream(stream))
                {
                    // Image.FromStream needs its stream to stay open, so the image is copied into
                    // a new Bitmap that is independent of the stream and can be returned after the
                    // using blocks close.
                    return new Bitmap(image);
                }
            }
        }

        private async Task SelectBestCover(TrackResult track)
        {
            if (track == null)
            {
                return;
            }

            // The Spotify and Apple candidate lookups run in parallel, and both must finish before
            // availability is checked.
            var spotifyTask = Task.Factory.StartNew(delegate { return _spotifyOEmbed.TryGetCoverUrl(track); });
            var appleTask = Task.Factory.StartNew(delegate { return _appleArtwork.TryGetLargestCoverUrl(track); });
            await Task.WhenAll(spotifyTask, appleTask);

            var musicLinkOrCachedCover = track.CoverUrl;
            var available = await Task.Factory.StartNew(delegate { return _coverSelector.FindAvailable(
                new CoverImageCandidate(SourceForCoverUrl(musicLinkOrCachedCover), musicLinkOrCachedCover),
                new CoverImageCandidate("Spotify", spotifyTask.Result),
                new CoverImageCandidate("Apple Music", appleTask.Result)); });
            // Apple's option is found by URL, ignoring case, among the available ones. If Apple's
            // candidate was not available, no smaller variants are added.
            var apple = available.FirstOrDefault(option => string.Equals(option.Url, appleTask.Result, StringComparison.OrdinalIgnoreCase));
            if (apple != null)
            {
                // Offer smaller Apple variants below the available size. Never
                // duplicate a size already reported as available.
                foreach (var size in new[] { 1200, 600, 300 })
                {
                    if (size >= Math.Max(apple.Width, apple.Height) ||
                        available.Any(option => option.Width == size && option.Height == size))
                    {
                        continue;
                    }
                    var variant = AppleArtworkClient.BuildSizeUrl(apple.Url, size);
                    if (!string.IsNullOrWhiteSpace(variant) &&
                        !string.Equals(variant, apple.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        available.Add(new CoverImageOption { Source = "Apple Music", Url = variant, Width = size, Height = size });
                    }
                }
            }
            // Same selection rule as for albums, but version 2 marks track rows. Search treats
            // anything lower as needing this step again.
            track.CoverOptions = available.OrderByDescending(option => option.PixelCount).ToList();
            var selectedOption = track.CoverOptions.FirstOrDefault();
            track.CoverUrl = selectedOption == null ? musicLinkOrCachedCover : selectedOption.Url;
            track.CoverSelectionVersion = 2;
        }

        private static string SourceForCoverUrl(string url)
        {
            Uri uri;
            // The label is guessed from the host name alone. Unparseable or relative URLs and
            // unknown hosts are labelled MusicLink. A host such as "i.scdn.co" is labelled
            // Spotify.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return "MusicLink";
            }
            var host = uri.Host.ToLowerInvariant();
            if (host.Contains("spotifycdn") || host.Contains("scdn.co"))
            {
                return "Spotify";
            }
            if (host.Contains("mzstatic.com"))
            {
                return "Apple Music";
            }
            return "MusicLink";
        }

        private void SaveTrackPackage(TrackResult result)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = L.T("Allador Track-Paket speichern", "Save Allador track package");
                dialog.Filter = L.T("JSON Track-Paket (*.json)|*.json|Textdatei (*.txt)|*.txt", "JSON track package (*.json)|*.json|Text file (*.txt)|*.txt");
                dialog.FileName = TrackPackageExporter.SafeFileName(result);
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // The second filter entry means text. The extension is forced to match the
                    // chosen format, and the current Spotify id goes into the package content.
                    bool textFormat = dialog.FilterIndex == 2;
                    string path = Path.ChangeExtension(dialog.FileName, textFormat ? ".txt" : ".json");
                    string content = textFormat
                        ? TrackPackageExporter.BuildText(result, _currentSpotifyId)
                        : TrackPackageExporter.BuildJson(result, _currentSpotifyId);
                    File.WriteAllText(path, content, new UTF8Encoding(false));
                    // A JSON package without an ISRC is still written, but the status reports it
                    // as an error because it cannot be imported by the generator named in the
                    // message.
                    if (!textFormat && string.IsNullOrWhiteSpace(result.Isrc))
                    {
                        SetStatus(L.T("Track-JSON gespeichert; ohne ISRC kann der WordPress-Generator sie nicht importieren.", "Track JSON saved; without an ISRC the WordPress generator cannot import it."), true);
                    }
                    else
                    {
                        SetStatus(textFormat
                            ? L.T("Track-Paket als TXT erfolgreich gespeichert.", "Track package saved successfully as TXT.")
                            : L.T("Track-Paket als JSON erfolgreich gespeichert.", "Track package saved successfully as JSON."), false);
                    }
                }
                catch (Exception)
                {
                    SetStatus(L.T("Track-Paket konnte nicht gespeichert werden.", "The track package could not be saved."), true);
                }
            }
        }

        private async Task SaveCover(TrackResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.CoverUrl)) return;
            // Same flow as SaveAlbumCover, with a status message at each step, including
            // cancellation and a missing size choice.
            var options = result.CoverOptions != null ? result.CoverOptions.Where(option => option != null).ToList() : new List<CoverImageOption>();
            if (options.Count == 0)
            {
                SetStatus(L.T("Coverbild wird geprüft ...", "Checking cover image ..."), false);
                try
                {
                    using (var preview = await Task.Factory.StartNew(() => DownloadImage(result.CoverUrl)))
                    {
                        options.Add(new CoverImageOption { Source = SourceForCoverUrl(result.CoverUrl), Url = result.CoverUrl, Width = preview.Width, Height = preview.Height });
                    }
                }
                catch (Exception) { SetStatus(L.T("Coverbild konnte nicht geladen werden.", "The cover image could not be loaded."), true); return; }
            }
            using (var sizeDialog = new CoverSaveSizeDialog(options))
            {
                if (sizeDialog.ShowDialog(this) != DialogResult.OK) { SetStatus(L.T("Speichern abgebrochen.", "Save cancelled."), false); return; }
                var selected = sizeDialog.SelectedOption;
                if (selected == null) { SetStatus(L.T("Keine Covergröße ausgewählt.", "No cover size selected."), true); return; }
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = L.T("Coverbild speichern", "Save cover image");
                    dialog.Filter = L.T("JPEG-Bild (*.jpg)|*.jpg|Alle Dateien (*.*)|*.*", "JPEG image (*.jpg)|*.jpg|All files (*.*)|*.*");
                    dialog.FileName = Path.GetFileNameWithoutExtension(TrackPackageExporter.SafeFileName(result)) + "_Cover_" + selected.Width + "x" + selected.Height + ".jpg";
                    dialog.DefaultExt = "jpg";
                    dialog.AddExtension = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) { SetStatus(L.T("Speichern abgebrochen.", "Save cancelled."), false); return; }
                    SetStatus(L.T("Coverbild wird gespeichert ...", "Saving cover image ..."), false);
                    try
                    {
                        await Task.Factory.StartNew(delegate
                        {
                            // The download and JPEG encoding both run on the background task. Any
                            // failure, including a write error, ends in the error status.
                            using (var image = DownloadImage(selected.Url)) image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        });
                        SetStatus(L.T("Coverbild erfolgreich als " + selected.Width + " × " + selected.Height + " px gespeichert.", "Cover image saved successfully at " + selected.Width + " × " + selected.Height + " px."), false);
                    }
                    catch (Exception) { SetStatus(L.T("Coverbild konnte nicht gespeichert werden.", "The cover image could not be saved."), true); }
                }
            }
        }

        private Panel CreateLinkCard(string platform, string url)
        {
            // Buttons are placed from the card width and right-anchored: copy at width - 246 and
            // open at width - 126, each 110 px wide. A 600 px card puts copy at 354–464 and open
            // at 474–584, leaving a 10 px gap and a 16 px right margin.
            var width = GetResultCardWidth();
            var card = new Panel { Width = width, Height = 110, BackColor = Theme.Panel, Margin = new Padding(0, 0, 0, 10) };
            var name = new Label { Text = PlatformNames.Display(platform), Font = new Font("Segoe UI Semibold", 11), ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 12) };
            var box = Theme.TextBox(false); box.Text = url; box.ReadOnly = true; box.Location = new Point(16, 39); box.Width = width - 32; box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The URL is kept in Tag, so the shared CopyLink and OpenLink handlers work for every
            // card.
            var copy = Theme.Button(L.T("KOPIEREN", "COPY"), 110); copy.Location = new Point(width - 246, 72); copy.Height = 28; copy.Anchor = AnchorStyles.Top | AnchorStyles.Right; copy.Tag = url; copy.Click += CopyLink;
            var open = Theme.SecondaryButton(L.T("LINK ÖFFNEN", "OPEN LINK"), 110); open.Location = new Point(width - 126, 72); open.Height = 28; open.Anchor = AnchorStyles.Top | AnchorStyles.Right; open.Tag = url; open.Click += OpenLink;
            card.Controls.Add(name); card.Controls.Add(box); card.Controls.Add(copy); card.Controls.Add(open);
            return card;
        }

        private void CopyLink(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            try
            {
                // Clipboard failures go to the status line. On success the button shows a
                // confirmation for 1.4 s.
                Clipboard.SetText((string)button.Tag);
                button.Text = L.T("✓ KOPIERT", "✓ COPIED"); button.BackColor = Theme.AccentDark;
                var timer = new Timer { Interval = 1400 };
                // The timer stops and disposes itself after one tick. The caption is restored only
                // if the button still exists, since the results may have been rebuilt in the
                // meantime.
                timer.Tick += delegate
                {
                    timer.Stop();
                    timer.Dispose();
                    if (!button.IsDisposed)
                    {
                        button.Text = L.T("KOPIEREN", "COPY");
                        button.BackColor = Theme.Accent;
                    }
                };
                timer.Start();
            }
            catch (Exception)
            {
                SetStatus(L.T("Die URL konnte nicht in die Zwischenablage kopiert werden.", "The URL could not be copied to the clipboard."), true);
            }
        }

        private void OpenLink(object sender, EventArgs e)
        {
            var button = sender as Button;
            var url = button == null ? null : button.Tag as string;
            Uri parsed;
            // Only absolute http and https URLs are handed to the shell. Anything else gets the
            // invalid-link status.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
            {
                SetStatus(L.T("Der Plattformlink ist ungültig und konnte nicht geöffnet werden.", "The platform link is invalid and could not be opened."), true);
                return;
            }
            try
            {
                Process.Start(url);
                SetStatus(L.T("Link im Standardbrowser geöffnet.", "Link opened in the default browser."), false);
            }
            catch (Exception)
            {
                // No shell verb or browser may be available; keep the UI
                // responsive and leave the copy control as fallback.
                SetStatus(L.T("Der Link konnte nicht im Standardbrowser geöffnet werden.", "The link could not be opened in the default browser."), true);
            }
        }

        private void ResizeResultCards()
        {
            var width = GetResultCardWidth();
            // Applies to every child of the results panel, the header panel included, so all cards
            // keep the same width after a resize.
            foreach (Control control in _results.Controls) control.Width = width;
        }

        // Reserve the visible client width minus padding and the vertical
        // scroll bar, but keep at least 400 px.
        private int GetResultCardWidth()
        {
            // With a 700 px client width, 56 px of horizontal padding and a 17 px scroll bar this
            // gives 700 - 56 - 17 - 2 = 625. Narrower windows are clamped to 400.
            return Math.Max(400, _results.ClientSize.Width - _results.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
        }

        public bool RunLayoutSelfTest()
        {
            // Builds a fixed in-memory track and, at three window widths, checks that header and
            // search controls stay inside their margins. It also checks that each card's copy and
            // open buttons sit side by side without overlap and that one card exists per link. The
            // first failure returns false.
            var result = new TrackResult { Title = "Layout-Test", Artist = "Allador", Isrc = "DEABC1234567" };
            result.Links["spotify"] = "https://open.spotify.com/track/4iV5W9uYEdYUVa79Axb7Rh";
            result.Links["apple_music"] = "https://music.apple.com/de/album/ein-sehr-langer-testtitel/1234567890?i=1234567891&uo=4&app=music&at=layout-test";
            foreach (var width in new[] { 660, 720, 900 })
            {
                ClientSize = new Size(width, 660);
                PerformLayout(); _results.PerformLayout(); ShowResult(result); Application.DoEvents(); ResizeResultCards(); Application.DoEvents();
                if (_input.Right > _searchPanel.ClientSize.Width - 27 || _batchButton.Right > _searchPanel.ClientSize.Width - 27 || _albumButton.Right > _headerPanel.ClientSize.Width - 27 || _status.Right > _searchPanel.ClientSize.Width - 27 || _attributionLink.Right >= _settingsButton.Left || _settingsButton.Right > _headerPanel.ClientSize.Width - 25 || _languageEnButton.Right > _headerPanel.ClientSize.Width - 25) return false;
                var links = 0;
                foreach (Control card in _results.Controls)
                {
                    Button copy = null, open = null;
                    foreach (Control child in card.Controls)
                    {
                        var button = child as Button;
                        if (button == null) continue;
                        if (button.Left < 0 || button.Right > card.ClientSize.Width) return false;
                        // Buttons are recognised by caption, in either language, so a change to
                        // these captions also has to be made here.
                        if (button.Text == "KOPIEREN" || button.Text == "COPY") copy = button;
                        if (button.Text == "LINK ÖFFNEN" || button.Text == "OPEN LINK") { open = button; links++; }
                    }
                    if (open != null && (copy == null || copy.Top != open.Top || copy.Right >= open.Left || open.Bottom > card.ClientSize.Height)) return false;
                }
                if (links != result.Links.Count) return false;
            }
            return true;
        }

        // Exercises the independent album surface without invoking the network.
        // It verifies the mode reset contract and that an album result cannot
        // silently inherit a previously visible track result.
        public bool RunAlbumModeSelfTest()
        {
            // The track input is captured before switching modes so the test can check that
            // switching back restores it exactly.
            var originalTrackInput = _input.Text;
            var album = new AlbumResult { Title = "Album Layout", Artist = "Allador", Upc = "123456789012" };
            album.Links["spotify"] = "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4";
            album.Links["apple_music"] = "https://music.apple.com/de/album/example/1234567890";
            SwitchMode(true); _input.Text = album.Links["spotify"]; ShowAlbumResult(album);
            foreach (var width in new[] { 660, 720, 900 })
            {
                ClientSize = new Size(width, 660); PerformLayout(); _results.PerformLayout(); ResizeResultCards(); Application.DoEvents();
                // Three controls means the header plus the two link cards. The search panel's
                // album background must also keep a contrast of at least 4.5 against the text and
                // muted colours.
                if (!_albumMode || _albumButton.BackColor.ToArgb() != Theme.Accent.ToArgb() || _input.Right > _searchPanel.ClientSize.Width - 27 || _results.Controls.Count != 3 || ThemePalette.Contrast(_searchPanel.BackColor, Theme.Text) < 4.5 || ThemePalette.Contrast(_searchPanel.BackColor, Theme.Muted) < 4.5) return false;
                foreach (Control card in _results.Controls) foreach (Control child in card.Controls) if (child is Button && (child.Left < 0 || child.Right > card.ClientSize.Width)) return false;
            }
            SwitchMode(false);
            var trackRestored = !_albumMode && _input.Text == originalTrackInput && _trackButton.BackColor.ToArgb() == Theme.Accent.ToArgb();
            // Switching back to album mode must bring back both the album query and the same album
            // object, and the test then leaves the form in track mode.
            SwitchMode(true); var albumRestored = _input.Text == album.Links["spotify"] && ReferenceEquals(_currentAlbum, album);
            SwitchMode(false);
            return trackRestored && albumRestored;
        }

        // Loads the album presentation with stable offline data for screenshots.
        // It intentionally bypasses all network calls and local cache writes.
        public void ShowAlbumPreview()
        {
            // Switching first matters, because SwitchMode loads the album input slot and would
            // otherwise overwrite the text set below. The sample data is shown without touching
            // the caches.
            SwitchMode(true);
            var album = new AlbumResult { Title = "Late Love (Just a Lil' Wedding Song)", Artist = "Allador", Upc = "4068413242154" };
            album.Links["spotify"] = "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4";
            album.Links["apple_music"] = "https://music.apple.com/de/album/late-love/1234567890";
            album.Links["youtube_music"] = "https://music.youtube.com/playlist?list=OLAK5uy_example";
            _input.Text = album.Links["spotify"];
            ShowAlbumResult(album);
        }

        public bool RunLanguageSelfTest()
        {
            var originalLanguage = L.Language;
            var id = "4iV5W9uYEdYUVa79Axb7Rh";
            _input.Text = id;
            // Each language switch rebuilds the whole UI. The checks confirm that captions change
            // and that the typed input survives the rebuild.
            L.SetLanguage("en"); RebuildForTheme();
            var english = _settingsButton.Text.Contains("SETTINGS") && _findButton.Text == "FIND LINKS" && _input.Text == id;
            L.SetLanguage("de"); RebuildForTheme();
            var german = _settingsButton.Text.Contains("EINSTELLUNGEN") && _findButton.Text == "LINKS FINDEN" && _input.Text == id;
            // Confirm the album surface is labelled in both languages.
            SwitchMode(true); _input.Text = "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4"; L.SetLanguage("en"); RebuildForTheme();
            var albumEnglish = _findButton.Text == "FIND ALBUM" && _modeLabel.Text == "ALBUM MODE" && _input.Text == "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4";
            L.SetLanguage("de"); RebuildForTheme();
            var albumGerman = _findButton.Text == "ALBUM FINDEN" && _modeLabel.Text == "ALBUM-MODUS";
            // The original language is restored. A final rebuild is needed only for English,
            // because the last rebuild already used German.
            SwitchMode(false); L.SetLanguage(originalLanguage); if (originalLanguage == "en") RebuildForTheme();
            return english && german && albumEnglish && albumGerman;
        }

        private void SetBusy(bool busy)
        {
            // Disables the search entry points and the input together, and shows the wait cursor
            // while busy.
            _busy = busy; _findButton.Enabled = !busy; _refreshButton.Enabled = !busy; _historyButton.Enabled = !busy && HasHistoryEntries(); _batchButton.Enabled = !busy; _albumButton.Enabled = !busy; _trackButton.Enabled = !busy; _input.Enabled = !busy; UseWaitCursor = busy;
        }

        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            // Errors use the theme's error colour, and everything else uses the muted colour.
            _status.ForeColor = error ? Theme.Error : Theme.Muted;
        }

        private void OpenSettings(bool firstRun)
        {
            using (var settings = new SettingsForm(_storage, _client, _apiKey, firstRun))
            {
                // A session key is accepted on OK, or even after cancelling when the dialog holds
                // one. Pressing OK with a blank key clears _apiKey.
                if (settings.ShowDialog(this) == DialogResult.OK || !string.IsNullOrWhiteSpace(settings.SessionApiKey))
                {
                    _apiKey = settings.SessionApiKey;
                    if (!string.IsNullOrWhiteSpace(_apiKey))
                    {
                        SetStatus(L.T("API-Key eingerichtet.", "API key configured."), false);
                    }
                }
                if (settings.ThemeChanged)
                {
                    // A clone of the selected theme is installed, and the whole UI is rebuilt so
                    // every control picks up the new colours.
                    Theme.Current = settings.SelectedTheme.Clone();
                    RebuildForTheme();
                }
            }
        }

        private void RebuildForTheme()
        {
            // The input text and both current results are captured before the controls are
            // cleared, then restored into the new controls. Only the active mode's result is
            // redrawn, and the status line is reset to a summary for that result.
            var input = _input == null ? string.Empty : _input.Text;
            if (_albumMode) _albumInput = input; else _trackInput = input;
            var result = _currentResult; var album = _currentAlbum;
            SuspendLayout(); Theme.ClearControls(this); BuildUi(false);
            _input.Text = input;
            if (_albumMode && album != null) ShowAlbumResult(album);
            if (!_albumMode && result != null) ShowResult(result);
            var count = _albumMode ? (album == null ? 0 : album.Links.Count) : (result == null ? 0 : result.Links.Count);
            SetStatus(count == 0 ? L.T("Bereit.", "Ready.") : L.T("Ergebnis angezeigt – " + count + " Plattformen.", "Showing result – " + count + " platforms."), false);
            ResumeLayout(true);
        }

    }
}
