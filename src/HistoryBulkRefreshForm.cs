/*
 * Refreshes a chosen set of cached track results and lets the user pick which refreshed results to
 * keep. The form lists one row per distinct cache key. RunRefresh then looks the tracks up one by
 * one through the supplied lookup, spaced by a MusicLinkRequestPacer, compares each new result
 * with the cached one through LinkChangeSet and stages it as a HistoryRefreshCandidate. The form
 * only reads the cache and hands the checked candidates out through ChosenUpdates, which
 * HistoryBulkRefreshCore.Commit can save and apply. The _running and _stopRequested flags tie the
 * buttons, the check boxes and closing to the loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class HistoryBulkRefreshForm : Form
    {
        /// <summary>
        /// The caller's cache, only read here. It supplies the previous result and the display name
        /// for each row.
        /// </summary>
        private readonly Dictionary<string, TrackResult> _cache;
        /// <summary>
        /// Row order follows this array, so _tracks.Items[index] belongs to _keys[index].
        /// </summary>
        private readonly string[] _keys;
        private readonly Func<TrackLookupInput, Task<TrackResult>> _lookup;
        /// <summary>
        /// Spaces lookups by the interval given to the constructor and waits through the delay
        /// function passed in.
        /// </summary>
        private readonly MusicLinkRequestPacer _pacer;
        /// <summary>
        /// Holds only tracks whose lookup succeeded. A row can be checked and applied only while
        /// its key is in here.
        /// </summary>
        private readonly Dictionary<string, HistoryRefreshCandidate> _candidates = new Dictionary<string, HistoryRefreshCandidate>(StringComparer.Ordinal);
        private readonly ListView _tracks;
        private readonly ListView _changes;
        private readonly Label _metadata;
        private readonly Label _summary;
        private readonly Button _apply;
        private readonly Button _stop;
        /// <summary>
        /// True while RunRefresh loops. While it is set, a second run, checking rows, the Apply
        /// button and closing the form are all blocked.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set by Stop, by an attempt to close during a run, and by rate-limit or authorization
        /// errors. It is never cleared, so once set the loop ends before the next track.
        /// </summary>
        private bool _stopRequested;

        /// <summary>
        /// Null until Apply is pressed with at least one checked staged track.
        /// </summary>
        public HistoryRefreshCandidate[] ChosenUpdates { get; private set; }

        /// <summary>
        /// With autoStart the refresh begins when the form is first shown. Without it no lookup
        /// runs and every row stays pending.
        /// </summary>
        public HistoryBulkRefreshForm(Dictionary<string, TrackResult> cache, IEnumerable<string> keys, Func<TrackLookupInput, Task<TrackResult>> lookup, bool autoStart, Func<int, Task> delay, int intervalMilliseconds)
        {
            _cache = cache;
            // Duplicate keys are dropped with ordinal comparison so each track is queried once and
            // row index equals key index in RunRefresh; a null sequence yields an empty list.
            _keys = keys == null ? new string[0] : keys.Distinct(StringComparer.Ordinal).ToArray();
            _lookup = lookup;
            _pacer = new MusicLinkRequestPacer(intervalMilliseconds, delay);
            Text = L.T("Angehakte Tracks aktualisieren", "Refresh checked tracks");
            ClientSize = new Size(980, 720);
            MinimumSize = new Size(900, 600);
            Theme.Apply(this);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Header };
            header.Controls.Add(new Label { Text = L.T("TRACK-SAMMELAKTUALISIERUNG", "TRACK BULK REFRESH"), ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 16f), AutoSize = true, Location = new Point(24, 13) });
            header.Controls.Add(new Label { Text = L.T("Neue Ergebnisse prüfen und nur die gewünschten Tracks übernehmen.", "Review new results and apply only the tracks you choose."), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(26, 53) });

            _tracks = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, CheckBoxes = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = new Font("Segoe UI", 9.5f), ShowItemToolTips = true };
            _tracks.Columns.Add(L.T("Track", "Track"), 290);
            _tracks.Columns.Add(L.T("Status", "Status"), 200);
            _tracks.Columns.Add(L.T("Neu", "Added"), 75);
            _tracks.Columns.Add(L.T("Geändert", "Changed"), 90);
            _tracks.Columns.Add(L.T("Weg", "Removed"), 75);
            _tracks.Columns.Add(L.T("Gleich", "Same"), 75);
            _tracks.SizeChanged += (sender, e) => ResizeColumns();
            _tracks.SelectedIndexChanged += (sender, e) => ShowDetails();
            // Only tracks with a staged candidate can be checked, and nothing can be checked while
            // a refresh runs; rows still pending or failed snap back to unchecked.
            _tracks.ItemCheck += (sender, e) => { string key = e.Index < _tracks.Items.Count ? _tracks.Items[e.Index].Tag as string : null; if (_running || key == null || !_candidates.ContainsKey(key)) e.NewValue = CheckState.Unchecked; };
            _tracks.ItemChecked += (sender, e) => UpdateApply();
            Panel tablePanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(24, 10, 24, 7) };
            tablePanel.Controls.Add(_tracks);

            Panel details = new Panel { Dock = DockStyle.Bottom, Height = 233, BackColor = Theme.Background };
            details.Controls.Add(new Label { Text = L.T("ÄNDERUNGEN AM AUSGEWÄHLTEN TRACK", "CHANGES TO THE SELECTED TRACK"), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(24, 7) });
            _metadata = new Label { ForeColor = Theme.Muted, Location = new Point(24, 30), Size = new Size(930, 55), AutoEllipsis = true };
            _changes = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = new Font("Segoe UI", 9f), ShowItemToolTips = true, Location = new Point(24, 91), Size = new Size(930, 128) };
            _changes.Columns.Add(L.T("Art", "Type"), 100);
            _changes.Columns.Add(L.T("Plattform", "Platform"), 140);
            _changes.Columns.Add(L.T("Bisheriger Link", "Previous link"), 330);
            _changes.Columns.Add(L.T("Neuer Link", "New link"), 330);
            _changes.SizeChanged += (sender, e) => ResizeColumns();
            details.Controls.AddRange(new Control[] { _metadata, _changes });
            // Keeps the metadata label and the change list as wide as the panel minus 24-pixel
            // margins, and gives the list the height below its top. For example, the initial
            // 233-pixel panel gives 233 − 105 = 128, the list's starting height.
            details.SizeChanged += delegate { _metadata.Width = _changes.Width = Math.Max(400, details.ClientSize.Width - 48); _changes.Height = Math.Max(70, details.ClientSize.Height - 105); };

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 80, BackColor = Theme.Background };
            _apply = Theme.Button(L.T("ANGEHAKTE ÜBERNEHMEN", "APPLY CHECKED"), 230);
            _apply.Location = new Point(24, 18);
            _apply.Enabled = false;
            _apply.Click += delegate
            {
                // Collects the staged candidates of the checked rows in row order; checked rows
                // without a candidate are skipped.
                ChosenUpdates = _tracks.CheckedItems.Cast<ListViewItem>().Where(row => _candidates.ContainsKey(row.Tag as string)).Select(row => _candidates[row.Tag as string]).ToArray();
                // With nothing to apply, the form stays open and DialogResult is not set.
                if (ChosenUpdates.Length == 0) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            _stop = Theme.SecondaryButton(L.T("STOPPEN", "STOP"), 125);
            _stop.Location = new Point(264, 18);
            // Only sets a flag; the current lookup finishes and the loop checks the flag before
            // the next track.
            _stop.Click += delegate { _stopRequested = true; _stop.Enabled = false; };
            Button close = Theme.SecondaryButton(L.T("SCHLIESSEN", "CLOSE"), 125);
            close.Click += delegate { Close(); };
            _summary = new Label { Text = L.T("Bereit.", "Ready."), ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(406, 24), Size = new Size(370, 34) };
            footer.Controls.AddRange(new Control[] { _apply, _stop, _summary, close });
            // Pins Close to the right edge and lets the summary fill the gap up to it, at least
            // 180 pixels wide.
            footer.SizeChanged += delegate { close.Location = new Point(footer.ClientSize.Width - close.Width - 24, 17); _summary.Width = Math.Max(180, close.Left - _summary.Left - 15); };

            // Windows Forms docks the last added control first. So the header takes the top, the
            // footer takes the bottom edge, details sit above the footer and the table fills what
            // is left.
            Controls.Add(tablePanel);
            Controls.Add(details);
            Controls.Add(footer);
            Controls.Add(header);
            foreach (string k in _keys)
            {
                TrackResult cached;
                _cache.TryGetValue(k, out cached);
                // A cached row reads Artist – Title, with the key standing in for a missing title.
                // A key missing from the cache shows the key itself.
                ListViewItem row = new ListViewItem(cached == null ? k : ((cached.Artist ?? string.Empty) + " – " + (cached.Title ?? k)));
                row.SubItems.Add(L.T("Ausstehend", "Pending"));
                // Empty cells for the Added, Changed, Removed and Same counts, so RunRefresh and
                // Fail can index SubItems 1 to 5 directly.
                for (int i = 0; i < 4; i++) row.SubItems.Add(string.Empty);
                row.Tag = k;
                _tracks.Items.Add(row);
            }
            // Selecting the first row fills the detail pane for it at once.
            if (_tracks.Items.Count > 0) _tracks.Items[0].Selected = true;
            ResizeColumns();
            _stop.Enabled = autoStart && _keys.Length > 0;
            if (autoStart) Shown += async delegate { await RunRefresh(); };
            // Closing during a run is refused but requests a stop. The loop ends after the current
            // lookup, and a second close then succeeds.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!_running) return; _stopRequested = true; _summary.Text = L.T("Bitte laufende Abfrage abwarten.", "Please wait for the current lookup."); e.Cancel = true; };
        }

        /// <summary>
        /// Queries the tracks strictly one after another. Each await resumes on the form's thread,
        /// so rows and labels are updated directly.
        /// </summary>
        private async Task RunRefresh()
        {
            // Prevents a second loop from running over the same rows and candidates.
            if (_running) return;
            _running = true;
            _stop.Enabled = true;
            int prepared = 0, failed = 0;
            try
            {
                // The stop flag is checked before each track, so a stop never interrupts a lookup
                // that has already started.
                for (int index = 0; index < _keys.Length && !_stopRequested; index++)
                {
                    string key = _keys[index];
                    ListViewItem row = _tracks.Items[index];
                    TrackResult previous;
                    TrackLookupInput input;
                    // Fails before any request when the cache has no entry or no cached link,
                    // ISRC or key parses as a lookup input.
                    if (!_cache.TryGetValue(key, out previous) || !HistoryBulkRefreshCore.TryGetLookupInput(key, previous, out input))
                    {
                        Fail(row, L.T("Keine eindeutige Sucheingabe im Track-Cache.", "No unambiguous lookup input in track cache."));
                        failed++; continue;
                    }
                    // Shows progress such as Lookup 3/10 for the third of ten keys.
                    _summary.Text = L.T("Abfrage ", "Lookup ") + (index + 1) + "/" + _keys.Length;
                    try
                    {
                        // The pacer receives the lookup, a stop check and a callback for waits.
                        // The callback marks the row as waiting and shows the pause in whole
                        // seconds rounded up, so 1500 ms appears as 2 s.
                        TrackResult refreshed = await _pacer.LookupAsync(() => _lookup(input), () => _stopRequested, milliseconds => { row.SubItems[1].Text = L.T("Warte ...", "Waiting ..."); _summary.Text = L.T("MusicLink-Pause: ", "MusicLink pause: ") + Math.Ceiling(milliseconds / 1000d) + " s"; });
                        // Staged under the row's own key; the response parser already insists on
                        // an exact match of the queried identifier.
                        LinkChangeSet changes = LinkChangeSet.Compare(previous, refreshed);
                        _candidates[key] = new HistoryRefreshCandidate { CacheKey = key, Previous = previous, Updated = refreshed, Changes = changes };
                        row.SubItems[1].Text = L.T("Zur Prüfung bereit", "Ready for review");
                        // The per-kind counts fill the Added, Changed and Removed columns; Same
                        // comes from the unchanged count.
                        row.SubItems[2].Text = changes.Changes.Count(change => change.Kind == LinkChangeKind.Added).ToString();
                        row.SubItems[3].Text = changes.Changes.Count(change => change.Kind == LinkChangeKind.Changed).ToString();
                        row.SubItems[4].Text = changes.Changes.Count(change => change.Kind == LinkChangeKind.Removed).ToString();
                        row.SubItems[5].Text = changes.UnchangedCount.ToString();
                        prepared++;
                        // Refreshes the detail pane when the track being shown has just been
                        // staged.
                        if (row.Selected) ShowDetails();
                    }
                    catch (MusicLinkApiException ex) { Fail(row, ex.Message); failed++; if (ex.StatusCode == 429 || ex.StatusCode == 401 || ex.StatusCode == 403) _stopRequested = true; }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { Fail(row, ex.Message); failed++; }
                }
            }
            finally
            {
                // Also runs when the loop breaks on cancellation, so the form never stays in the
                // running state.
                _running = false;
                _stop.Enabled = false;
                // Pre-checks every staged track once the loop ends, so the default is to apply all
                // that refreshed; this runs after _running is cleared, otherwise the ItemCheck
                // handler would force each one back to unchecked.
                foreach (ListViewItem row in _tracks.Items) if (_candidates.ContainsKey(row.Tag as string)) row.Checked = true;
                UpdateApply();
                // For example, 8 ready, 2 errors. after a full run of ten keys. The suffix notes
                // unqueried tracks whenever a stop was requested.
                _summary.Text = prepared + L.T(" bereit, ", " ready, ") + failed + L.T(" Fehler", " errors") + (_stopRequested ? L.T("; Rest nicht abgefragt.", "; remaining not queried.") : ".");
            }
        }

        /// <summary>
        /// The message is kept as the row's tooltip. ShowDetails also shows it in the metadata
        /// label when a failed row is selected.
        /// </summary>
        private static void Fail(ListViewItem row, string message) { row.SubItems[1].Text = L.T("Fehler", "Error"); row.ToolTipText = message; row.ForeColor = Theme.Error; }

        /// <summary>
        /// Rebuilds the detail pane for the single selected row: the metadata differences, then one
        /// line per link change in its candidate.
        /// </summary>
        private void ShowDetails()
        {
            _changes.Items.Clear();
            string key = _tracks.SelectedItems.Count == 1 ? _tracks.SelectedItems[0].Tag as string : null;
            HistoryRefreshCandidate candidate;
            if (key == null || !_candidates.TryGetValue(key, out candidate))
            {
                // Pending and failed rows have no candidate, so only the row's tooltip is shown:
                // the error message, or nothing.
                _metadata.Text = _tracks.SelectedItems.Count == 1 ? _tracks.SelectedItems[0].ToolTipText : string.Empty;
                return;
            }
            List<string> metadata = new List<string>();
            // Fields are compared ordinally, so a change of case counts as a change. A changed
            // cover URL is only flagged, not shown.
            if (!string.Equals(candidate.Previous.Title, candidate.Updated.Title, StringComparison.Ordinal)) metadata.Add("Title: " + candidate.Previous.Title + " → " + candidate.Updated.Title);
            if (!string.Equals(candidate.Previous.Artist, candidate.Updated.Artist, StringComparison.Ordinal)) metadata.Add("Artist: " + candidate.Previous.Artist + " → " + candidate.Updated.Artist);
            if (!string.Equals(candidate.Previous.Isrc, candidate.Updated.Isrc, StringComparison.Ordinal)) metadata.Add("ISRC: " + candidate.Previous.Isrc + " → " + candidate.Updated.Isrc);
            if (!string.Equals(candidate.Previous.CoverUrl, candidate.Updated.CoverUrl, StringComparison.Ordinal)) metadata.Add(L.T("Cover-URL geändert", "Cover URL changed"));
            _metadata.Text = metadata.Count == 0 ? L.T("Metadaten und Cover-URL unverändert.", "Metadata and cover URL unchanged.") : string.Join("\r\n", metadata.ToArray());
            // A placeholder row appears when no link changed, so the list is not left blank.
            if (candidate.Changes.Changes.Count == 0) _changes.Items.Add(new ListViewItem(new[] { L.T("Keine Linkänderung", "No link changes"), string.Empty, string.Empty, string.Empty }));
            foreach (LinkChange change in candidate.Changes.Changes)
            {
                ListViewItem item = new ListViewItem(change.Kind == LinkChangeKind.Added ? L.T("Neu", "Added") : change.Kind == LinkChangeKind.Removed ? L.T("Weggefallen", "Removed") : L.T("Geändert", "Changed"));
                item.SubItems.Add(PlatformNames.Display(change.Platform));
                item.SubItems.Add(change.OldUrl ?? string.Empty);
                item.SubItems.Add(change.NewUrl ?? string.Empty);
                item.ToolTipText = (change.OldUrl ?? "–") + "\r\n→ " + (change.NewUrl ?? "–");
                _changes.Items.Add(item);
            }
        }

        /// <summary>
        /// Apply is enabled only outside a run, and only when at least one checked row has a staged
        /// candidate.
        /// </summary>
        private void UpdateApply() { _apply.Enabled = !_running && _tracks.CheckedItems.Cast<ListViewItem>().Any(row => _candidates.ContainsKey(row.Tag as string)); }
        /// <summary>
        /// Either list's SizeChanged can call this. The checks skip a list that is not yet created
        /// or lacks its columns.
        /// </summary>
        private void ResizeColumns()
        {
            // Fixed widths for the number columns; the track column takes the rest, at least 240,
            // e.g. a 900-pixel client area gives 900 − 465 = 435.
            if (_tracks != null && _tracks.Columns.Count == 6) { _tracks.Columns[1].Width = 170; _tracks.Columns[2].Width = 65; _tracks.Columns[3].Width = 80; _tracks.Columns[4].Width = 65; _tracks.Columns[5].Width = 65; _tracks.Columns[0].Width = Math.Max(240, _tracks.ClientSize.Width - 465); }
            // The two link columns split the width left after 250 pixels for the type and platform
            // columns, at least 230 each. For example, a 930-pixel list gives (930 − 250) / 2 =
            // 340.
            if (_changes != null && _changes.Columns.Count == 4) { int width = Math.Max(230, (_changes.ClientSize.Width - 250) / 2); _changes.Columns[2].Width = width; _changes.Columns[3].Width = width; }
        }

        /// <summary>
        /// True when both lists have their columns, Apply sits left of Stop and the change list
        /// keeps at least a 23-pixel right margin.
        /// </summary>
        public bool RunLayoutSelfTest()
        {
            PerformLayout();
            _tracks.PerformLayout();
            _changes.PerformLayout();
            return _tracks.Columns.Count == 6 && _changes.Columns.Count == 4 && _apply.Right < _stop.Left && _changes.Right <= ClientSize.Width - 23;
        }
        /// <summary>
        /// Runs the refresh to completion, then expects every key staged and checked, Apply enabled
        /// and nothing chosen yet. It also expects each candidate's Previous to be the very object
        /// still in the cache, which shows the cache was left untouched.
        /// </summary>
        public bool RunFakeRefreshSelfTest()
        {
            RunRefresh().GetAwaiter().GetResult();
            return !_running && _candidates.Count == _keys.Length && ChosenUpdates == null && _tracks.CheckedItems.Count == _keys.Length && _apply.Enabled && _keys.All(key => object.ReferenceEquals(_cache[key], _candidates[key].Previous));
        }
        /// <summary>
        /// Expects a run that ended through a stop, with nothing staged, nothing checked and Apply
        /// disabled.
        /// </summary>
        public bool RunRateLimitStopSelfTest()
        {
            RunRefresh().GetAwaiter().GetResult();
            return !_running && _stopRequested && _candidates.Count == 0 && _tracks.CheckedItems.Count == 0 && !_apply.Enabled;
        }
    }

    /// <summary>
    /// The cached result, the newly fetched result and the link differences between them for one
    /// track cache key.
    /// </summary>
    public sealed class HistoryRefreshCandidate { public string CacheKey { get; set; } public TrackResult Previous { get; set; } public TrackResult Updated { get; set; } public LinkChangeSet Changes { get; set; } }

    /// <summary>
    /// Static helpers a refresh needs outside the form: choosing each row's query and writing the
    /// chosen updates.
    /// </summary>
    public static class HistoryBulkRefreshCore
    {
        /// <summary>
        /// The query a history row is refreshed with, in the order the history fills the input
        /// box: the cached Spotify link, the ISRC, the Apple Music link, then the key itself; the
        /// first that parses wins. False when none does.
        /// </summary>
        public static bool TryGetLookupInput(string key, TrackResult cached, out TrackLookupInput input)
        {
            input = null;
            if (cached == null) return false;
            string spotify = null, apple = null, error;
            // The links are looked up under the keys spotify and apple_music. A missing key leaves
            // its variable null, and that query is then skipped.
            if (cached.Links != null) { cached.Links.TryGetValue("spotify", out spotify); cached.Links.TryGetValue("apple_music", out apple); }
            foreach (string query in new[] { spotify, cached.Isrc, apple, key })
                if (!string.IsNullOrWhiteSpace(query) && TrackLookupInput.TryParse(query, out input, out error)) return true;
            // Cleared again so that a false result always comes with a null input, whatever the
            // last failed parse left behind.
            input = null;
            return false;
        }

        /// <summary>
        /// Saves a copy of the cache with the updates first; the live cache rows are replaced only
        /// after that save succeeded, so a failed save throws and leaves the live cache as it was.
        /// Returns how many rows were replaced.
        /// </summary>
        public static int Commit(PortableStorage storage, Dictionary<string, TrackResult> cache, HistoryRefreshCandidate[] updates)
        {
            // The copy compares keys ordinally, the same way the form gathered the candidates'
            // keys.
            var replacement = new Dictionary<string, TrackResult>(cache, StringComparer.Ordinal);
            foreach (var update in updates) replacement[update.CacheKey] = update.Updated;
            // If saving throws, the loop below never runs and the live cache keeps its old rows.
            storage.SaveCache(replacement);
            foreach (var update in updates) cache[update.CacheKey] = update.Updated;
            // The count returned is the number of updates passed in.
            return updates.Length;
        }
    }
}
