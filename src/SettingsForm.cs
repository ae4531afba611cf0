/*
 * Builds a modal settings dialog with five tabs: API key, theme colors, theme presets, startup
 * behavior and program info. The constructor loads stored values and the preset store, then builds
 * each tab. Color picks and preset loads change only the working palette SelectedTheme and set two
 * dirty flags. The DELETE KEY button and the preset create, update, rename, delete and import
 * actions call storage at once. Key, theme, startup, plan and active-preset settings are written
 * only when APPLY runs Save. After the dialog closes with OK, callers read SessionApiKey,
 * SelectedTheme and ThemeChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElvoNo
{
    /// <summary>
    /// DialogResult.OK is set only after every write in Save has succeeded. Esc closes with Cancel
    /// and skips Save, but actions that wrote to storage at once stay written.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        private readonly PortableStorage _storage;
        private readonly MusicLinkClient _client;
        private TextBox _key;
        private CheckBox _remember;
        private ComboBox _apiPlan;
        private RadioButton _startEmpty, _startLast;
        private CheckBox _showStartupInfo;
        private Label _status;
        private Button _test, _save;
        private Panel _themePreview;
        private Label _correctionInfo;
        private ThemePresetStore _presetStore;
        private ComboBox _presetCombo;
        private Label _presetInfo;
        private Panel _presetPreview;
        private Button _presetUpdate, _presetRename, _presetDelete, _presetExport;
        /// <summary>
        /// Id of the preset the working colors came from. It is null after a delete, and the
        /// constructor copies it from the store's active preset.
        /// </summary>
        private string _selectedPresetId;
        /// <summary>
        /// True when the working colors no longer match _selectedPresetId. In that case Save
        /// records no active preset.
        /// </summary>
        private bool _presetDirty;
        /// <summary>
        /// Set by any change to SelectedTheme (color pick, preset load, import or reset). Save
        /// copies it to ThemeChanged.
        /// </summary>
        private bool _themeDirty;
        /// <summary>
        /// One SELECT button per palette key, looked up case-insensitively. BuildThemeTab fills it
        /// and RefreshThemeEditor repaints the buttons from SelectedTheme.
        /// </summary>
        private readonly Dictionary<string, Button> _colorButtons =
            new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The key the rest of the program should use. A successful test sets it, Save sets it to
        /// the trimmed box text (null when empty), and Delete clears it.
        /// </summary>
        public string SessionApiKey { get; private set; }
        /// <summary>
        /// Working copy of the palette that every editor, preview and preset action reads and
        /// writes.
        /// </summary>
        public ThemePalette SelectedTheme { get; private set; }
        /// <summary>
        /// Assigned only inside Save, so it stays false unless APPLY succeeds.
        /// </summary>
        public bool ThemeChanged { get; private set; }

        /// <summary>
        /// Initialization order matters here. The preset store must be loaded and _selectedPresetId
        /// set before BuildPresetsTab, because that method calls RefreshPresetList with this id.
        /// </summary>
        public SettingsForm(PortableStorage storage, MusicLinkClient client, string currentKey, bool firstRun)
        {
            _storage = storage;
            _client = client;
            SessionApiKey = currentKey;
            // Cloned so that edits in the dialog leave Theme.Current untouched until the caller
            // applies the result.
            SelectedTheme = Theme.Current.Clone();
            _presetStore = new ThemePresetStore(_storage.ThemePresetsPath);
            // The store receives the saved theme values along with its own file path. The active
            // preset id and any load warning read later come from this call.
            _presetStore.Load(_storage.LoadThemeValues());
            _selectedPresetId = _presetStore.ActivePresetId;
            Text = firstRun ? L.T("MusicLink API-Key einrichten", "Set up MusicLink API key") : L.T("Einstellungen – Universal Track Link Finder (by Allador)", "Settings – Universal Track Link Finder (by Allador)");
            // Setting MinimumSize and MaximumSize to the outer Size that results from the 760×650
            // client area fixes the window size.
            ClientSize = new Size(760, 650); MinimumSize = MaximumSize = Size; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Theme.Apply(this);

            var title = new Label { Text = "Universal Track Link Finder (by Allador)", ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 16), AutoSize = true, Location = new Point(22, 17) };
            var tabs = new TabControl { Location = new Point(20, 58), Size = new Size(720, 510) };
            var apiTab = new TabPage("MusicLink API-Key") { BackColor = Theme.Background, ForeColor = Theme.Text };
            var themeTab = new TabPage(L.T("Farben & Kontrast", "Colors & contrast")) { BackColor = Theme.Background, ForeColor = Theme.Text };
            var presetTab = new TabPage(L.T("Theme-Presets", "Theme presets")) { BackColor = Theme.Background, ForeColor = Theme.Text };
            var startupTab = new TabPage(L.T("Startverhalten", "Startup")) { BackColor = Theme.Background, ForeColor = Theme.Text };
            var infoTab = new TabPage("Info") { BackColor = Theme.Background, ForeColor = Theme.Text };

            // BuildThemeTab runs before BuildPresetsTab. Its first refresh therefore finds
            // _presetPreview null and skips the preset swatches, and BuildPresetsTab draws them
            // afterward.
            BuildApiTab(apiTab, currentKey);
            BuildThemeTab(themeTab);
            BuildPresetsTab(presetTab);
            BuildStartupTab(startupTab);
            BuildInfoTab(infoTab);
            tabs.TabPages.Add(apiTab);
            tabs.TabPages.Add(themeTab);
            tabs.TabPages.Add(presetTab);
            tabs.TabPages.Add(startupTab);
            tabs.TabPages.Add(infoTab);

            // _save and _status are created after the tabs. Tab code uses them only from click
            // handlers, which cannot fire before the constructor finishes.
            _save = Theme.Button(L.T("ÜBERNEHMEN", "APPLY"), 135);
            _save.Location = new Point(605, 582);
            _save.Click += delegate { Save(); };
            _status = new Label
            {
                Text = L.T("Farben werden mit WCAG-AA-Kontrast automatisch korrigiert.", "Colors are automatically corrected to WCAG AA contrast."),
                ForeColor = Theme.Muted,
                AutoEllipsis = true,
                Location = new Point(22, 590), Size = new Size(565, 38)
            };
            Controls.AddRange(new Control[] { title, tabs, _save, _status });
            // Pressing Enter anywhere in the dialog, including in the key box, runs Save.
            AcceptButton = _save;
            // This button has no size and no tab stop. It exists so that Esc closes the dialog with
            // DialogResult.Cancel, and nothing is saved; it must be on the form to find the form.
            var cancel = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false };
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private void BuildApiTab(TabPage tab, string currentKey)
        {
            var intro = new Label
            {
                Text = L.T("Für die Suche wird ein eigener MusicLink API-Key benötigt.\r\nDer Test verbraucht eine API-Anfrage.",
                    "A personal MusicLink API key is required for searches.\r\nTesting consumes one API request."),
                ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 25)
            };
            var keyLabel = new Label { Text = "MusicLink API-Key", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 88) };
            // _key is created here and read by TestKey, Save and Delete. It starts with the
            // caller's current key, or empty when that key is null.
            _key = Theme.TextBox(true); _key.Location = new Point(24, 112); _key.Size = new Size(540, 27); _key.Text = currentKey ?? string.Empty;
            var reveal = Theme.SecondaryButton(L.T("ANZEIGEN", "SHOW"), 105);
            reveal.Location = new Point(575, 108);
            // Each click flips the masking. The caption shows the action the next click will
            // perform: SHOW while the key is masked, HIDE while it is visible.
            reveal.Click += delegate { _key.UseSystemPasswordChar = !_key.UseSystemPasswordChar; reveal.Text = _key.UseSystemPasswordChar ? L.T("ANZEIGEN", "SHOW") : L.T("VERBERGEN", "HIDE"); };
            // The checkbox is checked only when a key is already stored, whatever key was passed
            // in. Save then either stores or deletes the key based on it.
            _remember = new CheckBox { Text = L.T("API-Key neben der EXE in config.ini speichern", "Save API key in config.ini next to the EXE"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 155), Checked = !string.IsNullOrWhiteSpace(_storage.LoadApiKey()) };
            _test = Theme.SecondaryButton(L.T("API-KEY TESTEN", "TEST API KEY"), 145); _test.Location = new Point(24, 198);
            // The async handler awaits TestKey, which catches its own exceptions and always clears
            // the busy state in finally.
            _test.Click += async delegate { await TestKey(); };
            var delete = Theme.SecondaryButton(L.T("KEY LÖSCHEN", "DELETE KEY"), 125); delete.Location = new Point(180, 198);
            delete.Click += delegate { Delete(); };
            var source = new LinkLabel { Text = L.T("API-Key auf der offiziellen MusicLink-Seite besorgen", "Get an API key from the official MusicLink website"), AutoSize = true, Location = new Point(24, 260), LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent };
            // Failures to start the browser are ignored, so a click never raises an error dialog.
            source.Click += delegate { try { Process.Start(MusicLinkClient.ApiKeyUrl); } catch { } };
            var account = new Label { Text = L.T("Ein gespeicherter API-Key ist für Personen mit Zugriff auf den Programmordner lesbar.", "A saved API key can be read by anyone with access to the application folder."), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 310) };
            var planLabel = new Label { Text = L.T("Abfrage-Tempo für Sammelaktionen (Tarif manuell auswählen)", "Pacing for batch operations (select your plan manually)"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 354) };
            _apiPlan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 379), Size = new Size(220, 27), BackColor = Theme.PanelLight, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10) };
            _apiPlan.Items.AddRange(new object[] { "Free", "Hobby", "Developer", "Pro" });
            string plan = _storage.LoadMusicLinkPlan();
            // The stored plan is compared with lowercase ids. For example "developer" selects
            // index 2. Any other value, null included, selects index 0 (Free).
            _apiPlan.SelectedIndex = plan == "hobby" ? 1 : plan == "developer" ? 2 : plan == "pro" ? 3 : 0;
            var planInfo = new Label { Text = L.T("Steuert nur die Wartezeit – ändert weder Tarif noch API-Key. Free ist die sichere Voreinstellung.", "Controls wait times only; it does not change your plan or API key. Free is the safe default."), ForeColor = Theme.Muted, Location = new Point(24, 418), Size = new Size(650, 42) };
            tab.Controls.AddRange(new Control[] { intro, keyLabel, _key, reveal, _remember, _test, delete, source, account, planLabel, _apiPlan, planInfo });
        }

        private void BuildThemeTab(TabPage tab)
        {
            // One row per palette key, 43 px apart. For example, key index 2 puts its label at y
            // 109 and its button at y 103. The button's Tag holds the key that ChooseColor reads.
            for (int i = 0; i < ThemePalette.Keys.Length; i++)
            {
                string key = ThemePalette.Keys[i];
                var label = new Label { Text = ThemePalette.DisplayName(i), ForeColor = Theme.Text, AutoSize = true, Location = new Point(22, 23 + i * 43) };
                var select = Theme.SecondaryButton(L.T("AUSWÄHLEN", "SELECT"), 115);
                select.Location = new Point(187, 17 + i * 43); select.Tag = key;
                select.Click += ChooseColor;
                _colorButtons[key] = select;
                tab.Controls.Add(label); tab.Controls.Add(select);
            }
            _themePreview = new Panel { Location = new Point(330, 18), Size = new Size(350, 300), BorderStyle = BorderStyle.FixedSingle };
            var note = new Label
            {
                Text = L.T("Die Vorschau verwendet bereits die automatisch korrigierten Farben.\r\nMindestkontrast: 4,5:1 für normale und 3:1 für große Schrift.", "The preview already uses automatically corrected colors.\r\nMinimum contrast: 4.5:1 for normal and 3:1 for large text."),
                ForeColor = Theme.Muted, Location = new Point(330, 330), Size = new Size(350, 55)
            };
            var reset = Theme.SecondaryButton(L.T("STANDARDFARBEN", "DEFAULT COLORS"), 160); reset.Location = new Point(330, 395);
            // Resetting goes through the built-in standard preset, so it also selects that preset,
            // marks the theme changed and clears the preset-dirty flag.
            reset.Click += delegate { ApplyPresetById(ThemePresetStore.StandardId); _correctionInfo.Text = L.T("Standardfarben wiederhergestellt.", "Default colors restored."); };
            _correctionInfo = new Label { Text = L.T("Alle aktuellen Farbpaarungen erfüllen den Mindestkontrast.", "All current color pairs meet the minimum contrast."), ForeColor = Theme.Accent, Location = new Point(330, 438), Size = new Size(350, 40) };
            tab.Controls.Add(_themePreview); tab.Controls.Add(note); tab.Controls.Add(reset); tab.Controls.Add(_correctionInfo);
            // Paints the new buttons and the theme preview from SelectedTheme.
            RefreshThemeEditor();
        }

        private void BuildPresetsTab(TabPage tab)
        {
            tab.Controls.Add(new Label { Text = L.T("Gespeichertes Theme-Preset", "Saved theme preset"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 24) });
            _presetCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 48), Size = new Size(430, 28), BackColor = Theme.PanelLight, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10) };
            // Changing the selection only updates buttons, info and preview. The colors change
            // only when LOAD PRESET is clicked.
            _presetCombo.SelectedIndexChanged += delegate { UpdatePresetButtons(); };
            var load = Theme.Button(L.T("PRESET LADEN", "LOAD PRESET"), 145); load.Location = new Point(470, 45);
            load.Click += delegate { ApplySelectedPreset(); };
            var saveNew = Theme.SecondaryButton(L.T("ALS NEUES SPEICHERN", "SAVE AS NEW"), 165); saveNew.Location = new Point(24, 102);
            saveNew.Click += delegate { SavePresetAsNew(); };
            _presetUpdate = Theme.SecondaryButton(L.T("PRESET AKTUALISIEREN", "UPDATE PRESET"), 175); _presetUpdate.Location = new Point(199, 102);
            _presetUpdate.Click += delegate { UpdatePreset(); };
            _presetRename = Theme.SecondaryButton(L.T("UMBENENNEN", "RENAME"), 130); _presetRename.Location = new Point(384, 102);
            _presetRename.Click += delegate { RenamePreset(); };
            _presetDelete = Theme.SecondaryButton(L.T("LÖSCHEN", "DELETE"), 115); _presetDelete.Location = new Point(524, 102);
            _presetDelete.Click += delegate { DeletePreset(); };
            var import = Theme.SecondaryButton(L.T("PRESET IMPORTIEREN", "IMPORT PRESET"), 165); import.Location = new Point(24, 151);
            import.Click += delegate { ImportPreset(); };
            _presetExport = Theme.SecondaryButton(L.T("PRESET EXPORTIEREN", "EXPORT PRESET"), 165); _presetExport.Location = new Point(199, 151);
            _presetExport.Click += delegate { ExportPreset(); };
            _presetInfo = new Label { ForeColor = Theme.Muted, Location = new Point(24, 205), Size = new Size(615, 45) };
            // Every new text starts in the normal color; ShowPresetError sets the error color after
            // its text.
            _presetInfo.TextChanged += delegate { _presetInfo.ForeColor = Theme.Muted; };
            _presetPreview = new Panel { Location = new Point(24, 265), Size = new Size(615, 145), BackColor = Theme.Panel, BorderStyle = BorderStyle.FixedSingle };
            var note = new Label { Text = L.T("Eingebaute Presets sind geschützt. Eigene Presets können aktualisiert, umbenannt, gelöscht und als portable JSON-Datei ausgetauscht werden.", "Built-in presets are protected. Custom presets can be updated, renamed, deleted, and exchanged as portable JSON files."), ForeColor = Theme.Muted, Location = new Point(24, 425), Size = new Size(630, 42) };
            tab.Controls.AddRange(new Control[] { _presetCombo, load, saveNew, _presetUpdate, _presetRename, _presetDelete, import, _presetExport, _presetInfo, _presetPreview, note });
            // Selects the constructor's active preset id. If no preset has that id, nothing is
            // selected.
            RefreshPresetList(_selectedPresetId);
            // While a load warning exists, UpdatePresetButtons never rewrites this label, although
            // explicit messages from preset actions still replace it.
            if (!string.IsNullOrWhiteSpace(_presetStore.LoadWarning)) _presetInfo.Text = _presetStore.LoadWarning;
        }

        private ThemePreset SelectedPreset()
        {
            // Returns null before the combo exists (during construction) and when nothing is
            // selected.
            return _presetCombo == null ? null : _presetCombo.SelectedItem as ThemePreset;
        }

        /// <summary>
        /// Reloads all presets from the store and reselects by id. Every preset action calls it so
        /// the list reflects renames, deletions and imports.
        /// </summary>
        private void RefreshPresetList(string selectId)
        {
            if (_presetCombo == null) return;
            var all = _presetStore.All();
            _presetCombo.BeginUpdate(); _presetCombo.Items.Clear();
            foreach (var preset in all) _presetCombo.Items.Add(preset);
            _presetCombo.EndUpdate();
            // Ids are matched case-insensitively. When nothing matches, as after a delete with
            // null, index -1 leaves the combo empty.
            var selected = all.FirstOrDefault(p => string.Equals(p.Id, selectId, StringComparison.OrdinalIgnoreCase));
            _presetCombo.SelectedItem = selected; if (selected == null) _presetCombo.SelectedIndex = -1;
            UpdatePresetButtons(); BuildPresetPreview();
        }

        private void UpdatePresetButtons()
        {
            ThemePreset preset = SelectedPreset();
            // Built-in presets allow only export. With no selection, all four buttons are
            // disabled.
            bool custom = preset != null && !preset.IsBuiltIn;
            if (_presetUpdate != null) _presetUpdate.Enabled = custom;
            if (_presetRename != null) _presetRename.Enabled = custom;
            if (_presetDelete != null) _presetDelete.Enabled = custom;
            if (_presetExport != null) _presetExport.Enabled = preset != null;
            if (_presetInfo != null && string.IsNullOrWhiteSpace(_presetStore.LoadWarning))
            {
                // Unsaved color changes take priority over the selection state. Only after that is
                // the missing, built-in or custom preset text chosen.
                if (_presetDirty) _presetInfo.Text = L.T("Farben geändert – noch nicht in einem Preset gespeichert.", "Colors changed – not yet saved to a preset.");
                else if (preset == null) _presetInfo.Text = L.T("Benutzerdefiniertes Theme ohne Preset.", "Custom theme without a preset.");
                else _presetInfo.Text = preset.IsBuiltIn ? L.T("Eingebautes, schreibgeschütztes Preset.", "Built-in, read-only preset.") : L.T("Eigenes Preset – Änderungen können gespeichert werden.", "Custom preset – changes can be saved.");
            }
            BuildPresetPreview();
        }

        /// <summary>
        /// Draws the working colors, not the colors of the preset chosen in the combo. The swatches
        /// therefore show what APPLY would save.
        /// </summary>
        private void BuildPresetPreview()
        {
            if (_presetPreview == null) return;
            _presetPreview.SuspendLayout();
            Theme.ClearControls(_presetPreview);
            _presetPreview.BackColor = SelectedTheme.Background;
            for (int i = 0; i < ThemePalette.Keys.Length; i++)
            {
                string key = ThemePalette.Keys[i];
                // Five swatches per row, 117 px apart horizontally and 58 px apart vertically. For
                // example, key index 7 lands in column 2, row 1, at x 248 and y 74, with its label
                // 2 px below.
                var swatch = new Panel { BackColor = SelectedTheme.Get(key), Location = new Point(14 + (i % 5) * 117, 16 + (i / 5) * 58), Size = new Size(105, 25), BorderStyle = BorderStyle.FixedSingle };
                var label = new Label { Text = ThemePalette.DisplayName(i), ForeColor = SelectedTheme.Text, AutoEllipsis = true, Location = new Point(swatch.Left, swatch.Bottom + 2), Size = new Size(108, 20), Font = new Font("Segoe UI", 7.5f) };
                _presetPreview.Controls.Add(swatch); _presetPreview.Controls.Add(label);
            }
            _presetPreview.ResumeLayout();
        }

        private void ApplySelectedPreset()
        {
            var preset = SelectedPreset();
            if (preset == null) { ShowPresetError(L.T("Bitte zuerst ein Preset auswählen.", "Please select a preset first.")); return; }
            ApplyPresetById(preset.Id);
        }

        private void ApplyPresetById(string id)
        {
            var preset = _presetStore.Find(id);
            // An unknown id is ignored without any message.
            if (preset == null) return;
            // The palette is cloned so later color picks cannot change the stored preset. Loading
            // clears the preset-dirty flag because the colors now match the preset, and sets the
            // theme-dirty flag so Save reports a change.
            SelectedTheme = preset.Palette.Clone(); _selectedPresetId = preset.Id; _presetDirty = false; _themeDirty = true;
            RefreshThemeEditor(); RefreshPresetList(preset.Id);
            if (_presetInfo != null) _presetInfo.Text = L.T("Preset geladen. Mit ÜBERNEHMEN wird es auf das Programm angewendet.", "Preset loaded. Choose APPLY to apply it to the program.");
        }

        private void SavePresetAsNew()
        {
            using (var dialog = new PresetNameDialog(L.T("Neues Theme-Preset", "New theme preset"), string.Empty))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Creates the preset from the current working colors and selects it. Errors from
                // the store, such as a rejected name, are shown in place.
                try { var preset = _presetStore.Create(dialog.PresetName, SelectedTheme); _selectedPresetId = preset.Id; _presetDirty = false; RefreshPresetList(preset.Id); _presetInfo.Text = L.T("Neues Preset gespeichert.", "New preset saved."); }
                catch (Exception ex) { ShowPresetError(ex.Message); }
            }
        }

        private void UpdatePreset()
        {
            // Repeats the button-enable rule, so built-in presets cannot be overwritten even if
            // this is reached another way.
            var preset = SelectedPreset(); if (preset == null || preset.IsBuiltIn) return;
            var result = MessageBox.Show(this, L.T("Das ausgewählte Preset mit den aktuellen Farben überschreiben?", "Overwrite the selected preset with the current colors?"), L.T("Preset aktualisieren", "Update preset"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            // Overwrites the preset's colors with SelectedTheme. The working colors then match it
            // again, so the preset-dirty flag is cleared.
            try { _presetStore.Update(preset.Id, SelectedTheme); _selectedPresetId = preset.Id; _presetDirty = false; RefreshPresetList(preset.Id); _presetInfo.Text = L.T("Preset aktualisiert.", "Preset updated."); }
            catch (Exception ex) { ShowPresetError(ex.Message); }
        }

        private void RenamePreset()
        {
            var preset = SelectedPreset(); if (preset == null || preset.IsBuiltIn) return;
            using (var dialog = new PresetNameDialog(L.T("Theme-Preset umbenennen", "Rename theme preset"), preset.Name))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A rename touches neither the colors nor either dirty flag.
                try { _presetStore.Rename(preset.Id, dialog.PresetName); RefreshPresetList(preset.Id); _presetInfo.Text = L.T("Preset umbenannt.", "Preset renamed."); }
                catch (Exception ex) { ShowPresetError(ex.Message); }
            }
        }

        private void DeletePreset()
        {
            var preset = SelectedPreset(); if (preset == null || preset.IsBuiltIn) return;
            var result = MessageBox.Show(this, L.T("Das Preset „" + preset.Name + "“ dauerhaft löschen?", "Permanently delete preset “" + preset.Name + "”?"), L.T("Preset löschen", "Delete preset"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            // The working colors now belong to no preset, so the preset-dirty flag is set. Save
            // will then record no active preset.
            try { _presetStore.Delete(preset.Id); _selectedPresetId = null; _presetDirty = true; RefreshPresetList(null); _presetInfo.Text = L.T("Preset gelöscht. Die aktuellen Farben bleiben bis zum Schließen erhalten.", "Preset deleted. Current colors remain until closing."); }
            catch (Exception ex) { ShowPresetError(ex.Message); }
        }

        private void ImportPreset()
        {
            using (var dialog = new OpenFileDialog { Title = L.T("Allador Theme-Preset importieren", "Import Allador theme preset"), Filter = L.T("Allador Theme-Preset (*.json)|*.json|Alle Dateien (*.*)|*.*", "Allador theme preset (*.json)|*.json|All files (*.*)|*.*"), CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The store adds the imported preset and returns it. It is then loaded exactly
                    // as LOAD PRESET would load it.
                    var preset = _presetStore.Import(dialog.FileName);
                    SelectedTheme = preset.Palette.Clone(); _selectedPresetId = preset.Id; _presetDirty = false; _themeDirty = true;
                    RefreshThemeEditor(); RefreshPresetList(preset.Id);
                    _presetInfo.Text = L.T("Preset importiert und geladen.", "Preset imported and loaded.");
                }
                catch (Exception ex) { ShowPresetError(ex.Message); }
            }
        }

        private void ExportPreset()
        {
            var preset = SelectedPreset();
            if (preset == null) { ShowPresetError(L.T("Bitte zuerst ein Preset auswählen.", "Please select a preset first.")); return; }
            // The suggested file name comes from the preset name. OverwritePrompt asks before
            // replacing an existing file.
            using (var dialog = new SaveFileDialog { Title = L.T("Allador Theme-Preset exportieren", "Export Allador theme preset"), Filter = "JSON (*.json)|*.json", FileName = SafePresetFileName(preset.Name), DefaultExt = "json", AddExtension = true, OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { _presetStore.Export(preset.Id, dialog.FileName); _presetInfo.Text = L.T("Preset erfolgreich exportiert.", "Preset exported successfully."); }
                catch (Exception ex) { ShowPresetError(ex.Message); }
            }
        }

        /// <summary>
        /// Replaces every character that Windows forbids in file names with '_', then trims and
        /// adds ".json". For example "Dark/Blue " becomes "Dark_Blue.json". A null name uses the
        /// fixed fallback.
        /// </summary>
        private static string SafePresetFileName(string name)
        {
            string value = name ?? "Allador_Theme";
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Trim() + ".json";
        }

        private void ShowPresetError(string message)
        {
            // Only this message is drawn in the error color; the next text resets it.
            if (_presetInfo != null) { _presetInfo.Text = message; _presetInfo.ForeColor = SelectedTheme.Error; }
            // The error goes both to the info label and to a modal message box.
            MessageBox.Show(this, message, L.T("Theme-Preset", "Theme preset"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void BuildStartupTab(TabPage tab)
        {
            var intro = new Label { Text = L.T("Wie soll der Universal Track Link Finder beim nächsten Programmstart erscheinen?", "How should Universal Track Link Finder appear the next time it starts?"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 28) };
            _startEmpty = new RadioButton { Text = L.T("Komplett leer starten", "Start completely empty"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(28, 88) };
            _startLast = new RadioButton { Text = L.T("Letzten Sucheintrag wiederherstellen", "Restore the last search"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(28, 132) };
            bool restore = _storage.LoadStartWithLastSearch();
            // Exactly one of the two radio buttons starts checked. Save stores only whether
            // _startLast is checked.
            _startEmpty.Checked = !restore; _startLast.Checked = restore;
            var note = new Label { Text = L.T("Die Wiederherstellung verwendet ausschließlich den lokalen Cache und startet keine neue API-Suche.", "Restoration only uses the local cache and does not start a new API lookup."), ForeColor = Theme.Muted, Location = new Point(28, 184), Size = new Size(620, 45) };
            tab.Controls.AddRange(new Control[] { intro, _startEmpty, _startLast, note });
        }

        private void BuildInfoTab(TabPage tab)
        {
            string version = typeof(SettingsForm).Assembly.GetName().Version.ToString(3);
            var title = new Label { Text = "Universal Track Link Finder (by Allador) – v" + version, ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 14), AutoSize = true, Location = new Point(24, 22) };
            var intro = new Label { Text = AppInformation.Intro(), ForeColor = Theme.Text, Location = new Point(24, 64), Size = new Size(650, 55) };
            var platforms = new Label { Text = AppInformation.PlatformList(), ForeColor = Theme.Muted, Location = new Point(24, 128), Size = new Size(650, 105), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            var notice = new Label { Text = AppInformation.Notice(), ForeColor = Theme.Muted, Location = new Point(24, 248), Size = new Size(650, 62) };
            var source = new LinkLabel { Text = "Powered by MusicLink", AutoSize = true, Location = new Point(24, 324), LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent };
            source.LinkClicked += delegate { try { Process.Start("https://musiclink.one/"); } catch { } };
            // Starts from the stored flag and is written back only by Save.
            _showStartupInfo = new CheckBox { Text = L.T("Info beim Programmstart anzeigen", "Show information at application startup"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 372), Checked = _storage.LoadShowStartupInfo() };
            var restoreInfo = new Label { Text = L.T("Hier kann ein zuvor abgeschalteter Starthinweis wieder aktiviert werden.", "A previously disabled startup notice can be enabled again here."), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(44, 402) };
            tab.Controls.AddRange(new Control[] { title, intro, platforms, notice, source, _showStartupInfo, restoreInfo });
        }

        /// <summary>
        /// Shared click handler for every SELECT button. The Tag of the sender names the palette
        /// key to edit.
        /// </summary>
        private void ChooseColor(object sender, EventArgs e)
        {
            Button button = sender as Button; if (button == null) return;
            string key = button.Tag as string;
            var dialog = new ColorDialog { Color = SelectedTheme.Get(key), FullOpen = true, AnyColor = true };
            using (dialog)
            {
                // Cancelling the color dialog returns before anything changes, so the dirty flags
                // stay as they were.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SelectedTheme.Set(key, dialog.Color);
            }
            // The whole palette is checked after each pick and adjusted in place where pairs fall
            // short of the contrast minimum. Every entry in the list is named in the info text.
            List<string> corrections; SelectedTheme.EnsureAccessible(out corrections);
            _themeDirty = true;
            // Any confirmed pick counts as leaving the selected preset, even if the same color was
            // chosen again.
            _presetDirty = true;
            _correctionInfo.Text = corrections.Count == 0 ? L.T("Farbe übernommen – alle Kontraste sind gültig.", "Color applied – all contrast ratios are valid.") : L.T("Automatisch korrigiert: ", "Automatically corrected: ") + string.Join(", ", corrections.ToArray());
            RefreshThemeEditor();
            UpdatePresetButtons();
        }

        private void RefreshThemeEditor()
        {
            foreach (var pair in _colorButtons)
            {
                pair.Value.BackColor = SelectedTheme.Get(pair.Key);
                // BestText picks a readable text color for the new button background, so each
                // button doubles as a swatch.
                pair.Value.ForeColor = ThemePalette.BestText(pair.Value.BackColor);
                pair.Value.Text = L.T("AUSWÄHLEN", "SELECT");
            }
            BuildPreview();
            // Both previews are redrawn so the theme tab and the presets tab always show the same
            // working colors.
            BuildPresetPreview();
        }

        private void BuildPreview()
        {
            _themePreview.SuspendLayout();
            Theme.ClearControls(_themePreview);
            _themePreview.BackColor = SelectedTheme.Background;
            // The docked header fills the top 66 px. The row at y 88 and the sample error at y 238
            // are placed below it by fixed coordinates.
            var header = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = SelectedTheme.Header };
            header.Controls.Add(new Label { Text = "Universal Track Link Finder", ForeColor = SelectedTheme.Accent, Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(14, 12) });
            header.Controls.Add(new Label { Text = L.T("Vorschau", "Preview"), ForeColor = SelectedTheme.Text, AutoSize = true, Location = new Point(15, 39) });
            var row = new Panel { Location = new Point(15, 88), Size = new Size(318, 126), BackColor = SelectedTheme.Panel };
            row.Controls.Add(new Label { Text = "Spotify", ForeColor = SelectedTheme.Text, Font = new Font("Segoe UI Semibold", 10), AutoSize = true, Location = new Point(14, 13) });
            row.Controls.Add(new Label { Text = "https://open.spotify.com/track/…", ForeColor = SelectedTheme.Muted, AutoSize = true, Location = new Point(14, 43) });
            var button = new Button { Text = L.T("KOPIEREN", "COPY"), FlatStyle = FlatStyle.Flat, BackColor = SelectedTheme.Accent, ForeColor = SelectedTheme.ButtonText, Location = new Point(188, 76), Size = new Size(112, 34) };
            button.FlatAppearance.BorderSize = 0; row.Controls.Add(button);
            var error = new Label { Text = L.T("Beispiel für eine Fehlermeldung", "Example error message"), ForeColor = SelectedTheme.Error, AutoSize = true, Location = new Point(16, 238) };
            _themePreview.Controls.Add(row); _themePreview.Controls.Add(error); _themePreview.Controls.Add(header);
            _themePreview.ResumeLayout();
        }

        private async Task TestKey()
        {
            string key = _key.Text.Trim();
            // A key made only of spaces counts as empty and sends no request.
            if (key.Length == 0) { ShowStatus(L.T("Bitte zuerst einen API-Key eingeben.", "Please enter an API key first."), true); return; }
            // While busy, the test button, APPLY and the key box are disabled, so the key cannot
            // be edited or saved during the request.
            SetBusy(true);
            ShowStatus(L.T("API-Key wird mit einer MusicLink-Anfrage getestet ...", "Testing API key with a MusicLink request ..."), false);
            // The request runs on a worker task, and the await continues on the UI thread where
            // labels are updated. SessionApiKey is set only when TestApiKey returns without
            // throwing.
            try { await Task.Factory.StartNew(delegate { _client.TestApiKey(key); }); SessionApiKey = key; ShowStatus(L.T("✓ API-Key ist gültig.", "✓ API key is valid."), false); }
            catch (MusicLinkApiException ex) { ShowStatus(ex.Message, true); }
            catch (MusicLinkProtocolException ex) { ShowStatus(ex.Message, true); }
            catch { ShowStatus(L.T("API-Key konnte nicht getestet werden.", "The API key could not be tested."), true); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Writes every setting in order and closes with OK. A missing key while "save" is checked,
        /// or a write error, keeps the dialog open.
        /// </summary>
        private void Save()
        {
            string key = _key.Text.Trim();
            // Set before any write, so an empty box clears the session key even if the save later
            // stops.
            SessionApiKey = key.Length == 0 ? null : key;
            try
            {
                if (_remember.Checked)
                {
                    // Returns before anything is written, so an empty key never reaches storage
                    // when saving is requested.
                    if (key.Length == 0) { ShowStatus(L.T("Zum Speichern bitte einen API-Key eingeben.", "Please enter an API key before saving."), true); return; }
                    _storage.SaveApiKey(key);
                }
                else
                {
                    // Unchecking the box removes any previously stored key.
                    _storage.DeleteApiKey();
                }
                // The palette is corrected again before writing, so the stored values meet the
                // contrast rules. The list of corrections is not shown here.
                List<string> corrections; SelectedTheme.EnsureAccessible(out corrections);
                _storage.SaveThemeValues(SelectedTheme.ToValues());
                _storage.SaveStartWithLastSearch(_startLast.Checked);
                _storage.SaveShowStartupInfo(_showStartupInfo.Checked);
                // An empty selection stores "free". Otherwise the displayed item text, such as
                // "Pro", is stored.
                _storage.SaveMusicLinkPlan(_apiPlan.SelectedItem == null ? "free" : _apiPlan.SelectedItem.ToString());
                // An active preset is recorded only when the colors still match it. Otherwise null
                // is stored.
                _presetStore.SaveActive(_presetDirty ? null : _selectedPresetId);
                ThemeChanged = _themeDirty;
            }
            catch (UnauthorizedAccessException) { ShowWriteError(); return; }
            catch (IOException) { ShowWriteError(); return; }
            // Reached only after every write above has succeeded. The two caught write errors
            // return earlier, and any other exception leaves this method.
            DialogResult = DialogResult.OK; Close();
        }

        private void ShowWriteError()
        {
            MessageBox.Show(this, L.T("Einstellungen konnten nicht neben der EXE gespeichert werden.\r\n\r\nBitte verschieben Sie den Programmordner an einen beschreibbaren Ort.", "Settings could not be saved next to the EXE.\r\n\r\nPlease move the application folder to a writable location."), L.T("Ordner nicht beschreibbar", "Folder is not writable"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Deletes the stored key at once, without waiting for APPLY. It also clears the box and
        /// the checkbox, so a later APPLY will not save the key again.
        /// </summary>
        private void Delete()
        {
            try { _storage.DeleteApiKey(); _key.Clear(); _remember.Checked = false; SessionApiKey = null; ShowStatus(L.T("API-Key wurde gelöscht. Die Theme-Einstellungen bleiben erhalten.", "API key deleted. Theme settings were preserved."), false); }
            catch (UnauthorizedAccessException) { ShowStatus(L.T("Der API-Key konnte nicht gelöscht werden.", "The API key could not be deleted."), true); }
            catch (IOException) { ShowStatus(L.T("Der API-Key konnte nicht gelöscht werden.", "The API key could not be deleted."), true); }
        }

        private void SetBusy(bool busy) { _test.Enabled = !busy; _save.Enabled = !busy; _key.Enabled = !busy; UseWaitCursor = busy; }
        /// <summary>
        /// Colors come from the working palette, so status text already uses the colors being
        /// edited.
        /// </summary>
        private void ShowStatus(string text, bool error) { _status.Text = text; _status.ForeColor = error ? SelectedTheme.Error : SelectedTheme.Accent; }

        /// <summary>
        /// Forces every palette color to one mid-grey, so every pair fails the contrast check and
        /// must be corrected. It then redraws and pumps messages. It returns true only if each tab
        /// built its controls and counts as expected, and if the corrected text/background and
        /// button-text/accent pairs reach 4.5:1. SelectedTheme is left replaced by the test
        /// palette.
        /// </summary>
        public bool RunSettingsSelfTest()
        {
            ThemePalette test = ThemePalette.Defaults();
            Color low = Color.FromArgb(100, 100, 100);
            foreach (string key in ThemePalette.Keys) test.Set(key, low);
            List<string> corrections; test.EnsureAccessible(out corrections);
            SelectedTheme = test;
            RefreshThemeEditor(); Application.DoEvents();
            return _colorButtons.Count == ThemePalette.Keys.Length && _themePreview.Controls.Count >= 3 && _presetCombo != null && _presetCombo.Items.Count >= 4 && _presetPreview != null && _presetPreview.Controls.Count == ThemePalette.Keys.Length * 2 && _startEmpty != null && _startLast != null && _startEmpty.Checked != _startLast.Checked && _showStartupInfo != null && AppInformation.PlatformList().Contains("SoundCloud") && PlatformNames.KnownCount == 20 && _apiPlan != null && _apiPlan.SelectedIndex >= 0 && corrections.Count > 0 && ThemePalette.Contrast(test.Text, test.Background) >= 4.5 && ThemePalette.Contrast(test.ButtonText, test.Accent) >= 4.5;
        }
    }
}
