/*
 * Runs a Windows Forms dialog for batch album lookups. It reads one album reference per line,
 * parses each line and removes duplicates, then resolves each album from the shared cache or
 * through a paced API lookup. Each line's status is shown in a list, and the collected results can
 * be exported as JSON, text or CSV. RunSearch checks every line and asks for confirmation before
 * any API call, then works through the lines one at a time. A stop flag is checked between items
 * and by the pacer. The caller's cache dictionary is updated in place and written out through the
 * store, and the last successful result is exposed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class AlbumBatchSearchForm : Form
    {
        readonly AlbumCacheStore _store;
        /// <summary>
        /// The caller's dictionary, shared with the rest of the program; new lookups are added only
        /// after the store has saved a copy that contains them.
        /// </summary>
        readonly Dictionary<string, AlbumResult> _cache;
        readonly Func<AlbumLookupInput, Task<AlbumResult>> _lookup;
        readonly Func<AlbumResult, Task> _upgradeCover;
        /// <summary>
        /// Spaces API calls by the configured interval and reports each wait through a callback, so
        /// the row and summary can show the pause.
        /// </summary>
        readonly MusicLinkRequestPacer _pacer;
        readonly bool _hasApiKey;
        /// <summary>
        /// Results of the current run in line order; cleared when a run starts, it feeds SaveExport
        /// and decides whether the export button is enabled.
        /// </summary>
        readonly List<AlbumResult> _exports = new List<AlbumResult>();
        readonly TextBox _input;
        readonly ListView _list;
        readonly Button _start, _stop, _export;
        readonly Label _summary;
        /// <summary>
        /// _running blocks a second run and closing the form; _stopRequested is set by Stop, by a
        /// close attempt or by an auth or rate-limit error, and is read between items and by the
        /// pacer.
        /// </summary>
        bool _running, _stopRequested;
        /// <summary>
        /// Set from the last successful line of the latest run; LastResult is reset to null at each
        /// run start, while LastInput and LastCacheKey keep older values until a line succeeds.
        /// </summary>
        public AlbumResult LastResult { get; private set; }
        public string LastInput { get; private set; }
        public string LastCacheKey { get; private set; }

        /// <summary>
        /// The delay and upgradeCover arguments are optional; delay goes only to the pacer, and a
        /// null upgradeCover skips cover upgrades for cached entries.
        /// </summary>
        public AlbumBatchSearchForm(AlbumCacheStore store, Dictionary<string, AlbumResult> cache,
            Func<AlbumLookupInput, Task<AlbumResult>> lookup, string initialInput, bool hasApiKey, int intervalMilliseconds, Func<int, Task> delay = null, Func<AlbumResult, Task> upgradeCover = null)
        {
            _store = store; _cache = cache; _lookup = lookup; _upgradeCover = upgradeCover; _pacer = new MusicLinkRequestPacer(intervalMilliseconds, delay); _hasApiKey = hasApiKey;
            Text = L.T("Album-Mehrfachsuche – Universal Track Link Finder", "Album batch search – Universal Track Link Finder");
            ClientSize = new System.Drawing.Size(940, 680); MinimumSize = new System.Drawing.Size(780, 540); Theme.Apply(this);
            var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Header };
            header.Controls.Add(new Label { Text = L.T("ALBUM-MEHRFACHSUCHE", "ALBUM BATCH SEARCH"), ForeColor = Theme.Accent, Font = new System.Drawing.Font("Segoe UI Semibold", 16f), AutoSize = true, Location = new System.Drawing.Point(24, 13) });
            header.Controls.Add(new Label { Text = L.T("Ein Spotify-/Apple-Albumlink, eine Spotify-Album-ID oder UPC pro Zeile.", "One Spotify/Apple album link, Spotify album ID, or UPC per line."), ForeColor = Theme.Muted, AutoSize = true, Location = new System.Drawing.Point(26, 52) });
            var inputHost = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Theme.Background };
            _input = Theme.TextBox(false); _input.Multiline = true; _input.ScrollBars = ScrollBars.Vertical; _input.Location = new System.Drawing.Point(24, 17); _input.Size = new System.Drawing.Size(890, 150); _input.Text = initialInput ?? string.Empty; inputHost.Controls.Add(_input);
            // Keeps the input box at 24 px from each side (48 in total), with a minimum size of
            // 300 by 100.
            inputHost.SizeChanged += (sender, e) => { _input.Width = Math.Max(300, inputHost.ClientSize.Width - 48); _input.Height = Math.Max(100, inputHost.ClientSize.Height - 40); };
            var buttons = new Panel { Dock = DockStyle.Top, Height = 59, BackColor = Theme.Background };
            _start = Theme.Button(L.T("SUCHE STARTEN", "START SEARCH"), 160); _start.Location = new System.Drawing.Point(24, 8); _start.Click += async (sender, e) => await RunSearch();
            _stop = Theme.SecondaryButton(L.T("STOPPEN", "STOP"), 125); _stop.Location = new System.Drawing.Point(194, 8); _stop.Enabled = false; _stop.Click += (sender, e) => { _stopRequested = true; _stop.Enabled = false; };
            _export = Theme.SecondaryButton(L.T("SAMMELEXPORT", "EXPORT ALL"), 170); _export.Location = new System.Drawing.Point(329, 8); _export.Enabled = false; _export.Click += (sender, e) => SaveExport();
            buttons.Controls.AddRange(new Control[] { _start, _stop, _export });
            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = new System.Drawing.Font("Segoe UI", 9.5f), ShowItemToolTips = true };
            _list.Columns.Add("#", 45); _list.Columns.Add(L.T("Eingabe", "Input"), 300); _list.Columns.Add(L.T("Status", "Status"), 190); _list.Columns.Add(L.T("Album", "Album"), 260); _list.Columns.Add(L.T("Links", "Links"), 65);
            // Columns 0, 2 and 4 stay fixed at 45+190+65 = 300 px. At a client width of 900,
            // column 1 gets (900-300)/2 = 300 and column 3 gets 900-300-305 = 295.
            _list.SizeChanged += (sender, e) => { _list.Columns[1].Width = Math.Max(180, (_list.ClientSize.Width - 300) / 2); _list.Columns[3].Width = Math.Max(190, _list.ClientSize.Width - _list.Columns[1].Width - 305); };
            var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(24, 0, 24, 8) }; listHost.Controls.Add(_list);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Background };
            _summary = new Label { Text = L.T("Bereit.", "Ready."), ForeColor = Theme.Muted, Location = new System.Drawing.Point(24, 17), Size = new System.Drawing.Size(700, 34), AutoEllipsis = true };
            var close = Theme.SecondaryButton(L.T("SCHLIESSEN", "CLOSE"), 125); close.Click += (sender, e) => Close();
            footer.Controls.AddRange(new Control[] { _summary, close });
            footer.SizeChanged += (sender, e) => { close.Location = new System.Drawing.Point(footer.ClientSize.Width - close.Width - 24, 13); _summary.Width = Math.Max(300, close.Left - 40); };
            // WinForms docks in reverse order of adding, so the header, added last, ends up at the
            // very top and the fill panel takes the space that is left.
            Controls.Add(listHost); Controls.Add(footer); Controls.Add(buttons); Controls.Add(inputHost); Controls.Add(header);
            // Closing during a run is cancelled and turned into a stop request, so the user has to
            // close again once the current lookup has finished.
            FormClosing += (sender, e) => { if (!_running) return; _stopRequested = true; _summary.Text = L.T("Bitte laufende Abfrage abwarten.", "Please wait for the current lookup."); e.Cancel = true; };
        }

        async Task RunSearch()
        {
            if (_running) return;
            // Each tuple holds the trimmed text, the parsed input (null if invalid or duplicate)
            // and an error message (null if valid). Keys are compared ignoring case.
            var lines = new List<Tuple<string, AlbumLookupInput, string>>(); var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in _input.Lines)
            {
                string text = raw.Trim(); if (text.Length == 0) continue;
                AlbumLookupInput input; string error;
                // Invalid and duplicate lines stay in the list so that row indices match line
                // indices, which the loop relies on when it takes _list.Items[index].
                if (!AlbumLookupInput.TryParse(text, out input, out error)) lines.Add(Tuple.Create(text, (AlbumLookupInput)null, error));
                else if (!keys.Add(input.CacheKey)) lines.Add(Tuple.Create(text, (AlbumLookupInput)null, L.T("Doppelter Eintrag.", "Duplicate entry.")));
                else lines.Add(Tuple.Create(text, input, (string)null));
            }
            if (lines.Count == 0) { _summary.Text = L.T("Bitte mindestens ein Album eingeben.", "Enter at least one album."); return; }
            // Counts valid lines that will need the API; a cached entry with no links counts as a
            // miss, and duplicates were already dropped.
            int apiMisses = lines.Count(line => line.Item2 != null && !HasCached(line.Item2.CacheKey));
            if (apiMisses > 0 && !_hasApiKey) { MessageBox.Show(this, L.T("MusicLink API-Key fehlt.", "MusicLink API key is missing.")); return; }
            if (apiMisses > 0 && MessageBox.Show(this, L.T(apiMisses + " neue API-Abfragen starten?", "Start " + apiMisses + " new API lookups?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _running = true; _stopRequested = false; _input.Enabled = _start.Enabled = false; _stop.Enabled = true; _export.Enabled = false; _exports.Clear(); LastResult = null;
            _list.Items.Clear(); foreach (var line in lines)
            {
                var row = new ListViewItem((_list.Items.Count + 1).ToString()); row.SubItems.Add(line.Item1); row.SubItems.Add(line.Item3 == null ? L.T("Ausstehend", "Pending") : L.T("Ungültig", "Invalid")); row.SubItems.Add(string.Empty); row.SubItems.Add(string.Empty); row.ToolTipText = line.Item3 ?? line.Item1; if (line.Item3 != null) row.ForeColor = Theme.Error; _list.Items.Add(row);
            }
            // Invalid and duplicate lines count as failed from the start, so a summary such as "2
            // successful, 1 failed" includes them.
            int ok = 0, failed = lines.Count(line => line.Item3 != null), cacheSaveErrors = 0;
            try
            {
                // Once a stop is requested, the remaining rows keep their "Pending" status.
                for (int index = 0; index < lines.Count && !_stopRequested; index++)
                {
                    Tuple<string, AlbumLookupInput, string> line = lines[index];
                    if (line.Item2 == null) continue;
                    var row = _list.Items[index];
                    _summary.Text = L.T("Bearbeite ", "Processing ") + (index + 1) + "/" + lines.Count;
                    try
                    {
                        AlbumResult result;
                        // The same test as HasCached: only an entry with at least one link counts
                        // as a cache hit.
                        bool fromCache = _cache.TryGetValue(line.Item2.CacheKey, out result) && result != null && result.Links != null && result.Links.Count > 0;
                        // Cached entries with a cover selection version below 1 are upgraded in
                        // place and saved; a failed save only raises the counter and the row still
                        // succeeds.
                        if (fromCache && result.CoverSelectionVersion < 1 && _upgradeCover != null)
                        {
                            await _upgradeCover(result);
                            try { _store.Save(_cache); }
                            catch { cacheSaveErrors++; }
                        }
                        // The store saves a copy that includes the new result, and _cache is
                        // updated only if that save works. After a failed save the result is still
                        // shown and exported but is not cached, so the next run asks the API
                        // again.
                        if (!fromCache) { result = await _pacer.LookupAsync(() => _lookup(line.Item2), () => _stopRequested, milliseconds => { row.SubItems[2].Text = L.T("Warte ...", "Waiting ..."); _summary.Text = L.T("MusicLink-Pause: ", "MusicLink pause: ") + Math.Ceiling(milliseconds / 1000.0) + " s"; }); var cacheSnapshot = new Dictionary<string, AlbumResult>(_cache, StringComparer.Ordinal); cacheSnapshot[line.Item2.CacheKey] = result; try { _store.Save(cacheSnapshot); _cache[line.Item2.CacheKey] = result; } catch { cacheSaveErrors++; } }
                        // When the result carries no source query, the raw line text is used
                        // instead, so exports show what the user typed.
                        if (string.IsNullOrWhiteSpace(result.SourceQuery)) result.SourceQuery = line.Item1;
                        _exports.Add(result); LastResult = result; LastInput = line.Item1; LastCacheKey = line.Item2.CacheKey;
                        row.SubItems[2].Text = fromCache ? L.T("Aus Cache", "From cache") : L.T("Gefunden", "Found"); row.SubItems[3].Text = (result.Artist ?? string.Empty) + " – " + (result.Title ?? string.Empty); row.SubItems[4].Text = result.Links.Count.ToString(); ok++;
                    }
                    catch (MusicLinkApiException error)
                    {
                        Fail(row, error.Message); failed++;
                        // Rate-limit (429) and auth (401, 403) errors end the run after this row,
                        // because later lookups would hit the same error.
                        if (error.StatusCode == 429 || error.StatusCode == 401 || error.StatusCode == 403) _stopRequested = true;
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception error) { Fail(row, error.Message); failed++; }
                }
            }
            finally
            {
                // Runs even after a break or an exception, so the controls are always unlocked. An
                // example summary: "Done: 3 successful, 1 failed, 1 not saved to cache."
                _running = false; _input.Enabled = _start.Enabled = true; _stop.Enabled = false; _export.Enabled = _exports.Count > 0; _summary.Text = L.T("Fertig: ", "Done: ") + ok + L.T(" erfolgreich, ", " successful, ") + failed + L.T(" fehlgeschlagen", " failed") + (cacheSaveErrors > 0 ? L.T(", " + cacheSaveErrors + " nicht im Cache gespeichert", ", " + cacheSaveErrors + " not saved to cache") : string.Empty) + ".";
            }
        }

        /// <summary>
        /// A hit needs a non-null entry with a non-empty link list; an entry with no links counts
        /// as uncached.
        /// </summary>
        bool HasCached(string key)
        {
            AlbumResult result;
            return _cache.TryGetValue(key, out result) && result != null && result.Links != null && result.Links.Count > 0;
        }
        /// <summary>
        /// Marks a row as failed, putting the message in both the album column and the tooltip.
        /// </summary>
        static void Fail(ListViewItem row, string message)
        {
            row.SubItems[2].Text = L.T("Fehler", "Error"); row.SubItems[3].Text = message; row.ToolTipText = message; row.ForeColor = Theme.Error;
        }
        void SaveExport()
        {
            if (_exports.Count == 0) return;
            using (var save = new SaveFileDialog { Title = L.T("Album-Sammelexport speichern", "Save album batch export"), Filter = "JSON (*.json)|*.json|TXT (*.txt)|*.txt|CSV (*.csv)|*.csv", FileName = "Allador_Alben.json", DefaultExt = "json", AddExtension = true })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // FilterIndex starts at 1 (1 JSON, 2 TXT, 3 CSV), and the extension is forced to
                // match the chosen filter: "a.txt" saved with the CSV filter becomes "a.csv".
                int type = save.FilterIndex; string file = System.IO.Path.ChangeExtension(save.FileName, type == 3 ? ".csv" : type == 2 ? ".txt" : ".json");
                try
                {
                    string content = type == 3 ? AlbumPackageExporter.BuildBatchCsv(_exports) : type == 2 ? AlbumPackageExporter.BuildBatchText(_exports) : AlbumPackageExporter.BuildBatchJson(_exports);
                    // The byte order mark is written only for CSV, since the flag passed to
                    // UTF8Encoding is true only when type is 3.
                    System.IO.File.WriteAllText(file, content, new System.Text.UTF8Encoding(type == 3));
                    _summary.Text = L.T("Album-Sammelexport gespeichert.", "Album batch export saved.");
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        /// <summary>
        /// Forces layout, then checks the 23 px right margin for the input and export button, the
        /// five columns, and that the buttons sit left to right without overlap.
        /// </summary>
        public bool RunLayoutSelfTest() { PerformLayout(); _list.PerformLayout(); return _input.Right <= ClientSize.Width - 23 && _list.Columns.Count == 5 && _start.Right < _stop.Left && _stop.Right < _export.Left && _export.Right <= ClientSize.Width - 23; }
        /// <summary>
        /// Runs a search synchronously and expects exactly one input line that is already cached.
        /// Success means one exported result that matches LastResult and one row marked "From
        /// cache".
        /// </summary>
        public bool RunCachedSearchSelfTest() { RunSearch().GetAwaiter().GetResult(); return !_running && _exports.Count == 1 && _export.Enabled && ReferenceEquals(LastResult, _exports[0]) && _list.Items.Count == 1 && _list.Items[0].SubItems[2].Text == L.T("Aus Cache", "From cache"); }
    }
    /// <summary>
    /// Holds one cache key together with the album result before and after an update and the link
    /// changes between them.
    /// </summary>
    public sealed class AlbumRefreshCandidate { public string Key { get; set; } public AlbumResult Previous { get; set; } public AlbumResult Updated { get; set; } public LinkChangeSet Changes { get; set; } }
}
