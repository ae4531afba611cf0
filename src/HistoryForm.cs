/*
 * Shows a dialog that lists cached lookups, either tracks or albums depending on which constructor
 * ran, and passes the user's choice back through properties and DialogResult. The constructor
 * builds the controls and then calls Populate. Populate rebuilds the list from the shared cache
 * dictionary, keeps only rows that match the search text, orders them newest first and restores
 * each row's check from _checkedKeys. Check clicks, filter edits and selection changes update
 * _checkedKeys and UpdateButtons, which enables buttons from the current selection and the checked
 * set. Load and both refresh actions only record keys and an action and then close with OK; delete
 * and clear change the shared dictionary in place, save it, and put the old contents back if
 * saving throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElvoNo
{
    /// <summary>
    /// Track mode and album mode share every control and differ only in which cache fields are set,
    /// so each branch below is chosen by IsAlbum.
    /// </summary>
    public sealed class HistoryForm : Form
    {
        /// <summary>
        /// Writes the track cache and is used only in track mode; it stays null when the album
        /// constructor ran.
        /// </summary>
        private readonly PortableStorage _storage;
        /// <summary>
        /// The caller's dictionary, or a new empty one when null is passed. Delete and clear change
        /// it in place, so the caller's reference sees the removals. It is null in album mode.
        /// </summary>
        private readonly Dictionary<string, TrackResult> _cache;
        /// <summary>
        /// Only the album constructor sets this. IsAlbum tests it, so it decides every
        /// album-versus-track branch.
        /// </summary>
        private readonly Dictionary<string, AlbumResult> _albumCache;
        /// <summary>
        /// Saves _albumCache after a delete or clear; it is null in track mode.
        /// </summary>
        private readonly AlbumCacheStore _albumStore;
        private TextBox _filter;
        // The checked set is kept separately so that checks survive filter
        // changes and repopulation of the list.
        private readonly HashSet<string> _checkedKeys = new HashSet<string>(StringComparer.Ordinal);
        private ListView _list;
        private Panel _listHost;
        private Button _load;
        private Button _refresh;
        private Button _delete;
        private Button _clear;
        private Button _close;
        private Button _checkAll;
        private Button _uncheckAll;
        private Button _refreshChecked;
        private Label _count;
        /// <summary>
        /// True while Populate rebuilds rows. It makes the ItemChecked handler ignore events and
        /// stops UpdateButtons from writing a half-built count.
        /// </summary>
        private bool _populating;

        /// <summary>
        /// Album mode depends only on whether _albumCache was set, which happens only in the album
        /// constructor.
        /// </summary>
        private bool IsAlbum
        {
            get
            {
                return _albumCache != null;
            }
        }

        /// <summary>
        /// Choose sets this to the selected row's key. It stays null when the dialog closes through
        /// Close, a declined prompt or a checked refresh.
        /// </summary>
        public string SelectedCacheKey { get; private set; }
        /// <summary>
        /// Returns the same value as SelectedCacheKey under an album-specific name.
        /// </summary>
        public string SelectedAlbumKey
        {
            get { return SelectedCacheKey; }
        }

        /// <summary>
        /// ConfirmCheckedRefresh sets this before its prompt, so it keeps its value even if the
        /// user answers No.
        /// </summary>
        public string[] SelectedCacheKeys { get; private set; }
        /// <summary>
        /// Holds the action that ended the dialog; it is meaningful only when DialogResult is OK.
        /// </summary>
        public HistoryAction SelectedAction { get; private set; }

        /// <summary>
        /// Track-mode constructor. BuildUi has to run before Populate, because Populate returns at
        /// once while _list is null.
        /// </summary>
        public HistoryForm(PortableStorage storage, Dictionary<string, TrackResult> cache)
        {
            _storage = storage;
            _cache = cache ?? new Dictionary<string, TrackResult>();
            Text = L.T("Verlauf – Universal Track Link Finder (by Allador)",
                       "History – Universal Track Link Finder (by Allador)");
            ClientSize = new Size(860, 570);
            MinimumSize = new Size(860, 480);
            Theme.Apply(this);
            BuildUi();
            Populate();
        }

        /// <summary>
        /// Album-mode constructor. It leaves _storage and _cache null, so track-only branches such
        /// as the selection self-test must not be reached in this mode.
        /// </summary>
        public HistoryForm(AlbumCacheStore store,
                           Dictionary<string, AlbumResult> cache)
        {
            _albumStore = store;
            _albumCache = cache ?? new Dictionary<string, AlbumResult>();
            Text = L.T("Album-Verlauf – Universal Track Link Finder (by Allador)",
                       "Album history – Universal Track Link Finder (by Allador)");
            ClientSize = new Size(860, 570);
            MinimumSize = new Size(860, 480);
            Theme.Apply(this);
            BuildUi();
            Populate();
        }

        /// <summary>
        /// Builds the header, filter bar, list host and action bar, and wires every event to the
        /// methods below.
        /// </summary>
        private void BuildUi()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 88,
                BackColor = Theme.Header
            };
            header.Controls.Add(new Label
            {
                Text = IsAlbum
                    ? L.T("ALBUM-VERLAUF", "ALBUM HISTORY")
                    : L.T("TRACK-VERLAUF", "TRACK HISTORY"),
                ForeColor = Theme.Accent,
                Font = new Font("Segoe UI Semibold", 16.0f),
                AutoSize = true,
                Location = new Point(24, 15)
            });
            header.Controls.Add(new Label
            {
                Text = IsAlbum
                    ? L.T("Alben einzeln laden oder per Häkchen gesammelt aktualisieren",
                          "Load an album or check several to refresh them together")
                    : L.T("Tracks einzeln laden oder per Häkchen gesammelt aktualisieren",
                          "Load a track or check several to refresh them together"),
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10.0f),
                AutoSize = true,
                Location = new Point(26, 51)
            });

            var filterPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = Theme.Background
            };
            filterPanel.Controls.Add(new Label
            {
                Text = L.T("Verlauf durchsuchen", "Search history"),
                ForeColor = Theme.Muted,
                AutoSize = true,
                Location = new Point(24, 10)
            });
            _filter = Theme.TextBox(false);
            _filter.Location = new Point(24, 32);
            _filter.Size = new Size(600, 27);
            _filter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Each text change rebuilds the whole list. Checks survive because they live in
            // _checkedKeys and not in the rows.
            _filter.TextChanged += delegate { Populate(); };
            _count = new Label
            {
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(650, 32),
                Size = new Size(180, 25),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            filterPanel.Controls.Add(_filter);
            filterPanel.Controls.Add(_count);
            // Keeps the filter box at least 250 px wide and pins the counter near the right edge.
            // For example, a client width of 860 gives a filter width of 600 and a counter left of
            // 655.
            filterPanel.SizeChanged += delegate
            {
                _filter.Width = Math.Max(250, filterPanel.ClientSize.Width - 260);
                _count.Left = filterPanel.ClientSize.Width - 205;
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                CheckBoxes = true,
                HideSelection = false,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Panel,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 9.5f)
            };
            // This untitled first column only holds the checkbox. ResizeColumns and the self-tests
            // assume exactly six columns in this order.
            _list.Columns.Add(string.Empty, 40);
            _list.Columns.Add(L.T("Datum", "Date"), 135);
            _list.Columns.Add(L.T("Titel", "Title"), 220);
            _list.Columns.Add("Artist", 150);
            _list.Columns.Add(IsAlbum ? "UPC" : "ISRC", 120);
            _list.Columns.Add(L.T("Links", "Links"), 65);
            _list.SelectedIndexChanged += delegate { UpdateButtons(); };
            // Copies user check changes into _checkedKeys, using the row's Tag as the key. Rows
            // without a string Tag are ignored.
            _list.ItemChecked += delegate(object sender, ItemCheckedEventArgs e)
            {
                if (_populating) return;
                string key = e.Item.Tag as string;
                if (key == null) return;
                if (e.Item.Checked) _checkedKeys.Add(key);
                else _checkedKeys.Remove(key);
                UpdateButtons();
            };
            // Double-click and Enter both load the selected entry from cache. Choose does nothing
            // when no single row is selected.
            _list.DoubleClick += delegate
            {
                Choose(HistoryAction.LoadFromCache);
            };
            _list.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Marks the key press as handled so the list does not also act on Enter.
                    e.SuppressKeyPress = true;
                    Choose(HistoryAction.LoadFromCache);
                }
            };
            _list.SizeChanged += delegate { ResizeColumns(); };

            // The padding insets the list by 24 px on the left and right, which RunHistorySelfTest
            // checks.
            _listHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                Padding = new Padding(24, 0, 24, 10)
            };
            _listHost.Controls.Add(_list);

            var actions = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 131,
                BackColor = Theme.Background
            };

            _load = Theme.Button(L.T("AUS CACHE LADEN", "LOAD FROM CACHE"), 155);
            _load.Location = new Point(24, 15);
            _load.Click += delegate { Choose(HistoryAction.LoadFromCache); };

            _refresh = Theme.Button(L.T("ÜBER API AKTUALISIEREN", "REFRESH VIA API"), 190);
            _refresh.Location = new Point(189, 15);
            _refresh.Click += delegate { ConfirmRefresh(); };

            _delete = Theme.SecondaryButton(L.T("EINTRAG LÖSCHEN", "DELETE ENTRY"), 145);
            _delete.Location = new Point(389, 15);
            _delete.Click += delegate { DeleteSelected(); };

            _clear = Theme.SecondaryButton(L.T("VERLAUF LEEREN", "CLEAR HISTORY"), 145);
            _clear.Location = new Point(544, 15);
            _clear.Click += delegate { ClearHistory(); };

            _close = Theme.SecondaryButton(L.T("SCHLIESSEN", "CLOSE"), 125);
            // Its real horizontal position comes from the actions SizeChanged handler, which keeps
            // it 24 px from the right edge.
            _close.Location = new Point(0, 15);
            _close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _close.Click += delegate { Close(); };

            _checkAll = Theme.SecondaryButton(L.T("ALLE ANHAKEN", "CHECK ALL"), 145);
            _checkAll.Location = new Point(24, 61);
            _checkAll.Click += delegate { CheckAll(); };

            _uncheckAll = Theme.SecondaryButton(L.T("AUSWAHL AUFHEBEN", "CLEAR CHECKS"), 170);
            _uncheckAll.Location = new Point(179, 61);
            _uncheckAll.Click += delegate { UncheckAll(); };

            _refreshChecked = Theme.Button(
                L.T("ANGEHAKTE AKTUALISIEREN", "REFRESH CHECKED"), 230);
            _refreshChecked.Location = new Point(359, 61);
            _refreshChecked.Click += delegate { ConfirmCheckedRefresh(); };

            actions.Controls.AddRange(new Control[] {
                _load, _refresh, _delete, _clear, _close,
                _checkAll, _uncheckAll, _refreshChecked
            });
            actions.SizeChanged += delegate
            {
                _close.Left = actions.ClientSize.Width - _close.Width - 24;
            };

            // Docking is applied in reverse order of addition. So the header, added last, takes
            // the top first, the filter bar sits under it, the actions take the bottom, and the
            // list host fills what remains.
            Controls.Add(_listHost);
            Controls.Add(actions);
            Controls.Add(filterPanel);
            Controls.Add(header);
            // Sets the first enabled states. No row is selected yet, so the single-row buttons
            // start disabled until Populate selects one.
            UpdateButtons();
        }

        /// <summary>
        /// Lists only entries that have at least one link, newest first by parsed cache time;
        /// AddRow then drops rows that do not match the trimmed filter. An entry with a missing or
        /// unreadable time becomes DateTime.MinValue and therefore sorts last.
        /// </summary>
        private void Populate()
        {
            // Guards the calls that can arrive before BuildUi has created the list.
            if (_list == null)
                return;

            string query = (_filter == null
                ? string.Empty
                : _filter.Text).Trim();
            // ItemChecked fires while rows are rebuilt; _populating keeps
            // those events from changing _checkedKeys.
            _populating = true;
            // Batches the clear and the re-adds into one redraw; EndUpdate further down must
            // always follow.
            _list.BeginUpdate();
            _list.Items.Clear();
            if (IsAlbum)
            {
                foreach (var entry in _albumCache
                    .Where(entry => IsValid(entry.Value))
                    .OrderByDescending(entry => ParseTime(entry.Value.CachedUtc)))
                {
                    AddRow(entry.Key, entry.Value.Title, entry.Value.Artist,
                        entry.Value.Upc, entry.Value.CachedUtc,
                        entry.Value.Links.Count, query);
                }
            }
            else
            {
                // CacheTime guards against null, but IsValid has already removed null tracks, so
                // here it sorts the same way ParseTime would.
                foreach (var entry in _cache
                    .Where(entry => IsValid(entry.Value))
                    .OrderByDescending(entry => CacheTime(entry.Value)))
                {
                    TrackResult track = entry.Value;
                    AddRow(entry.Key, track.Title, track.Artist, track.Isrc,
                        track.CachedUtc, track.Links.Count, query);
                }
            }
            _list.EndUpdate();
            _populating = false;

            // The count covers visible rows but all checked keys, hidden ones included. For
            // example, a filter that shows 1 of 5 rows while all 5 are checked reads "1 shown · 5
            // checked".
            _count.Text = _list.Items.Count +
                L.T(" sichtbar · ", " shown · ") + _checkedKeys.Count +
                L.T(" angehakt", " checked");
            // Selecting the first row means the load, refresh and delete buttons are enabled
            // whenever any row is visible. The selection returns to the top after every rebuild.
            if (_list.Items.Count > 0)
                _list.Items[0].Selected = true;
            ResizeColumns();
            UpdateButtons();
        }

        /// <summary>
        /// Matches the query case-insensitively against key, title, artist and code joined by
        /// spaces. A query can therefore span two neighbouring fields, and null fields join as
        /// empty text.
        /// </summary>
        private void AddRow(string key, string title, string artist,
                            string code, string cachedUtc, int count,
                            string query)
        {
            string searchable = key + " " + title + " " + artist + " " + code;

            if (query.Length > 0 &&
                searchable.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return;
            }

            // A missing or unreadable time comes back as MinValue and is shown as unknown; any
            // other time is converted to local time for display.
            DateTime cached = ParseTime(cachedUtc);
            var item = new ListViewItem(string.Empty);
            item.SubItems.Add(cached == DateTime.MinValue
                ? L.T("Unbekannt", "Unknown")
                : cached.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            item.SubItems.Add(title ?? L.T("Unbekannter Titel", "Unknown title"));
            item.SubItems.Add(artist ?? L.T("Unbekannt", "Unknown"));
            item.SubItems.Add(code ?? string.Empty);
            item.SubItems.Add(count.ToString());
            item.Tag = key;
            // Restores the check from _checkedKeys. Any ItemChecked event raised here is ignored
            // because Populate has set _populating.
            item.Checked = _checkedKeys.Contains(key);
            _list.Items.Add(item);
        }

        /// <summary>
        /// An entry counts as valid only when it has at least one link. Invalid entries are never
        /// listed, checked, counted or sent for refresh.
        /// </summary>
        private static bool IsValid(TrackResult track)
        {
            return track != null && track.Links != null && track.Links.Count > 0;
        }

        private static bool IsValid(AlbumResult album)
        {
            return album != null && album.Links != null && album.Links.Count > 0;
        }

        private static DateTime CacheTime(TrackResult track)
        {
            return track == null
                ? DateTime.MinValue
                : ParseTime(track.CachedUtc);
        }

        /// <summary>
        /// Returns DateTime.MinValue for null, blank or unreadable text. RoundtripKind keeps the
        /// kind stated in the text, so a value ending in Z parses as UTC and ToLocalTime converts
        /// it correctly.
        /// </summary>
        private static DateTime ParseTime(string value)
        {
            DateTime parsed;
            return string.IsNullOrWhiteSpace(value) ||
                !DateTime.TryParse(value, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out parsed)
                ? DateTime.MinValue
                : parsed;
        }

        /// <summary>
        /// Every column except Title gets a fixed width, and Title takes the rest. The fixed widths
        /// add up to 510 and usable is at least 660, so Title never drops below 190. For example, a
        /// client width of 812 gives usable 807 and a Title width of 297.
        /// </summary>
        private void ResizeColumns()
        {
            // Returns without resizing when it is called before all six columns exist.
            if (_list == null || _list.Columns.Count < 6)
                return;

            int usable = Math.Max(660, _list.ClientSize.Width - 5);
            _list.Columns[0].Width = 40;
            _list.Columns[1].Width = 135;
            _list.Columns[3].Width = 150;
            _list.Columns[4].Width = 120;
            _list.Columns[5].Width = 65;
            _list.Columns[2].Width = Math.Max(190, usable - 510);
        }

        /// <summary>
        /// Returns the Tag key of the only selected row, or null when no row is selected.
        /// MultiSelect is off, so at most one row can be selected.
        /// </summary>
        private string SelectedId()
        {
            return _list.SelectedItems.Count != 1
                ? null
                : _list.SelectedItems[0].Tag as string;
        }

        private void UpdateButtons()
        {
            // The single-row buttons need a selection. Clear and check-all need any valid entry in
            // the whole cache, not only the visible rows. Clear-checks and refresh-checked need at
            // least one checked key.
            bool selected = !string.IsNullOrWhiteSpace(SelectedId());
            if (_load != null)
                _load.Enabled = selected;
            if (_refresh != null)
                _refresh.Enabled = selected;
            if (_delete != null)
                _delete.Enabled = selected;

            bool anyValid = IsAlbum
                ? _albumCache.Any(item => IsValid(item.Value))
                : _cache.Any(item => IsValid(item.Value));
            if (_clear != null)
                _clear.Enabled = anyValid;
            if (_checkAll != null)
                _checkAll.Enabled = anyValid;
            if (_uncheckAll != null)
                _uncheckAll.Enabled = _checkedKeys.Count > 0;
            if (_refreshChecked != null)
                _refreshChecked.Enabled = _checkedKeys.Count > 0;

            // Skipped during a rebuild because the item count is not final yet; Populate writes
            // the count afterwards.
            if (_count != null && !_populating)
            {
                _count.Text = _list.Items.Count +
                    L.T(" sichtbar · ", " shown · ") + _checkedKeys.Count +
                    L.T(" angehakt", " checked");
            }
        }

        /// <summary>
        /// Checks every valid entry, including rows the filter hides, then repopulates so the
        /// visible rows show their checks.
        /// </summary>
        private void CheckAll()
        {
            if (IsAlbum)
            {
                foreach (KeyValuePair<string, AlbumResult> entry in _albumCache)
                {
                    if (IsValid(entry.Value))
                        _checkedKeys.Add(entry.Key);
                }
            }
            else
            {
                foreach (KeyValuePair<string, TrackResult> entry in _cache)
                {
                    if (IsValid(entry.Value))
                        _checkedKeys.Add(entry.Key);
                }
            }
            Populate();
        }

        private void UncheckAll()
        {
            _checkedKeys.Clear();
            Populate();
        }

        /// <summary>
        /// Drops checked keys whose entries were deleted or no longer have links. If no key is
        /// left, it returns without prompting.
        /// </summary>
        private void ConfirmCheckedRefresh()
        {
            SelectedCacheKeys = _checkedKeys
                .Where(key => IsAlbum
                    ? _albumCache.ContainsKey(key) && IsValid(_albumCache[key])
                    : _cache.ContainsKey(key) && IsValid(_cache[key]))
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (SelectedCacheKeys.Length == 0)
                return;

            DialogResult result = MessageBox.Show(this,
                IsAlbum
                    ? L.T("Die " + SelectedCacheKeys.Length +
                        " angehakten Alben werden nacheinander über MusicLink abgefragt. Fortfahren?",
                        "The " + SelectedCacheKeys.Length +
                        " checked albums will be queried through MusicLink one by one. Continue?")
                    : L.T("Die " + SelectedCacheKeys.Length +
                        " angehakten Tracks werden nacheinander über MusicLink abgefragt. Bei einem Rate-Limit ist pro Track ein Wiederholungsversuch möglich. Fortfahren?",
                        "The " + SelectedCacheKeys.Length +
                        " checked tracks will be queried through MusicLink one by one. A rate limit may cause one retry per track. Continue?"),
                L.T("Angehakte aktualisieren", "Refresh checked"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return;

            // Closing with OK hands SelectedCacheKeys and this action to the caller; the dialog
            // itself makes no requests.
            SelectedAction = HistoryAction.RefreshCheckedFromApi;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Records the selected key and the action and closes with OK. Nothing is loaded or queried
        /// here.
        /// </summary>
        private void Choose(HistoryAction action)
        {
            string key = SelectedId();
            if (string.IsNullOrWhiteSpace(key))
                return;

            // SelectedCacheKey holds the cache key of either kind. For albums it is exposed again
            // through SelectedAlbumKey.
            SelectedCacheKey = key;
            SelectedAction = action;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Asks first because the refresh uses an API request, then goes through Choose with the
        /// refresh action.
        /// </summary>
        private void ConfirmRefresh()
        {
            if (string.IsNullOrWhiteSpace(SelectedId()))
                return;

            DialogResult result = MessageBox.Show(this,
                IsAlbum
                    ? L.T("Das Album wird vollständig neu über MusicLink abgefragt. Dies verbraucht eine API-Anfrage.\r\n\r\nFortfahren?",
                          "The album will be queried again via MusicLink. This consumes one API request.\r\n\r\nContinue?")
                    : L.T("Der Track wird vollständig neu über MusicLink abgefragt. Dies verbraucht eine API-Anfrage.\r\n\r\nFortfahren?",
                          "The track will be queried again completely via MusicLink. This consumes one API request.\r\n\r\nContinue?"),
                L.T("Über API aktualisieren", "Refresh via API"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
                Choose(HistoryAction.RefreshFromApi);
        }

        /// <summary>
        /// Asks for confirmation, removes the entry, saves, and on a save error puts the old value
        /// back so memory matches what was last written.
        /// </summary>
        private void DeleteSelected()
        {
            string key = SelectedId();
            if (string.IsNullOrWhiteSpace(key))
                return;

            if (IsAlbum)
            {
                AlbumResult backup;
                if (!_albumCache.TryGetValue(key, out backup))
                    return;

                if (MessageBox.Show(this,
                        L.T("Dieses Album aus dem lokalen Verlauf löschen?",
                            "Delete this album from local history?"),
                        L.T("Eintrag löschen", "Delete entry"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                // The entry is removed before saving because Save writes the dictionary as it
                // currently is.
                _albumCache.Remove(key);
                try
                {
                    _albumStore.Save(_albumCache);
                    // The check is removed only after the save succeeds. The track branch removes
                    // it first and restores it on failure, so both branches end in the same state.
                    _checkedKeys.Remove(key);
                    Populate();
                }
                catch (Exception ex)
                {
                    // Puts the entry back; _checkedKeys was not changed yet, so nothing else needs
                    // restoring.
                    _albumCache[key] = backup;
                    MessageBox.Show(this, ex.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            TrackResult oldTrack;
            if (!_cache.TryGetValue(key, out oldTrack))
                return;

            if (MessageBox.Show(this,
                    L.T("Diesen Track aus dem lokalen Verlauf löschen?",
                        "Delete this track from local history?"),
                    L.T("Eintrag löschen", "Delete entry"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Remembered so a failed save can restore the check exactly as it was.
            bool wasChecked = _checkedKeys.Contains(key);

            _cache.Remove(key);
            _checkedKeys.Remove(key);
            try
            {
                // If this throws, Populate is skipped; the catch restores the data, so the rows
                // shown stay valid.
                _storage.SaveCache(_cache);
                Populate();
            }
            catch (Exception ex)
            {
                _cache[key] = oldTrack;
                if (wasChecked)
                    _checkedKeys.Add(key);
                MessageBox.Show(this, L.T("Der Eintrag konnte nicht gelöscht werden: ",
                    "The entry could not be deleted: ") + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears the whole active cache after confirmation. A copy taken first refills the
        /// dictionary if saving throws.
        /// </summary>
        private void ClearHistory()
        {
            if (IsAlbum)
            {
                // The early return applies only when no entry has links. Once the user confirms,
                // entries without links are removed as well.
                if (!_albumCache.Any(item => IsValid(item.Value)))
                    return;

                if (MessageBox.Show(this,
                        L.T("Den gesamten lokalen Album-Verlauf unwiderruflich leeren?",
                            "Permanently clear the album history?"),
                        L.T("Verlauf leeren", "Clear history"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                // A shallow copy, so a rollback puts back the same result objects.
                var backup = new Dictionary<string, AlbumResult>(_albumCache);
                _albumCache.Clear();
                try
                {
                    _albumStore.Save(_albumCache);
                    // Checks are cleared only after the save succeeds, so a failed clear keeps
                    // them.
                    _checkedKeys.Clear();
                    Populate();
                }
                catch (Exception ex)
                {
                    foreach (var entry in backup)
                        _albumCache[entry.Key] = entry.Value;
                    MessageBox.Show(this, ex.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            if (!_cache.Any(item => IsValid(item.Value)))
                return;

            if (MessageBox.Show(this,
                    L.T("Den gesamten lokalen Track-Verlauf unwiderruflich leeren?",
                        "Permanently clear the entire local track history?"),
                    L.T("Verlauf leeren", "Clear history"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            {
                var backup = new Dictionary<string, TrackResult>(_cache);
                _cache.Clear();
                try
                {
                    _storage.SaveCache(_cache);
                    _checkedKeys.Clear();
                    Populate();
                }
                catch (Exception ex)
                {
                    foreach (KeyValuePair<string, TrackResult> entry in backup)
                        _cache[entry.Key] = entry.Value;
                    MessageBox.Show(this,
                        L.T("Der Verlauf konnte nicht geleert werden: ",
                            "History could not be cleared: ") + ex.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Resets to the default size, forces layout and a rebuild, and lets pending messages run
        /// before measuring. It returns true only if the list has six columns, at least one row and
        /// checkboxes, all buttons exist, the buttons in each row do not overlap, and the list sits
        /// 24 px in from both sides of its host.
        /// </summary>
        public bool RunHistorySelfTest()
        {
            ClientSize = new Size(860, 570);
            PerformLayout();
            Populate();
            Application.DoEvents();

            return _list != null &&
                _list.Columns.Count == 6 &&
                _list.Items.Count > 0 &&
                _list.CheckBoxes &&
                _load != null && _refresh != null &&
                _delete != null && _clear != null && _close != null &&
                _checkAll != null && _uncheckAll != null &&
                _refreshChecked != null &&
                _clear.Right < _close.Left &&
                _checkAll.Right < _uncheckAll.Left &&
                _uncheckAll.Right < _refreshChecked.Left &&
                _listHost != null && _list.Left == 24 &&
                _list.Right == _listHost.ClientSize.Width - 24;
        }

        /// <summary>
        /// Track-mode test of check tracking. It expects exactly one valid track whose key, title,
        /// artist or ISRC contains "History Test". It checks that checks survive filtering, that
        /// unchecking a filtered row removes only that key, and that clearing checks disables
        /// refresh-checked.
        /// </summary>
        public bool RunHistorySelectionSelfTest()
        {
            CheckAll();
            int visibleTrackCount = _cache.Count(item => IsValid(item.Value));
            if (_checkedKeys.Count != visibleTrackCount ||
                !_refreshChecked.Enabled)
            {
                return false;
            }

            // Filtering hides rows but must not lose checks.
            _filter.Text = "History Test";
            if (_list.Items.Count != 1 || _checkedKeys.Count != visibleTrackCount)
                return false;

            // Unchecking through the item raises ItemChecked. _populating is false at this point,
            // so the key is removed from _checkedKeys.
            _list.Items[0].Checked = false;
            if (_checkedKeys.Count != visibleTrackCount - 1)
            {
                return false;
            }

            // Removing the filter rebuilds all rows from _checkedKeys. Exactly one row should come
            // back unchecked.
            _filter.Text = string.Empty;
            if (_list.CheckedItems.Count != visibleTrackCount - 1)
            {
                return false;
            }

            UncheckAll();
            return _checkedKeys.Count == 0 && !_refreshChecked.Enabled &&
                _list.CheckedItems.Count == 0;
        }

        /// <summary>
        /// Album-mode version of the checks. It returns false at once in track mode, checks the UPC
        /// header, confirms that check-all and filtering keep the checked count, and confirms that
        /// clearing checks disables refresh-checked.
        /// </summary>
        public bool RunAlbumHistorySelfTest()
        {
            if (!IsAlbum)
            {
                return false;
            }

            PerformLayout();
            Populate();
            if (_list.Columns.Count != 6 ||
                _list.Columns[4].Text != "UPC" ||
                _list.Items.Count == 0)
            {
                return false;
            }

            CheckAll();
            int visibleAlbumCount = _albumCache.Count(item => IsValid(item.Value));
            if (_checkedKeys.Count != visibleAlbumCount ||
                !_refreshChecked.Enabled)
            {
                return false;
            }

            // Filters on the title of the first valid album in dictionary order. At least one row
            // must stay visible, and every check must be kept.
            _filter.Text = _albumCache.Values.First(item => IsValid(item)).Title;
            if (_list.Items.Count == 0 ||
                _checkedKeys.Count != visibleAlbumCount)
            {
                return false;
            }

            _filter.Text = string.Empty;
            UncheckAll();
            return _checkedKeys.Count == 0 && !_refreshChecked.Enabled;
        }
    }
}
