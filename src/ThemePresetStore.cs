/*
 * Keeps user theme presets in memory and writes them, with the active preset ID, as one JSON file.
 * They are listed after four fixed built-in presets. Load fills the list from the file, or, when
 * no file exists, migrates a previous theme that differs from the defaults into a new preset.
 * Until Load runs the list is empty, so a Save before it writes an empty list. Every change
 * rewrites the whole file through Save and AtomicWrite. Presets are matched by ID ignoring case,
 * and names must be unique across built-in and user presets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    /// <summary>Persists user-defined color presets and lists them together with the built-in ones.</summary>
    public sealed class ThemePresetStore
    {
        /// <summary>
        /// Load starts from this ID, and Delete falls back to it when the active preset is removed.
        /// </summary>
        public const string StandardId = "builtin-allador-standard";
        private readonly string _path;
        /// <summary>
        /// A file whose JSON is over 4 MB fails to parse. Load reports that as a read warning and
        /// Import as an import error.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        private readonly List<ThemePreset> _userPresets = new List<ThemePreset>();
        /// <summary>
        /// Can be null: Load sets null for an empty stored ID or a failed read, and SaveActive sets
        /// it for an unknown ID. Save writes null as an empty string, which the next Load reads
        /// back as null.
        /// </summary>
        public string ActivePresetId { get; set; }
        /// <summary>
        /// Cleared by every Load and every Save.
        /// </summary>
        public string LoadWarning { get; private set; }

        public ThemePresetStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path");
            // The path is resolved once, so a later change of working directory does not move the
            // file.
            _path = Path.GetFullPath(path);
        }

        public void Load(Dictionary<string, string> previousTheme)
        {
            // Resetting first keeps a reload from mixing with earlier state. StandardId stays
            // active when there is neither a file nor a migration.
            _userPresets.Clear();
            LoadWarning = null;
            ActivePresetId = StandardId;
            if (File.Exists(_path))
            {
                try
                {
                    var root = _serializer.DeserializeObject(File.ReadAllText(_path, Encoding.UTF8)) as Dictionary<string, object>;
                    // This exception is caught below, which turns a wrong format into a warning
                    // with no user presets.
                    if (root == null || GetString(root, "format") != "allador-theme-presets") throw new ThemePresetException(L.T("Die Theme-Preset-Datei ist ungültig.", "The theme preset file is invalid."));
                    var active = GetString(root, "active_preset_id");
                    object presetsValue;
                    if (root.TryGetValue("presets", out presetsValue) && presetsValue is object[])
                        foreach (var item in (object[])presetsValue)
                        {
                            var parsed = ParsePreset(item as Dictionary<string, object>, false);
                            // Entries that ParsePreset rejects are dropped. A later entry whose ID
                            // or name repeats an earlier one, or whose name equals a built-in
                            // name, is skipped, so the first wins. A name over 50 characters makes
                            // ValidateName throw, which aborts the whole load.
                            if (parsed != null && !_userPresets.Any(p => string.Equals(p.Id, parsed.Id, StringComparison.OrdinalIgnoreCase)) && !NameExists(parsed.Name, null)) _userPresets.Add(parsed);
                        }
                    // An ID that matches no preset leaves StandardId active.
                    if (string.IsNullOrWhiteSpace(active)) ActivePresetId = null;
                    else if (Find(active) != null) ActivePresetId = active;
                }
                catch (ThemePresetException ex)
                {
                    // The file is not rewritten here, so it stays as it is until the next Save.
                    LoadWarning = ex.Message;
                    _userPresets.Clear();
                    ActivePresetId = null;
                }
                catch (Exception ex)
                {
                    // Only these failure types become a warning; any other exception propagates to
                    // the caller.
                    if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException)
                    {
                        LoadWarning = L.T("Die Theme-Preset-Datei konnte nicht gelesen werden: ", "The theme preset file could not be read: ") + ex.Message;
                        _userPresets.Clear(); ActivePresetId = null; return;
                    }
                    throw;
                }
            }
            else if (previousTheme != null && previousTheme.Count > 0)
            {
                var previous = ThemePalette.FromValues(previousTheme);
                // A previous theme equal to the defaults on every key creates nothing, and
                // StandardId stays active.
                if (!SamePalette(previous, ThemePalette.Defaults()))
                {
                    var migrated = new ThemePreset { Id = NewId(), Name = L.T("Bisheriges benutzerdefiniertes Theme", "Previous custom theme"), Palette = previous, IsBuiltIn = false };
                    _userPresets.Add(migrated);
                    ActivePresetId = migrated.Id;
                    // On an IO or access failure, the migrated preset stays in memory and active
                    // and only a warning is set. The next successful Save writes it.
                    try { Save(); } catch (Exception ex) { if (ex is IOException || ex is UnauthorizedAccessException) LoadWarning = L.T("Das bisherige Theme wurde übernommen, konnte aber noch nicht als Preset-Datei gespeichert werden.", "The previous theme was migrated but could not yet be saved as a preset file."); else throw; }
                }
            }
        }

        /// <summary>
        /// A new list is built on each call: built-ins first, then user presets in the order they
        /// were added.
        /// </summary>
        public List<ThemePreset> All() { var result = BuiltIns(); result.AddRange(_userPresets); return result; }
        public ThemePreset Find(string id) { return All().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)); }

        public ThemePreset Create(string name, ThemePalette palette)
        {
            var trimmed = ValidateName(name);
            if (NameExists(trimmed, null)) throw new ThemePresetException(L.T("Ein Preset mit diesem Namen existiert bereits.", "A preset with this name already exists."));
            // The stored palette is the result of CorrectedClone, not the caller's palette object.
            var preset = new ThemePreset { Id = NewId(), Name = trimmed, Palette = CorrectedClone(palette), IsBuiltIn = false };
            AddActiveAndSave(preset); return preset;
        }

        public void Update(string id, ThemePalette palette)
        {
            var preset = _userPresets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            // Only user presets are searched, so both a built-in ID and an unknown ID end up here.
            if (preset == null) throw new ThemePresetException(L.T("Eingebaute Presets können nicht überschrieben werden.", "Built-in presets cannot be overwritten."));
            preset.Palette = CorrectedClone(palette); ActivePresetId = preset.Id; Save();
        }

        public void Rename(string id, string name)
        {
            var preset = _userPresets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (preset == null) throw new ThemePresetException(L.T("Eingebaute Presets können nicht umbenannt werden.", "Built-in presets cannot be renamed."));
            var trimmed = ValidateName(name);
            // Excluding the preset's own ID lets it keep its name or change only the letter case.
            if (NameExists(trimmed, preset.Id)) throw new ThemePresetException(L.T("Ein Preset mit diesem Namen existiert bereits.", "A preset with this name already exists."));
            preset.Name = trimmed; Save();
        }

        public void Delete(string id)
        {
            var preset = _userPresets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (preset == null) throw new ThemePresetException(L.T("Eingebaute Presets können nicht gelöscht werden.", "Built-in presets cannot be deleted."));
            _userPresets.Remove(preset);
            // Removing the active preset makes the built-in standard active, so the saved ID never
            // points at a deleted preset.
            if (string.Equals(ActivePresetId, id, StringComparison.OrdinalIgnoreCase)) ActivePresetId = StandardId;
            Save();
        }

        /// <summary>
        /// An ID that Find does not know is stored as null rather than kept.
        /// </summary>
        public void SaveActive(string id) { ActivePresetId = Find(id) == null ? null : id; Save(); }
        public void Export(string id, string path)
        {
            var preset = Find(id);
            if (preset == null) throw new ThemePresetException(L.T("Bitte zuerst ein Preset auswählen.", "Please select a preset first."));
            // A single export carries the singular format tag that Import checks for, not the
            // plural tag Load expects. Its id is written but replaced on import.
            var data = PresetObject(preset); data["format"] = "allador-theme-preset"; data["version"] = 1;
            AtomicWrite(path, _serializer.Serialize(data));
        }

        public ThemePreset Import(string path)
        {
            try
            {
                var root = _serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (root == null || GetString(root, "format") != "allador-theme-preset") throw new ThemePresetException(L.T("Die Datei ist kein gültiges Allador Theme-Preset.", "The file is not a valid Allador theme preset."));
                var imported = ParsePreset(root, false);
                if (imported == null) throw new ThemePresetException(L.T("Das Theme-Preset enthält ungültige Daten.", "The theme preset contains invalid data."));
                // A fresh ID on every import means importing the same file twice never collides by
                // ID. The name is made unique too.
                imported.Id = NewId(); imported.Name = UniqueImportName(imported.Name); imported.IsBuiltIn = false;
                AddActiveAndSave(imported); return imported;
            }
            catch (ThemePresetException) { throw; }
            catch (Exception ex) { if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException) throw new ThemePresetException(L.T("Das Preset konnte nicht importiert werden: ", "The preset could not be imported: ") + ex.Message); throw; }
        }

        public void Save()
        {
            // The warning is cleared before writing, so it stays cleared even if the write then
            // throws.
            LoadWarning = null;
            // Only user presets are written; built-ins are rebuilt in code each time.
            var root = new Dictionary<string, object> { { "format", "allador-theme-presets" }, { "version", 1 }, { "active_preset_id", ActivePresetId ?? string.Empty }, { "presets", _userPresets.Select(PresetObject).ToArray() } };
            AtomicWrite(_path, _serializer.Serialize(root));
        }

        /// <summary>
        /// Adds the preset as the active one and saves; a failed save takes it back out, so a
        /// retry does not add a duplicate.
        /// </summary>
        private void AddActiveAndSave(ThemePreset preset)
        {
            var previousActive = ActivePresetId; _userPresets.Add(preset); ActivePresetId = preset.Id;
            try { Save(); } catch { _userPresets.Remove(preset); ActivePresetId = previousActive; throw; }
        }

        /// <summary>
        /// Both callers in this class pass false for builtIn.
        /// </summary>
        private ThemePreset ParsePreset(Dictionary<string, object> source, bool builtIn)
        {
            if (source == null) return null;
            var id = GetString(source, "id"); var name = GetString(source, "name"); object colorsValue;
            // A missing name or colors object rejects the entry, while a missing id just gets a
            // new one.
            if (string.IsNullOrWhiteSpace(name) || !source.TryGetValue("colors", out colorsValue) || !(colorsValue is Dictionary<string, object>)) return null;
            var colors = (Dictionary<string, object>)colorsValue; var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in ThemePalette.Keys)
            {
                object raw;
                // Every key in ThemePalette.Keys must be a #RRGGBB string. "#45beb4" passes and is
                // stored as "#45BEB4"; "#FFF" or a missing key rejects the whole preset. Extra
                // keys are ignored.
                if (!colors.TryGetValue(key, out raw) || !(raw is string) || !Regex.IsMatch((string)raw, "^#[0-9A-Fa-f]{6}$")) return null;
                values[key] = ((string)raw).ToUpperInvariant();
            }
            return new ThemePreset { Id = string.IsNullOrWhiteSpace(id) ? NewId() : id, Name = ValidateName(name), IsBuiltIn = builtIn, Palette = ThemePalette.FromValues(values) };
        }
        private static Dictionary<string, object> PresetObject(ThemePreset preset) { return new Dictionary<string, object> { { "id", preset.Id }, { "name", preset.Name }, { "colors", preset.Palette.ToValues() } }; }
        /// <summary>
        /// IDs compare ordinally and names by current-culture rules, both ignoring case. A null
        /// exceptId excludes nothing.
        /// </summary>
        private bool NameExists(string name, string exceptId) { return All().Any(p => !string.Equals(p.Id, exceptId, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)); }
        /// <summary>
        /// Tries "X", "X (Import)", then "X (Import 2)" up to "X (Import 999)", then a random
        /// six-hex suffix; X is shortened so that the result keeps the 50-character limit
        /// ValidateName enforces.
        /// </summary>
        private string UniqueImportName(string source) { if (!NameExists(source, null)) return source; Func<string, string> fit = end => source.Substring(0, Math.Min(source.Length, 50 - end.Length)).TrimEnd() + end; var suffix = fit(L.T(" (Import)", " (Import)")); if (!NameExists(suffix, null)) return suffix; for (int i = 2; i < 1000; i++) { var candidate = fit(" (Import " + i + ")"); if (!NameExists(candidate, null)) return candidate; } return fit(" " + Guid.NewGuid().ToString("N").Substring(0, 6)); }
        /// <summary>
        /// For example, "  Night  " becomes "Night", while a name over 50 characters or one
        /// containing a tab throws.
        /// </summary>
        private static string ValidateName(string value) { var trimmed = (value ?? string.Empty).Trim(); if (trimmed.Length == 0 || trimmed.Length > 50 || trimmed.Any(char.IsControl)) throw new ThemePresetException(L.T("Der Presetname muss 1 bis 50 gültige Zeichen enthalten.", "The preset name must contain 1 to 50 valid characters.")); return trimmed; }
        /// <summary>
        /// A null palette starts from the defaults. The accessibility warnings are discarded.
        /// </summary>
        private static ThemePalette CorrectedClone(ThemePalette palette) { var clone = (palette ?? ThemePalette.Defaults()).Clone(); List<string> warnings; clone.EnsureAccessible(out warnings); return clone; }
        private static string NewId() { return "user-" + Guid.NewGuid().ToString("N"); }
        private static string GetString(Dictionary<string, object> source, string key) { object value; return source.TryGetValue(key, out value) ? value as string : null; }
        /// <summary>
        /// Two palettes are equal only when every key has the same ARGB value.
        /// </summary>
        private static bool SamePalette(ThemePalette first, ThemePalette second) { return ThemePalette.Keys.All(key => first.Get(key).ToArgb() == second.Get(key).ToArgb()); }
        private static List<ThemePreset> BuiltIns()
        {
            return new List<ThemePreset>
            {
                new ThemePreset { Id = StandardId, Name = "Allador Standard", IsBuiltIn = true, Palette = ThemePalette.FromValues(ThemePalette.Defaults().ToValues()) },
                BuiltIn("builtin-dark", "Dark", new[] { "#101416", "#171D20", "#1B2225", "#263034", "#F3F7F7", "#B8C2C3", "#45BEB4", "#000000", "#FF8E8E" }),
                BuiltIn("builtin-light", "Light", new[] { "#F3F6F6", "#E4ECEC", "#FFFFFF", "#D9E4E4", "#182021", "#4D5E60", "#006C67", "#FFFFFF", "#A40000" }),
                BuiltIn("builtin-high-contrast", "High Contrast", new[] { "#000000", "#000000", "#080808", "#161616", "#FFFFFF", "#D0D0D0", "#00FFFF", "#000000", "#FF8EB6" })
            };
        }
        /// <summary>
        /// values[i] is paired with Keys[i] by position, so each array above follows the order of
        /// ThemePalette.Keys.
        /// </summary>
        private static ThemePreset BuiltIn(string id, string name, string[] values) { var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); for (int i = 0; i < ThemePalette.Keys.Length; i++) dict[ThemePalette.Keys[i]] = values[i]; return new ThemePreset { Id = id, Name = name, IsBuiltIn = true, Palette = ThemePalette.FromValues(dict) }; }
        private static void AtomicWrite(string path, string content)
        {
            var full = Path.GetFullPath(path); var temp = full + ".tmp";
            try
            {
                // UTF8Encoding(false) writes the text without a byte-order mark.
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                if (File.Exists(full))
                {
                    var backup = full + ".bak";
                    // File.Replace swaps the new file in over the old one. The backup it makes is
                    // removed afterwards even if the replace throws.
                    try { File.Replace(temp, full, backup, true); }
                    finally { if (File.Exists(backup)) File.Delete(backup); }
                }
                else File.Move(temp, full);
            }
            finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
        }
    }
}
