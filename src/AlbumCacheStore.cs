/*
 * Persists a string-keyed dictionary of AlbumResult values as one JSON file, album-cache.json, in
 * a given directory. Load treats a missing or unreadable file as an empty cache. Save writes to a
 * temporary file first, so the cache file is only replaced after the new content is fully written.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    public sealed class AlbumCacheStore
    {
        public string PathName { get; private set; }
        public AlbumCacheStore(string directory) { PathName = Path.Combine(directory, "album-cache.json"); }
        public Dictionary<string, AlbumResult> Load()
        {
            // Every dictionary returned compares keys ordinally, including the copy made from the
            // deserialized data.
            if (!File.Exists(PathName)) return new Dictionary<string, AlbumResult>(StringComparer.Ordinal);
            try {
                var cache = new JavaScriptSerializer { MaxJsonLength = 4194304 }
                    .Deserialize<Dictionary<string, AlbumResult>>(File.ReadAllText(PathName, Encoding.UTF8));
                return cache == null ? new Dictionary<string, AlbumResult>(StringComparer.Ordinal)
                    : new Dictionary<string, AlbumResult>(cache, StringComparer.Ordinal);
            } catch (Exception error) {
                // I/O, access and malformed-JSON errors give an empty cache; any other exception
                // type propagates to the caller.
                if (error is IOException || error is UnauthorizedAccessException ||
                    error is InvalidOperationException || error is ArgumentException)
                    return new Dictionary<string, AlbumResult>(StringComparer.Ordinal);
                throw;
            }
        }
        public void Save(Dictionary<string, AlbumResult> cache)
        {
            string temp = PathName + ".tmp";
            try {
                // The file is written as UTF-8 without a byte order mark, under the same
                // 4,194,304-character limit that Load uses.
                File.WriteAllText(temp, new JavaScriptSerializer { MaxJsonLength = 4194304 }.Serialize(cache), new UTF8Encoding(false));
                if (File.Exists(PathName)) {
                    // File.Replace swaps in the temp file and keeps the old content as .bak, which
                    // is then deleted; the finally block removes any temp file a failure leaves
                    // behind.
                    string backup = PathName + ".bak"; File.Replace(temp, PathName, backup, true);
                    if (File.Exists(backup)) File.Delete(backup);
                } else File.Move(temp, PathName);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
