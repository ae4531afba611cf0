/*
 * Finds a large cover image URL for an album from its Apple Music link. TryGetLargestCoverUrl
 * checks the stored link and takes the numeric album id from its last path segment. It then
 * queries the iTunes lookup endpoint and passes the JSON body to ParseArtwork. ParseArtwork picks
 * the matching collection and rewrites its artwork URL to a larger size. Network, I/O and parse
 * failures that the methods catch yield null rather than an exception.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ElvoNo
{
    public static class AlbumArtworkClient
    {
        public static string TryGetLargestCoverUrl(AlbumResult album)
        {
            if (album == null || album.Links == null) return null;
            string appleUrl;
            // Without an apple_music entry in Links there is nothing to look up, so the result is
            // null.
            if (!album.Links.TryGetValue("apple_music", out appleUrl)) return null;
            Uri uri;
            // Only absolute http or https links on music.apple.com or geo.music.apple.com, matched
            // case-insensitively, pass; anything else returns null before any request is made.
            if (!Uri.TryCreate(appleUrl, UriKind.Absolute, out uri) ||
                ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                 (!string.Equals(uri.Host, "music.apple.com", StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(uri.Host, "geo.music.apple.com", StringComparison.OrdinalIgnoreCase))))
                return null;
            // For a path such as /us/album/some-name/123456/ the trailing slash is removed and the
            // last segment, 123456, becomes the id; a last segment that is not all digits rejects
            // the link.
            string path = uri.AbsolutePath.TrimEnd('/');
            string id = path.Split('/').LastOrDefault();
            if (string.IsNullOrWhiteSpace(id) || !Regex.IsMatch(id, "^[0-9]+$")) return null;
            try {
                // When the ITUNES_LOOKUP_URL environment variable is set, it replaces the base
                // endpoint; ?id= is appended either way, so the base should carry no query string
                // of its own.
                var request = (HttpWebRequest)WebRequest.Create(
                    (Environment.GetEnvironmentVariable("ITUNES_LOOKUP_URL") ?? "https://itunes.apple.com/lookup") + "?id=" + Uri.EscapeDataString(id));
                request.Method = "GET";
                request.Accept = "application/json";
                request.UserAgent = "PririNia/3.0.0";
                // Both the connection timeout and the stream read/write timeout are 15 seconds.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return ParseArtwork(reader.ReadToEnd(), id);
            } catch (WebException ex) {
                // A WebException for an error status can still carry a response, which is closed
                // here to release the connection.
                ex.Response?.Close();
                return null;
            } catch (IOException) {
                return null;
            } catch (InvalidOperationException) {
                return null;
            }
        }

        /// <summary>
        /// Walks the results array of the lookup JSON and returns the first entry whose
        /// collectionId, converted to a string, equals id ordinally and whose artworkUrl100 is
        /// non-blank; malformed JSON or any exception inside the method returns null.
        /// </summary>
        public static string ParseArtwork(string json, string id)
        {
            try {
                var serializer = new JavaScriptSerializer();
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object resultsValue;
                var results = root != null && root.TryGetValue("results", out resultsValue)
                    ? resultsValue as object[] : null;
                if (results == null) return null;
                foreach (var item in results) {
                    var entry = item as Dictionary<string, object>;
                    if (entry == null) continue;
                    object collection;
                    string collectionId = entry.TryGetValue("collectionId", out collection) && collection != null
                        ? Convert.ToString(collection) : null;
                    object artworkValue;
                    string artwork = entry.TryGetValue("artworkUrl100", out artworkValue)
                        ? artworkValue as string : null;
                    if (string.Equals(collectionId, id, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(artwork)) {
                        // A URL ending in .../100x100bb.jpg becomes .../3000x3000bb.jpg; a URL
                        // without a WxHbb. segment comes back unchanged.
                        return Regex.Replace(artwork, "/\\d+x\\d+bb\\.", "/3000x3000bb.", RegexOptions.IgnoreCase);
                    }
                }
            } catch { }
            return null;
        }
    }
}
