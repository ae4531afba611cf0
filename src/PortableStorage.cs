	/*
	 * Keeps settings in an INI file and a track cache in a JSON file under one directory. Every
	 * settings call reads the whole INI into a case-insensitive section-to-key-to-value map,
	 * changes or reads one entry, and writes the entire map back if it changed anything. No state
	 * survives between calls except the directory and the serializer, so each call sees the file
	 * as it currently is. Read methods swallow I/O and access errors and return defaults, while
	 * save methods let them reach the caller. Each write goes to a temporary file first and is
	 * then moved over the target.
	 */
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Web.Script.Serialization;

	namespace ElvoNo
	{
	    /// <summary>
	    /// Portable, USB-safe storage layer for the standalone executable.
	    /// Nothing in this class touches the registry, AppData, ProgramData or
	    /// any machine-wide location: configuration and cache files live
	    /// exclusively in the given base directory. Moving that directory
	    /// therefore moves the stored state.
	    /// </summary>
	    public sealed class PortableStorage
	    {
	        private readonly string _baseDirectory;
	        /// <summary>
	        /// The limit is 4 * 1024 * 1024 = 4,194,304 characters. A larger cache file makes
	        /// deserialization throw, which LoadCache turns into an empty cache; a larger cache
	        /// makes SaveCache throw.
	        /// </summary>
	        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

	        public PortableStorage(string baseDirectory)
	        {
	            if (string.IsNullOrWhiteSpace(baseDirectory)) throw new ArgumentException("baseDirectory");
	            // A relative directory is resolved against the working directory once, at
	            // construction, so later working-directory changes do not move the files.
	            _baseDirectory = Path.GetFullPath(baseDirectory);
	        }

	        public string ConfigPath { get { return Path.Combine(_baseDirectory, "config.ini"); } }
	        public string CachePath { get { return Path.Combine(_baseDirectory, "cache.json"); } }
	        public string ThemePresetsPath { get { return Path.Combine(_baseDirectory, "theme-presets.json"); } }

	        public string LoadApiKey()
	        {
	            try
	            {
	                Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	                Dictionary<string, string> section;
	                string value;
	                // A whitespace-only value counts as no key, so callers only need to test for
	                // null.
	                if (ini.TryGetValue("MusicLink", out section) && section.TryGetValue("api_key", out value))
	                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	            }
	            catch (IOException) { }
	            catch (UnauthorizedAccessException) { }
	            // Reached when the file, the section or the key is missing, or when reading
	            // failed.
	            return null;
	        }

	        public void SaveApiKey(string apiKey)
	        {
	            // Blank input throws before the file is read, so a stored key is left untouched.
	            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException(L.T("Der API-Key ist leer.", "The API key is empty."));
	            // Line breaks are removed because a break inside the value would end the INI line,
	            // and the rest would be parsed as a separate entry.
	            string normalized = apiKey.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);
	            // Save methods catch nothing: if reading fails here, the exception reaches the
	            // caller and nothing is written.
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            Dictionary<string, string> section;
	            if (!ini.TryGetValue("MusicLink", out section))
	            {
	                section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                ini["MusicLink"] = section;
	            }
	            section["api_key"] = normalized;
	            SaveIni(ini);
	        }

	        public void DeleteApiKey()
	        {
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            // This drops the whole section, including any other keys in it. If no sections
	            // remain, SaveIni deletes config.ini.
	            ini.Remove("MusicLink");
	            SaveIni(ini);
	        }

	        public Dictionary<string, string> LoadThemeValues()
	        {
	            try
	            {
	                Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	                Dictionary<string, string> section;
	                if (ini.TryGetValue("Theme", out section))
	                    return new Dictionary<string, string>(section, StringComparer.OrdinalIgnoreCase);
	            }
	            catch (IOException) { }
	            catch (UnauthorizedAccessException) { }
	            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	        }

	        public void SaveThemeValues(Dictionary<string, string> values)
	        {
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            // A null or empty map removes the section instead of writing a bare header.
	            if (values == null || values.Count == 0)
	                ini.Remove("Theme");
	            else
	                ini["Theme"] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
	            SaveIni(ini);
	        }

	        public string LoadLanguage()
	        {
	            try
	            {
	                Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	                Dictionary<string, string> general;
	                string value;
	                // Only "en", in any casing, selects English. A missing file, a missing key,
	                // any other value or a read error all give "de".
	                if (ini.TryGetValue("General", out general) && general.TryGetValue("language", out value)
	                    && String.Equals(value, "en", StringComparison.OrdinalIgnoreCase))
	                    return "en";
	            }
	            catch (IOException) { }
	            catch (UnauthorizedAccessException) { }
	            return "de";
	        }

	        public void SaveLanguage(string language)
	        {
	            // Anything except "en" is stored as "de", so the file only ever holds one of these
	            // two values.
	            string normalized = String.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            Dictionary<string, string> general;
	            if (!ini.TryGetValue("General", out general))
	            {
	                general = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                ini["General"] = general;
	            }
	            general["language"] = normalized;
	            SaveIni(ini);
	        }

	        public bool LoadStartWithLastSearch()
	        {
	            try
	            {
	                Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	                Dictionary<string, string> general;
	                string value;
	                // Only the literal "true", in any casing, enables the option; values such as
	                // "1" or "yes" read as false.
	                return ini.TryGetValue("General", out general)
	                    && general.TryGetValue("restore_last_search", out value)
	                    && String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
	            }
	            catch (IOException) { }
	            catch (UnauthorizedAccessException) { }
	            return false;
	        }

	        public void SaveStartWithLastSearch(bool enabled)
	        {
	            SetGeneralValue("restore_last_search", enabled ? "true" : "false");
	        }

	        public bool LoadShowStartupInfo()
	        {
	            string value = LoadGeneralValue("show_startup_info");
	            // The default is the reverse of restore_last_search: only an explicit "false"
	            // disables the option, and a missing key or unreadable file gives true.
	            return !String.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
	        }

	        public void SaveShowStartupInfo(bool enabled)
	        {
	            SetGeneralValue("show_startup_info", enabled ? "true" : "false");
	        }

	        public string LoadMusicLinkPlan()
	        {
	            // A missing or blank value reaches NormalizePlan as null.
	            return MusicLinkPacing.NormalizePlan(LoadGeneralValue("musiclink_plan"));
	        }

	        public void SaveMusicLinkPlan(string plan)
	        {
	            // Saving uses the same normalization as loading, so a value written here reads
	            // back unchanged.
	            SetGeneralValue("musiclink_plan", MusicLinkPacing.NormalizePlan(plan));
	        }

	        public string LoadLastSearchId()
	        {
	            return LoadGeneralValue("last_spotify_id");
	        }

	        public string LoadLastSearchInput()
	        {
	            return LoadGeneralValue("last_search_input");
	        }

	        public void SaveLastSearch(string spotifyId, string originalInput)
	        {
	            // A blank id is ignored without error, leaving the stored search and
	            // last_result_mode as they were.
	            if (string.IsNullOrWhiteSpace(spotifyId)) return;
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            Dictionary<string, string> general;
	            if (!ini.TryGetValue("General", out general))
	            {
	                general = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                ini["General"] = general;
	            }
	            general["last_spotify_id"] = spotifyId.Trim();
	            // Example: id " abc " with a null input stores "abc" under both keys. Setting
	            // last_result_mode here makes the most recent save, track or album, decide which
	            // view is restored.
	            general["last_search_input"] = string.IsNullOrWhiteSpace(originalInput) ? spotifyId.Trim() : originalInput.Trim();
	            general["last_result_mode"] = "track";
	            SaveIni(ini);
	        }

	        public string LoadLastMode()
	        {
	            string v = LoadGeneralValue("last_result_mode");
	            // A missing, blank or unknown mode reads as "track".
	            return String.Equals(v, "album", StringComparison.OrdinalIgnoreCase) ? "album" : "track";
	        }

	        public void SaveLastMode(string mode)
	        {
	            SetGeneralValue("last_result_mode", String.Equals(mode, "album", StringComparison.OrdinalIgnoreCase) ? "album" : "track");
	        }

	        public string LoadLastAlbumKey()
	        {
	            return LoadGeneralValue("last_album_key");
	        }

	        public string LoadLastAlbumInput()
	        {
	            return LoadGeneralValue("last_album_input");
	        }

	        public void SaveLastAlbum(string albumKey, string originalInput)
	        {
	            // Mirrors SaveLastSearch for albums and switches the stored mode to "album",
	            // leaving the stored track search in place.
	            if (String.IsNullOrWhiteSpace(albumKey)) return;
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            Dictionary<string, string> general;
	            if (!ini.TryGetValue("General", out general))
	            {
	                general = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                ini["General"] = general;
	            }
	            general["last_album_key"] = albumKey.Trim();
	            general["last_album_input"] = String.IsNullOrWhiteSpace(originalInput) ? albumKey.Trim() : originalInput.Trim();
	            general["last_result_mode"] = "album";
	            SaveIni(ini);
	        }

	        /// <summary>
	        /// Returns null for a missing key, a blank value or a failed read, so each caller
	        /// applies its own default.
	        /// </summary>
	        private string LoadGeneralValue(string key)
	        {
	            try
	            {
	                Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	                Dictionary<string, string> general;
	                string value;
	                if (ini.TryGetValue("General", out general) && general.TryGetValue(key, out value))
	                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	            }
	            catch (IOException) { }
	            catch (UnauthorizedAccessException) { }
	            return null;
	        }

	        private void SetGeneralValue(string key, string value)
	        {
	            // Rereading the file before each change keeps values that other save calls wrote
	            // since the last read.
	            Dictionary<string, Dictionary<string, string>> ini = LoadIni();
	            Dictionary<string, string> general;
	            if (!ini.TryGetValue("General", out general))
	            {
	                general = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                ini["General"] = general;
	            }
	            general[key] = value;
	            SaveIni(ini);
	        }

	        public Dictionary<string, TrackResult> LoadCache()
	        {
	            try
	            {
	                // A missing cache file is normal on first run and yields an empty cache
	                // without an error.
	                if (!File.Exists(CachePath)) return NewCache();
	                string json = File.ReadAllText(CachePath, Encoding.UTF8);
	                Dictionary<string, TrackResult> cache = _serializer.Deserialize<Dictionary<string, TrackResult>>(json);

	                // Cached MusicLink website links are brought into their canonical form.
	                if (cache != null)
	                {
	                    foreach (TrackResult cached in cache.Values)
	                    {
	                        string link;
	                        // Entries are rewritten in place, and null entries or entries without
	                        // links are skipped. The canonical form exists only in memory until
	                        // SaveCache writes it back.
	                        if (cached != null && cached.Links != null && cached.Links.TryGetValue("musiclink", out link))
	                            cached.Links["musiclink"] = MusicLinkUrls.CanonicalizeWebsiteLink(link);
	                    }
	                }
	                // A file holding the JSON literal null deserializes to null and is replaced by
	                // an empty cache.
	                return cache ?? NewCache();
	            }
	            catch (Exception ex)
	            {
	                // These types cover read failures and deserializer rejections of bad or
	                // oversized JSON. Any other exception is rethrown with "throw;", which keeps
	                // its original stack trace.
	                if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException)
	                    return NewCache(); // corrupt cache is rebuilt lazily
	                throw;
	            }
	        }

	        public void SaveCache(Dictionary<string, TrackResult> cache)
	        {
	            // A null cache is written as an empty JSON object.
	            AtomicWrite(CachePath, _serializer.Serialize(cache ?? NewCache()));
	        }

	        private static Dictionary<string, TrackResult> NewCache()
	        {
	            // Keys are compared ordinally, so ids that differ only in case are separate
	            // entries.
	            return new Dictionary<string, TrackResult>(StringComparer.Ordinal);
	        }

	        private Dictionary<string, Dictionary<string, string>> LoadIni()
	        {
	            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
	            // A missing file yields an empty map, which every reader treats as all defaults.
	            if (!File.Exists(ConfigPath)) return result;

	            Dictionary<string, string> current = null;
	            foreach (string raw in File.ReadAllLines(ConfigPath, Encoding.UTF8))
	            {
	                string line = raw.Trim();
	                // Comments are recognised only at the start of a line; a ";" later in the line
	                // stays part of the value.
	                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
	                // Requiring a length above 2 keeps "[]" from naming an empty section; it falls
	                // to the key branch and is dropped because it has no "=". A repeated header
	                // reuses the earlier dictionary, so the keys of both blocks merge.
	                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
	                {
	                    string name = line.Substring(1, line.Length - 2).Trim();
	                    if (!result.TryGetValue(name, out current))
	                    {
	                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                        result[name] = current;
	                    }
	                }
	                else
	                {
	                    int eq = line.IndexOf('=');
	                    // Lines before the first header, lines without "=", and lines starting
	                    // with "=" are dropped. Splitting at the first "=" lets values contain
	                    // "=", so "api_key=a=b" gives the key "api_key" and the value "a=b". For a
	                    // duplicate key, the last line wins.
	                    if (current != null && eq > 0)
	                        current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
	                }
	            }
	            return result;
	        }

	        private void SaveIni(Dictionary<string, Dictionary<string, string>> ini)
	        {
	            // An empty map deletes the file instead of writing an empty one; for example,
	            // DeleteApiKey on a file that holds only [MusicLink].
	            if (ini == null || ini.Count == 0)
	            {
	                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
	                return;
	            }

	            var content = new StringBuilder();
	            // The three known sections come first in this order, then the other sections in
	            // dictionary order. LoadIni keeps no comments or blank lines, so each save removes
	            // them from the file.
	            string[] preferredOrder = { "General", "MusicLink", "Theme" };
	            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	            foreach (string name in preferredOrder)
	            {
	                Dictionary<string, string> values;
	                if (ini.TryGetValue(name, out values))
	                {
	                    AppendSection(content, name, values);
	                    written.Add(name);
	                }
	            }
	            foreach (KeyValuePair<string, Dictionary<string, string>> section in ini)
	                if (!written.Contains(section.Key)) AppendSection(content, section.Key, section.Value);

	            AtomicWrite(ConfigPath, content.ToString());
	        }

	        private static void AppendSection(StringBuilder content, string name, Dictionary<string, string> values)
	        {
	            // A blank line separates sections, and none is written before the first.
	            if (content.Length > 0) content.Append("\r\n");
	            content.Append('[').Append(name).Append("]\r\n");
	            foreach (KeyValuePair<string, string> pair in values)
	            {
	                // A null value is written as empty, and line breaks are stripped so a value
	                // cannot start a new line when the file is reread.
	                string value = (pair.Value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
	                content.Append(pair.Key).Append('=').Append(value).Append("\r\n");
	            }
	        }

	        private static void AtomicWrite(string path, string content)
	        {
	            // The temporary file sits beside the target in the same directory, so the replace
	            // or move stays on one volume.
	            string tempPath = path + ".tmp";
	            try
	            {
	                File.WriteAllText(tempPath, content, new UTF8Encoding(false));
	                if (File.Exists(path))
	                {
	                    string backupPath = path + ".bak";
	                    try
	                    {
	                        // File.Replace swaps the new content into place and moves the old
	                        // content to backupPath. The finally block deletes that backup even
	                        // when the replace throws, so no .bak file is left behind.
	                        File.Replace(tempPath, path, backupPath, true);
	                    }
	                    finally
	                    {
	                        if (File.Exists(backupPath)) File.Delete(backupPath);
	                    }
	                }
	                else
	                {
	                    // On the first write there is no target, so a plain move puts the file in
	                    // place.
	                    File.Move(tempPath, path);
	                }
	            }
	            finally
	            {
	                // The temporary file remains only if a step failed. Its deletion error is
	                // swallowed so that it cannot replace the exception already in flight.
	                if (File.Exists(tempPath))
	                {
	                    try { File.Delete(tempPath); } catch { }
	                }
	            }
	        }
	    }
	}
