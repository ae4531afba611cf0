/*
 * Runs a batch lookup of track links in a form: the user enters one query per line, the lines are
 * parsed, and each valid line is resolved from the shared cache or through the paced MusicLink
 * lookup. Results are written into the list row for that line, added to an export list, and new
 * results are saved into the cache right away. The running and stop flags tie the start button,
 * the stop button, closing the form and the lookup loop together, so only one run happens at a
 * time and a stop takes effect between lines. After a run, any successes can be saved as one JSON,
 * TXT or CSV file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class BatchSearchForm : Form
    {
        private readonly PortableStorage _storage;
        /// <summary>
        /// Shared with the caller by reference, so entries added here are visible to it. After
        /// every new or upgraded entry the whole dictionary is saved through _storage.
        /// </summary>
        private readonly Dictionary<string, TrackResult> _cache;
        private readonly Func<TrackLookupInput, Task<TrackResult>> _lookup;
        private readonly Func<TrackResult, Task> _upgradeCover;
        /// <summary>
        /// Built once from the plan loaded at construction, so the minimum interval stays fixed for
        /// the life of the form.
        /// </summary>
        private readonly MusicLinkRequestPacer _pacer;
        private readonly bool _hasApiKey;
        /// <summary>
        /// Holds one entry per successful line of the most recent run. It is cleared when a run
        /// starts, and its count decides whether export is enabled.
        /// </summary>
        private readonly List<TrackExportEntry> _exports = new List<TrackExportEntry>();
        private readonly TextBox _input;
        private readonly ListView _list;
        private readonly Button _start;
        private readonly Button _stop;
        private readonly Button _export;
        private readonly Label _summary;
        /// <summary>
        /// _running blocks a second run and a close. _stopRequested is read before each line and by
        /// the pacer, and is set by Stop, by closing the form and by status codes 429, 401 and 403.
        /// </summary>
        private bool _running;
        private bool _stopRequested;

        /// <summary>
        /// These point at the last successful line of the most recent run. They are reset to null
        /// when a run starts, so they stay null if nothing succeeds.
        /// </summary>
        public TrackResult LastResult { get; private set; }
        public string LastInput { get; private set; }
        public string LastCacheKey { get; private set; }

        public BatchSearchForm(PortableStorage storage,
            Dictionary<string, TrackResult> cache,
            Func<TrackLookupInput, Task<TrackResult>> lookup,
            Func<TrackResult, Task> upgradeCover,
            string initialInput,
            bool hasApiKey,
            Func<int, Task> delay = null)
        {
            _storage = storage;
            _cache = cache;
            _lookup = lookup;
            _upgradeCover = upgradeCover;
            _pacer = new MusicLinkRequestPacer(MusicLinkPacing.MinimumIntervalMilliseconds(storage.LoadMusicLinkPlan()), delay);
            _hasApiKey = hasApiKey;
            Text = L.T("Mehrfachsuche – Universal Track Link Finder", "Batch search – Universal Track Link Finder");
            ClientSize = new Size(940, 680);
            MinimumSize = new Size(780, 540);
            Theme.Apply(this);

            var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Header };
            header.Controls.Add(new Label { Text = L.T("MEHRFACHSUCHE", "BATCH SEARCH"), ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 16f), AutoSize = true, Location = new Point(24, 13) });
            header.Controls.Add(new Label { Text = L.T("Ein Spotify-Link, Apple-Music-Link oder ISRC pro Zeile. Vorhandene Cacheeinträge werden wiederverwendet.", "One Spotify link, Apple Music link, or ISRC per line. Existing cache entries are reused."), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(26, 52) });

            var inputHost = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Theme.Background };
            _input = Theme.TextBox(false);
            _input.Multiline = true;
            _input.ScrollBars = ScrollBars.Vertical;
            _input.Location = new Point(24, 17);
            _input.Size = new Size(890, 150);
            _input.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _input.Text = initialInput ?? string.Empty;
            inputHost.Controls.Add(_input);
            // Keeps a 24 px side margin with a minimum size of 300×100. For example, a host 700 px
            // wide gives an input 652 px wide.
            inputHost.SizeChanged += delegate
            {
                _input.Width = Math.Max(300, inputHost.ClientSize.Width - 48);
                _input.Height = Math.Max(100, inputHost.ClientSize.Height - 40);
            };

            var actions = new Panel { Dock = DockStyle.Top, Height = 59, BackColor = Theme.Background };
            _start = Theme.Button(L.T("SUCHE STARTEN", "START SEARCH"), 160); _start.Location = new Point(24, 8);
            _start.Click += async delegate { await RunSearch(); };
            _stop = Theme.SecondaryButton(L.T("STOPPEN", "STOP"), 125); _stop.Location = new Point(194, 8); _stop.Enabled = false;
            // Stop only raises the flag, so the lookup already in progress still finishes and the
            // loop ends before the next line starts.
            _stop.Click += delegate { _stopRequested = true; _stop.Enabled = false; _summary.Text = L.T("Stopp nach der laufenden Abfrage ...", "Stopping after the current lookup ..."); };
            _export = Theme.SecondaryButton(L.T("SAMMELEXPORT", "EXPORT ALL"), 170); _export.Location = new Point(329, 8); _export.Enabled = false;
            _export.Click += delegate { SaveExport(); };
            actions.Controls.AddRange(new Control[] { _start, _stop, _export });

            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = new Font("Segoe UI", 9.5f), ShowItemToolTips = true };
            _list.Columns.Add("#", 45); _list.Columns.Add(L.T("Eingabe", "Input"), 300); _list.Columns.Add(L.T("Status", "Status"), 190); _list.Columns.Add(L.T("Track", "Track"), 260); _list.Columns.Add(L.T("Links", "Links"), 65);
            // Columns 0, 2 and 4 use a fixed 300 px in total. With a client width of 860, column 1
            // gets (860−300)/2 = 280 and column 3 gets 860−280−305 = 275, which leaves 5 px spare.
            _list.SizeChanged += delegate { _list.Columns[1].Width = Math.Max(180, (_list.ClientSize.Width - 300) / 2); _list.Columns[3].Width = Math.Max(190, _list.ClientSize.Width - _list.Columns[1].Width - 305); };
            var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(24, 0, 24, 8) };
            listHost.Controls.Add(_list);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Background };
            _summary = new Label { Text = L.T("Bereit.", "Ready."), ForeColor = Theme.Muted, Location = new Point(24, 17), Size = new Size(700, 34), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var close = Theme.SecondaryButton(L.T("SCHLIESSEN", "CLOSE"), 125);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right; close.Click += delegate { Close(); };
            footer.Controls.AddRange(new Control[] { _summary, close });
            footer.SizeChanged += delegate { close.Location = new Point(footer.ClientSize.Width - close.Width - 24, 13); _summary.Width = Math.Max(300, close.Left - 40); };

            // WinForms docks controls starting from the last one added. The header therefore takes
            // the top edge first, followed by the input and the actions, the footer takes the
            // bottom, and the list fills what is left.
            Controls.Add(listHost); Controls.Add(footer); Controls.Add(actions); Controls.Add(inputHost); Controls.Add(header);
            // While a run is active, closing is cancelled and a stop is requested instead, so the
            // user has to close again after the current lookup ends.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!_running) return;
                _stopRequested = true;
                _stop.Enabled = false;
                _summary.Text = L.T("Bitte laufende Abfrage abwarten; danach kann das Fenster geschlossen werden.", "Please wait for the current lookup, then close the window.");
                e.Cancel = true;
            };
        }

        /// <summary>
        /// Returns 0 if every check passes, or the number 1–5 of the first check that fails. Each
        /// right-edge check allows a margin of 23 px.
        /// </summary>
        public int RunLayoutSelfTest()
        {
            PerformLayout();
            _list.PerformLayout();
            if (_input.Right > ClientSize.Width - 23) return 1;
            if (_list.Columns.Count != 5) return 2;
            if (_start.Right >= _stop.Left) return 3;
            if (_stop.Right >= _export.Left) return 4;
            if (_export.Right > ClientSize.Width - 23) return 5;
            return 0;
        }

        /// <summary>
        /// Blocks until RunSearch finishes. It is meant for input that is exactly one line with a
        /// valid cache entry, so no dialog or network lookup happens. It passes only if that one
        /// row was exported, became LastResult and shows the from-cache status.
        /// </summary>
        public bool RunCachedSearchSelfTest()
        {
            var lines = BatchInputParser.Parse(_input.Text);
            if (lines.Count != 1 || lines[0].Input == null || !HasCachedResult(lines[0].Input.CacheKey)) return false;
            RunSearch().GetAwaiter().GetResult();
            return _exports.Count == 1 && _export.Enabled && object.ReferenceEquals(LastResult, _exports[0].Track)
                && _list.Items.Count == 1 && _list.Items[0].SubItems[2].Text == L.T("Aus Cache", "From cache");
        }

        private async Task RunSearch()
        {
            if (_running) return;
            var lines = BatchInputParser.Parse(_input.Text);
            if (lines.Count == 0) { _summary.Text = L.T("Bitte mindestens einen Suchbegriff eingeben.", "Enter at least one search term."); return; }
            // Invalid lines are not counted. A cache entry that has no links counts as uncached,
            // because it will be looked up again.
            int uncached = lines.FindAll(delegate(BatchInputLine line) { return line.Input != null && !HasCachedResult(line.Input.CacheKey); }).Count;
            if (uncached > 0 && !_hasApiKey)
            {
                MessageBox.Show(this, L.T("Für neue Suchen bitte zuerst den MusicLink API-Key in den Einstellungen eintragen.", "Enter your MusicLink API key in Settings before making new searches."), L.T("API-Key fehlt", "API key missing"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Confirmation is asked only when new lookups are needed, so a batch made only of
            // cached lines starts straight away.
            if (uncached > 0 && MessageBox.Show(this, L.T(uncached + " neue MusicLink-Abfragen werden benötigt. Bei einem Rate-Limit ist ein Wiederholungsversuch möglich. Fortfahren?", uncached + " new MusicLink lookups are needed. A rate limit may cause one retry. Continue?"), L.T("Mehrfachsuche", "Batch search"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            _running = true; _stopRequested = false; _exports.Clear(); LastResult = null; LastInput = LastCacheKey = null;
            _input.Enabled = false; _start.Enabled = false; _stop.Enabled = true; _export.Enabled = false; _list.Items.Clear();
            // Creates one row per parsed line before any lookup, so row i always matches lines[i]
            // for the updates that follow.
            for (int i = 0; i < lines.Count; i++)
            {
                var item = new ListViewItem((i + 1).ToString());
                item.SubItems.Add(lines[i].Original);
                item.SubItems.Add(lines[i].Error == null ? L.T("Ausstehend", "Pending") : L.T("Ungültig", "Invalid"));
                item.SubItems.Add(string.Empty); item.SubItems.Add(string.Empty);
                item.ToolTipText = lines[i].Error ?? lines[i].Original;
                if (lines[i].Error != null) item.ForeColor = Theme.Error;
                _list.Items.Add(item);
            }
            // Invalid lines count as failed from the start. For example, 5 lines with 1 invalid
            // line begin with failed = 1.
            int success = 0; int failed = lines.FindAll(delegate(BatchInputLine line) { return line.Error != null; }).Count; int saveFailures = 0;
            try
            {
                // The stop flag is checked before each line, so rows that are never reached keep
                // their Pending status.
                for (int i = 0; i < lines.Count && !_stopRequested; i++)
                {
                    if (lines[i].Input == null) continue;
                    _summary.Text = L.T("Bearbeite ", "Processing ") + (i + 1) + "/" + lines.Count + ": " + lines[i].Original;
                    _list.Items[i].SubItems[2].Text = L.T("Suche läuft ...", "Searching ...");
                    try
                    {
                        TrackResult result;
                        // An entry without links is treated as a miss and is replaced by a fresh
                        // lookup.
                        bool fromCache = _cache.TryGetValue(lines[i].Input.CacheKey, out result) && IsValid(result);
                        bool cacheSaved = true;
                        // A cached result with a cover selection version below 2 is upgraded in
                        // place and the whole cache is saved again. A failed save marks the row
                        // but does not fail it.
                        if (fromCache && result.CoverSelectionVersion < 2)
                        {
                            await _upgradeCover(result);
                            try { _storage.SaveCache(_cache); }
                            catch (Exception) { cacheSaved = false; }
                        }
                        // The pacer receives three delegates: one that runs the lookup and resets
                        // the status, one that reports the stop flag, and one that reports a wait.
                        // A wait is shown in whole seconds rounded up, so 1500 ms appears as 2 s.
                        if (!fromCache) result = await _pacer.LookupAsync(
                            delegate { _list.Items[i].SubItems[2].Text = L.T("Suche läuft ...", "Searching ..."); return _lookup(lines[i].Input); },
                            delegate { return _stopRequested; },
                            delegate(int milliseconds)
                            {
                                _list.Items[i].SubItems[2].Text = L.T("Warte ...", "Waiting ...");
                                _summary.Text = L.T("MusicLink-Pause: ", "MusicLink pause: ") + Math.Ceiling(milliseconds / 1000.0) + " s";
                            });
                        if (!fromCache)
                        {
                            _cache[lines[i].Input.CacheKey] = result;
                            try { _storage.SaveCache(_cache); }
                            catch (Exception) { cacheSaved = false; }
                        }
                        if (!cacheSaved) { saveFailures++; _list.Items[i].ToolTipText = L.T("Gefunden, aber Cache konnte nicht gespeichert werden.", "Found, but the cache could not be saved."); }
                        // If the result yields no Spotify id, the id parsed from the input line is
                        // used.
                        _exports.Add(new TrackExportEntry { Input = lines[i].Original, SpotifyId = MusicLinkResponseParser.SpotifyIdFromResult(result) ?? lines[i].Input.SpotifyId, Track = result });
                        LastResult = result; LastInput = lines[i].Original; LastCacheKey = lines[i].Input.CacheKey;
                        // The status shown is chosen in this order: a failed save comes before
                        // from-cache, and from-cache comes before found.
                        _list.Items[i].SubItems[2].Text = !cacheSaved ? L.T("Nicht gespeichert", "Not saved") : fromCache ? L.T("Aus Cache", "From cache") : L.T("Gefunden", "Found");
                        _list.Items[i].SubItems[3].Text = (result.Artist ?? string.Empty) + " – " + (result.Title ?? string.Empty);
                        _list.Items[i].SubItems[4].Text = result.Links.Count.ToString();
                        success++;
                    }
                    catch (MusicLinkApiException ex)
                    {
                        Failed(i, ex.Message); failed++;
                        // A rate limit or an authorization refusal stops the batch after this
                        // line, so no further lookups are started.
                        if (ex.StatusCode == 429 || ex.StatusCode == 401 || ex.StatusCode == 403) _stopRequested = true;
                    }
                    catch (OperationCanceledException) { break; }
                    catch (MusicLinkProtocolException ex) { Failed(i, ex.Message); failed++; }
                    catch (Exception) { Failed(i, L.T("Unerwarteter Fehler", "Unexpected error")); failed++; }
                }
            }
            finally
            {
                // This also runs after a break or an exception, so the controls are always
                // re-enabled and export depends only on whether any line succeeded.
                _running = false; _input.Enabled = true; _start.Enabled = true; _stop.Enabled = false; _export.Enabled = _exports.Count > 0;
                // For example, 3 successes, 2 failures and 1 failed save with the stop flag set
                // give "Done: 3 successful, 2 failed, 1 not saved to cache; remaining entries not
                // started." The stop suffix appears whenever the flag is set, even if the stop
                // came after the last line.
                _summary.Text = L.T("Fertig: ", "Done: ") + success + L.T(" erfolgreich, ", " successful, ") + failed + L.T(" fehlgeschlagen", " failed") + (saveFailures > 0 ? L.T(", " + saveFailures + " nicht im Cache gespeichert", ", " + saveFailures + " not saved to cache") : string.Empty) + (_stopRequested ? L.T("; weitere Einträge nicht gestartet.", "; remaining entries not started.") : ".");
            }
        }

        private bool HasCachedResult(string key)
        {
            TrackResult cached;
            return _cache.TryGetValue(key, out cached) && IsValid(cached);
        }
        /// <summary>
        /// A result counts as usable only when it has at least one link.
        /// </summary>
        private static bool IsValid(TrackResult track) { return track != null && track.Links != null && track.Links.Count > 0; }
        /// <summary>
        /// Puts the error text in the track column and the tooltip, and marks the row in the error
        /// colour.
        /// </summary>
        private void Failed(int index, string error) { var item = _list.Items[index]; item.SubItems[2].Text = L.T("Fehler", "Error"); item.SubItems[3].Text = error; item.ToolTipText = error; item.ForeColor = Theme.Error; }

        private void SaveExport()
        {
            if (_exports.Count == 0) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = L.T("Allador Sammelexport speichern", "Save Allador batch export");
                dialog.Filter = "JSON (*.json)|*.json|TXT (*.txt)|*.txt|CSV (*.csv)|*.csv";
                dialog.FileName = "Allador_Tracks.json"; dialog.DefaultExt = "json"; dialog.AddExtension = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // FilterIndex is 1-based: 1 is JSON, 2 is TXT and 3 is CSV. The extension is
                    // forced to match the chosen filter, so "Tracks.json" saved with the CSV
                    // filter becomes "Tracks.csv".
                    int filter = dialog.FilterIndex;
                    string extension = filter == 3 ? ".csv" : filter == 2 ? ".txt" : ".json";
                    string requested = Path.ChangeExtension(dialog.FileName, extension);
                    string content = filter == 3 ? BatchTrackPackageExporter.BuildCsv(_exports) : filter == 2 ? BatchTrackPackageExporter.BuildText(_exports) : BatchTrackPackageExporter.BuildJson(_exports);
                    // A UTF-8 byte order mark is written only for CSV, because UTF8Encoding(true)
                    // emits the preamble.
                    File.WriteAllText(requested, content, new UTF8Encoding(filter == 3));
                    _summary.Text = L.T("Sammelexport gespeichert: ", "Batch export saved: ") + _exports.Count + L.T(" Tracks.", " tracks.");
                }
                catch (Exception ex) { MessageBox.Show(this, L.T("Sammelexport konnte nicht gespeichert werden: ", "Could not save batch export: ") + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
