/*
 * Turns an album link, album ID or UPC into a set of per-platform links and shows them as cards
 * with copy and open buttons. Search parses the input and uses the in-memory cache unless a
 * refresh is forced. Otherwise it sends a paced request through the client on a background task. A
 * new result is written to the store beside the executable before the in-memory cache and the
 * history dropdown change. ShowAlbum rebuilds the result panel, and ResizeCards keeps its width in
 * step with the window. The album on screen can be exported as a JSON or text package.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class AlbumForm : Form
    {
        /// <summary>
        /// Dropdown item that pairs a cache key with its album; ToString gives the text the
        /// owner-drawn combo box paints, with "?" for a missing title or artist.
        /// </summary>
        private sealed class HistoryEntry
        {
            public string Key;
            public AlbumResult Album;
            public override string ToString() { return (Album.Title ?? "?") + " — " + (Album.Artist ?? "?"); }
        }

        /// <summary>
        /// A null or whitespace key stops Search before any network request, but cached albums
        /// still display.
        /// </summary>
        private readonly string _apiKey;
        private readonly AlbumMusicLinkClient _client = new AlbumMusicLinkClient();
        private readonly MusicLinkRequestPacer _pacer;
        private readonly AlbumCacheStore _store;
        /// <summary>
        /// Keyed by AlbumLookupInput.CacheKey and loaded once at construction; Search adds an entry
        /// only after the store has written it, so memory does not get ahead of disk.
        /// </summary>
        private readonly Dictionary<string, AlbumResult> _cache;
        private readonly TextBox _input;
        private readonly Button _find, _refresh, _save, _load;
        private readonly ComboBox _history;
        private readonly Label _status;
        private readonly FlowLayoutPanel _results;
        private readonly Panel _search;
        /// <summary>
        /// The album on screen; SavePackage exports it, and the save button is enabled only while
        /// it is non-null and no lookup is running.
        /// </summary>
        private AlbumResult _current;
        /// <summary>
        /// True for the length of a network lookup; Search returns at once while it is set, so
        /// Enter presses or clicks during a lookup are ignored.
        /// </summary>
        private bool _busy;

        public AlbumForm(string apiKey)
        {
            _apiKey = apiKey;
            _store = new AlbumCacheStore(AppDomain.CurrentDomain.BaseDirectory);
            PortableStorage storage = new PortableStorage(AppDomain.CurrentDomain.BaseDirectory);
            // The minimum gap between MusicLink requests comes from the plan saved in portable
            // storage.
            _pacer = new MusicLinkRequestPacer(MusicLinkPacing.MinimumIntervalMilliseconds(storage.LoadMusicLinkPlan()), null);
            _cache = _store.Load();
            Text = L.T("Album-Links finden – Allador", "Find album links – Allador");
            ClientSize = new Size(780, 690);
            MinimumSize = new Size(680, 520);
            Theme.Apply(this);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Header };
            header.Controls.Add(new Label { Text = L.T("ALBUM-LINKS FINDEN", "FIND ALBUM LINKS"), Font = new Font("Segoe UI Semibold", 16f), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(28, 14) });
            header.Controls.Add(new Label { Text = L.T("MusicLink v2 · eigener Album-Verlauf · JSON- oder TXT-Paket", "MusicLink v2 · separate album history · JSON or TXT package"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(30, 55) });

            _search = new Panel { Dock = DockStyle.Top, Height = 188, BackColor = Theme.Background };
            _search.Controls.Add(new Label { Text = L.T("Spotify-/Apple-Music-Albumlink, Spotify-Album-ID oder UPC", "Spotify/Apple Music album link, Spotify album ID, or UPC"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(28, 13) });
            _input = Theme.TextBox(false);
            _input.Location = new Point(28, 39);
            _input.Height = 27;
            // Enter searches and Shift+Enter forces a refresh, the same as the REFRESH button;
            // SuppressKeyPress keeps the key from reaching the single-line box.
            _input.KeyDown += async (sender, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await Search(e.Shift); } };

            _find = Theme.Button(L.T("ALBUM FINDEN", "FIND ALBUM"), 145);
            _find.Location = new Point(28, 80);
            _find.Click += async delegate { await Search(false); };
            _refresh = Theme.SecondaryButton(L.T("NEU ABFRAGEN", "REFRESH"), 145);
            _refresh.Location = new Point(183, 80);
            _refresh.Click += async delegate { await Search(true); };
            _save = Theme.SecondaryButton(L.T("ALBUM-PAKET SPEICHERN", "SAVE ALBUM PACKAGE"), 192);
            _save.Location = new Point(338, 80);
            _save.Enabled = false;
            _save.Click += delegate { SavePackage(); };

            _history = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f),
                BackColor = Theme.PanelLight,
                ForeColor = Theme.Text,
                Location = new Point(28, 129),
                Height = 28,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 20
            };
            // Owner drawing gives the items theme colours; an index of -1 means there is no item
            // to paint, so nothing is drawn.
            _history.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                if (e.Index < 0) { return; }
                using (Brush b = new SolidBrush(Theme.PanelLight)) { e.Graphics.FillRectangle(b, e.Bounds); }
                TextRenderer.DrawText(e.Graphics, _history.Items[e.Index].ToString(), _history.Font, e.Bounds, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            _load = Theme.SecondaryButton(L.T("VERLAUF LADEN", "LOAD HISTORY"), 145);
            // This left position is provisional; UpdateLayout moves the button to 12 px right of
            // the history box.
            _load.Location = new Point(0, 127);
            _load.Click += delegate { LoadSelected(); };
            _status = new Label { ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(28, 162), Height = 22,
                Text = L.T("Bereit. Track-Pakete und Track-Verlauf bleiben unverändert.", "Ready. Track packages and track history remain unchanged.") };
            _search.Controls.AddRange(new Control[] { _input, _find, _refresh, _save, _history, _load, _status });
            _search.SizeChanged += delegate { UpdateLayout(); };

            _results = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                Padding = new Padding(28, 7, 28, 20), BackColor = Theme.Background
            };
            _results.SizeChanged += delegate { ResizeCards(); };
            // Docking lays out the last-added control first, so adding header last puts it at the
            // very top, the search panel below it, and the Fill panel takes the rest.
            Controls.Add(_results);
            Controls.Add(_search);
            Controls.Add(header);
            RefreshHistory();
            UpdateLayout();
            AcceptButton = _find;
        }

        /// <summary>
        /// Keeps a 28 px margin on both sides. Example with outerW 780: input is 724 wide, history
        /// is 780-213=567 wide and ends at 595, and the load button starts at 607 and ends at 752,
        /// which is 28 px from the edge. The null check covers a call before the controls exist.
        /// </summary>
        private void UpdateLayout()
        {
            if (_search == null || _input == null) { return; }
            int outerW = _search.ClientSize.Width;
            _input.Width = Math.Max(100, outerW - 56);
            _history.Width = Math.Max(120, outerW - 28 - 145 - 12 - 28);
            _load.Left = _history.Right + 12;
            _status.Width = Math.Max(100, outerW - 56);
        }

        /// <summary>
        /// Lists cached albums newest first by CachedUtc; null keys sort lowest, so they go last.
        /// Entries without links are skipped, so LoadSelected can rely on Links being present. The
        /// newest entry is preselected.
        /// </summary>
        private void RefreshHistory()
        {
            _history.Items.Clear();
            foreach (KeyValuePair<string, AlbumResult> item in _cache.OrderByDescending(i => i.Value == null ? null : i.Value.CachedUtc))
            {
                if (item.Value != null && item.Value.Links != null && item.Value.Links.Count > 0)
                {
                    _history.Items.Add(new HistoryEntry { Key = item.Key, Album = item.Value });
                }
            }
            _history.Enabled = _history.Items.Count > 0;
            _load.Enabled = _history.Enabled;
            if (_history.Enabled) { _history.SelectedIndex = 0; }
        }

        /// <summary>
        /// Refills the input with the best re-searchable text: the original query, then the Spotify
        /// link, then the key with a "upc:" prefix stripped, then the raw key. Example: key
        /// "upc:123" with no query or Spotify link gives "123". No API request is made.
        /// </summary>
        private void LoadSelected()
        {
            HistoryEntry entry = _history.SelectedItem as HistoryEntry;
            if (entry == null) { return; }
            string spotify;
            _input.Text = !string.IsNullOrWhiteSpace(entry.Album.SourceQuery) ? entry.Album.SourceQuery :
                entry.Album.Links.TryGetValue("spotify", out spotify) ? spotify : entry.Key.StartsWith("upc:") ? entry.Key.Substring(4) : entry.Key;
            ShowAlbum(entry.Album);
            SetStatus(L.T("Album aus lokalem Verlauf geladen – keine API-Anfrage.", "Album loaded from local history – no API request."), false);
        }

        /// <summary>
        /// Order matters here. The cache check comes before the API-key check, so cached albums
        /// work without a key. Only a cached entry with at least one link counts as a hit, and a
        /// forced refresh skips it. The client call runs synchronously on a pool thread, wrapped by
        /// the pacer. Any exception the lookup throws ends up in the status line, and finally
        /// always clears the busy state.
        /// </summary>
        private async Task Search(bool forceRefresh)
        {
            if (_busy) { return; }
            AlbumLookupInput input;
            string error;
            if (!AlbumLookupInput.TryParse(_input.Text, out input, out error)) { SetStatus(error, true); return; }
            AlbumResult cached;
            if (!forceRefresh && _cache.TryGetValue(input.CacheKey, out cached) && cached != null && cached.Links != null && cached.Links.Count > 0)
            {
                ShowAlbum(cached);
                SetStatus(L.T("Album aus lokalem Cache geladen.", "Album loaded from local cache."), false);
                return;
            }
            if (string.IsNullOrWhiteSpace(_apiKey)) { SetStatus(L.T("Bitte zuerst den MusicLink API-Key in den Einstellungen einrichten.", "Set up a MusicLink API key in Settings first."), true); return; }
            SetBusy(true);
            SetStatus(L.T("Album wird über MusicLink gesucht ...", "Looking up album via MusicLink ..."), false);
            try
            {
                // The IsDisposed callback lets the pacer notice a closed window. The remaining
                // callback gets milliseconds, rounded up for display; for example, 2300 becomes "3
                // s".
                AlbumResult album = await _pacer.LookupAsync(
                    () => Task.Factory.StartNew(() => _client.Lookup(input, _apiKey)),
                    () => IsDisposed,
                    remaining => SetStatus(L.T("MusicLink-Tempo: noch " + Math.Ceiling(remaining / 1000.0) + " s warten ...", "MusicLink pacing: wait " + Math.Ceiling(remaining / 1000.0) + " s ..."), false));

                // Asks only when refreshing a key that is already cached and the links differ.
                // Declining shows the old album and returns without saving; finally still resets
                // the busy state.
                if (forceRefresh && _cache.TryGetValue(input.CacheKey, out cached) && cached != null && !SameLinks(cached, album))
                {
                    if (MessageBox.Show(this, L.T("Die Album-Links haben sich geändert. Neue Links in den Album-Cache übernehmen?", "Album links changed. Save the new links to the album cache?"), L.T("Änderungen prüfen", "Review changes"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                    { ShowAlbum(cached); SetStatus(L.T("Bisherige Album-Links beibehalten.", "Previous album links kept."), false); return; }
                }
                // The store saves a copy with ordinal keys, so a failed write leaves _cache
                // exactly as it was.
                Dictionary<string, AlbumResult> replacement = new Dictionary<string, AlbumResult>(_cache, StringComparer.Ordinal);
                replacement[input.CacheKey] = album;
                bool saved = true;
                try { _store.Save(replacement); }
                catch (IOException) { saved = false; }
                catch (UnauthorizedAccessException) { saved = false; }
                // On IO or access errors the album is still shown, but it is not cached, and the
                // status is shown as an error.
                if (saved) { _cache[input.CacheKey] = album; RefreshHistory(); }
                ShowAlbum(album);
                SetStatus(saved ? L.T(album.Links.Count + " Album-Links gefunden und separat gespeichert.", album.Links.Count + " album links found and stored separately.") : L.T("Album gefunden; der Verlauf konnte neben der EXE nicht gespeichert werden.", "Album found; history could not be saved beside the EXE."), !saved);
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Links match when counts are equal and every key on the left exists on the right with an
        /// ordinal-equal URL. Example: the same keys with one URL differing only in letter case
        /// gives false.
        /// </summary>
        private static bool SameLinks(AlbumResult left, AlbumResult right)
        {
            if (left.Links.Count != right.Links.Count) { return false; }
            string value;
            foreach (KeyValuePair<string, string> item in left.Links)
            {
                if (!right.Links.TryGetValue(item.Key, out value) || !string.Equals(item.Value, value, StringComparison.Ordinal)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// A null album clears the panel and disables saving. Otherwise it adds a metadata panel
        /// and then one card per link, ordered by PlatformNames.Order with ties broken by key.
        /// Layout is suspended during the rebuild and card widths are fixed afterwards.
        /// </summary>
        private void ShowAlbum(AlbumResult album)
        {
            _current = album;
            _save.Enabled = album != null && !_busy;
            _results.SuspendLayout();
            Theme.ClearControls(_results);
            if (album != null)
            {
                int w = CardWidth();
                // The "metadata" tag is how ResizeCards finds this panel to stretch its labels.
                Panel meta = new Panel { Width = w, Height = 156, BackColor = Theme.Background, Margin = new Padding(0, 0, 0, 12), Tag = "metadata" };
                PictureBox pic = new PictureBox { Location = new Point(0, 3), Size = new Size(140, 140), BackColor = Theme.Panel, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
                meta.Controls.Add(pic);
                if (!string.IsNullOrWhiteSpace(album.CoverUrl))
                {
                    // The cover loads asynchronously; a failure to start the load is swallowed so
                    // the links still show.
                    try { pic.LoadAsync(album.CoverUrl); }
                    catch { /* cover image is optional and must not block album lookup results */ }
                }
                else { pic.Controls.Add(new Label { Text = L.T("Kein Cover", "No cover"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(30, 61) }); }
                meta.Controls.Add(new Label { Text = album.Title ?? string.Empty, ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 16f), AutoEllipsis = true, Location = new Point(160, 2), Size = new Size(w - 168, 31), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
                meta.Controls.Add(new Label { Text = album.Artist ?? string.Empty, ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(161, 39), Size = new Size(w - 169, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
                meta.Controls.Add(new Label { Text = "UPC: " + (album.Upc ?? "–"), ForeColor = Theme.Muted, AutoEllipsis = true, Location = new Point(161, 67), Size = new Size(w - 169, 21), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
                if (!string.IsNullOrWhiteSpace(album.CoverUrl))
                {
                    LinkLabel cover = new LinkLabel { Text = L.T("Coverbild öffnen", "Open cover image"), LinkColor = Theme.Accent, AutoSize = true, Location = new Point(161, 101) };
                    cover.LinkClicked += delegate { OpenUrl(album.CoverUrl); };
                    meta.Controls.Add(cover);
                }
                _results.Controls.Add(meta);
                foreach (KeyValuePair<string, string> link in album.Links.OrderBy(item => PlatformNames.Order(item.Key)).ThenBy(item => item.Key))
                {
                    _results.Controls.Add(CreateCard(link.Key, link.Value));
                }
            }
            _results.ResumeLayout();
            ResizeCards();
        }

        /// <summary>
        /// Each card captures its own platform and URL for its buttons. Both buttons are 105 wide
        /// and placed from the right edge: copy spans width-228 to width-123 and open spans
        /// width-114 to width-9. Example at width 400: copy covers 172 to 277 and open covers 286
        /// to 391, with a 9 px gap and a 9 px margin. SizeChanged repeats this sum when the card is
        /// resized.
        /// </summary>
        private Panel CreateCard(string platform, string url)
        {
            Panel card = new Panel { Width = CardWidth(), Height = 110, BackColor = Theme.Panel, Margin = new Padding(0, 0, 0, 10) };
            Label name = new Label { Text = PlatformNames.Display(platform), ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 10f), Location = new Point(16, 10), AutoSize = true };
            TextBox address = Theme.TextBox(false); address.Text = url; address.ReadOnly = true; address.Location = new Point(16, 39); address.Width = card.Width - 32;
            Button copy = Theme.Button(L.T("KOPIEREN", "COPY"), 105); copy.Location = new Point(card.Width - 228, 72); copy.Height = 28;
            copy.Click += delegate { try { Clipboard.SetText(url); SetStatus(L.T("Link kopiert.", "Link copied."), false); } catch { SetStatus(L.T("Kopieren fehlgeschlagen.", "Copy failed."), true); } };
            Button open = Theme.SecondaryButton(L.T("LINK ÖFFNEN", "OPEN LINK"), 105); open.Location = new Point(card.Width - 114, 72); open.Height = 28;
            open.Click += delegate { OpenUrl(url); };
            card.Controls.AddRange(new Control[] { name, address, copy, open });
            card.SizeChanged += delegate
            {
                address.Width = Math.Max(100, card.ClientSize.Width - 32);
                copy.Left = card.ClientSize.Width - 228; open.Left = card.ClientSize.Width - 114;
            };
            return card;
        }

        /// <summary>
        /// Subtracts the panel padding, a scroll-bar width and 2 px, whether or not the bar is
        /// visible, with a floor of 400. Example: client width 780, padding 56 and a 17 px bar
        /// gives 705.
        /// </summary>
        private int CardWidth()
        {
            return Math.Max(400, _results.ClientSize.Width - _results.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
        }

        /// <summary>
        /// Sets every card to the same width. In the metadata panel it stretches each direct Label
        /// child, including the LinkLabel, to end 8 px before the edge. The "No cover" label sits
        /// inside the picture box, so this loop does not reach it.
        /// </summary>
        private void ResizeCards()
        {
            if (_results == null) { return; }
            int w = CardWidth();
            foreach (Control child in _results.Controls)
            {
                child.Width = w;
                string role = child.Tag as string;
                if (!string.Equals(role, "metadata", StringComparison.Ordinal)) { continue; }
                foreach (Control meta in child.Controls)
                {
                    if (meta is Label && ReferenceEquals(meta.Parent, child))
                    {
                        meta.Width = Math.Max(100, w - meta.Left - 8);
                    }
                }
            }
        }

        /// <summary>
        /// FilterIndex is 1-based, so 2 means the text filter. The extension is replaced to match
        /// the chosen filter even if the user typed another one, and the file is written as UTF-8
        /// without a byte-order mark.
        /// </summary>
        private void SavePackage()
        {
            if (_current == null) { return; }
            using (SaveFileDialog dialog = new SaveFileDialog { Title = L.T("Album-Paket speichern", "Save album package"), Filter = L.T("JSON Album-Paket (*.json)|*.json|Textdatei (*.txt)|*.txt", "JSON album package (*.json)|*.json|Text file (*.txt)|*.txt"), DefaultExt = "json", AddExtension = true, FileName = AlbumPackageExporter.SafeFileName(_current) })
            {
                if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) { return; }
                try
                {
                    bool txt = dialog.FilterIndex == 2;
                    string path = Path.ChangeExtension(dialog.FileName, txt ? ".txt" : ".json");
                    string content = txt ? AlbumPackageExporter.BuildText(_current) : AlbumPackageExporter.BuildJson(_current);
                    File.WriteAllText(path, content, new UTF8Encoding(false));
                    SetStatus(txt ? L.T("Album-Paket als TXT gespeichert.", "Album package saved as TXT.") : L.T("Album-Paket als JSON gespeichert.", "Album package saved as JSON."), false);
                }
                catch (Exception ex) { SetStatus(L.T("Album-Paket konnte nicht gespeichert werden: ", "Could not save album package: ") + ex.Message, true); }
            }
        }

        /// <summary>
        /// Re-enabling keeps the history controls off while the history is empty, and the save
        /// button off while no album is shown.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy; _find.Enabled = !busy; _refresh.Enabled = !busy; _input.Enabled = !busy; _history.Enabled = !busy && _history.Items.Count > 0; _load.Enabled = _history.Enabled; _save.Enabled = !busy && _current != null; UseWaitCursor = busy;
        }

        /// <summary>
        /// Error messages use the theme's error colour; everything else uses the muted colour.
        /// </summary>
        private void SetStatus(string message, bool error) { _status.Text = message; _status.ForeColor = error ? Theme.Error : Theme.Muted; }
        /// <summary>
        /// A failure to launch the URL is reported in the status line instead of being thrown.
        /// </summary>
        private void OpenUrl(string url) { try { System.Diagnostics.Process.Start(url); } catch { SetStatus(L.T("Link konnte nicht geöffnet werden.", "Could not open link."), true); } }

        /// <summary>
        /// Layout check for narrow and wide form sizes.
        /// </summary>
        public bool RunLayoutSelfTest()
        {
            // The sample has no cover URL, so the "No cover" path is exercised and no image is
            // fetched; the form is left at the last width with the sample shown.
            AlbumResult sample = new AlbumResult { Title = "Sample Album", Artist = "Allador", Upc = "123456789012" };
            sample.Links["spotify"] = "https://open.spotify.com/album/6N9PS4QXF1D0OWPk0Sxtb4";
            sample.Links["apple_music"] = "https://music.apple.com/de/album/this-is-a-very-long-album-name/1234567890";
            foreach (int width in new[] { 680, 780, 920 })
            {
                ClientSize = new Size(width, 690);
                PerformLayout();
                ShowAlbum(sample);
                // Lets pending resize and layout events run before edges are measured.
                Application.DoEvents();
                // Input, load and save must each end at least 27 px inside the search panel; cards
                // may overrun the right padding by 2 px, and buttons must lie fully inside their
                // card.
                if (_input.Right > _search.ClientSize.Width - 27 || _load.Right > _search.ClientSize.Width - 27 || _save.Right > _search.ClientSize.Width - 27)
                {
                    return false;
                }
                foreach (Control child in _results.Controls)
                {
                    if (child.Right > _results.ClientSize.Width - _results.Padding.Right + 2) { return false; }
                    foreach (Control nested in child.Controls)
                    {
                        if (nested is Button && (nested.Left < 0 || nested.Right > child.ClientSize.Width)) { return false; }
                    }
                }
            }
            return true;
        }
    }
}
