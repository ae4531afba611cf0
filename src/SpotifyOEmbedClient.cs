/*
 * Looks up a cover image URL for a track by asking Spotify's oEmbed endpoint about the track's
 * "spotify" link. TryGetCoverUrl returns null instead of throwing when there is no such link, when
 * a web, IO, invalid-operation or argument error occurs, or when ParseCoverUrl finds no usable
 * thumbnail. Requests give up after 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    public sealed class SpotifyOEmbedClient
    {
        public string TryGetCoverUrl(TrackResult track)
        {
            if (track == null || track.Links == null) return null;
            string spotifyUrl;
            // The key lookup is case-sensitive only if the Links dictionary was built that way.
            if (!track.Links.TryGetValue("spotify", out spotifyUrl) || string.IsNullOrWhiteSpace(spotifyUrl)) return null;
            try
            {
                // An environment variable can replace the endpoint. The track link is escaped as a
                // single query value.
                var request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("SPOTIFY_OEMBED_URL") ?? "https://open.spotify.com/oembed") + "?url=" + Uri.EscapeDataString(spotifyUrl));
                request.Method = "GET"; request.Accept = "application/json"; request.UserAgent = "PririNia/3.0.0";
                request.Timeout = 15000; request.ReadWriteTimeout = 15000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return ParseCoverUrl(reader.ReadToEnd());
            }
            catch (WebException ex) { ex.Response?.Close(); return null; }
            catch (IOException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (ArgumentException) { return null; }
        }

        public static string ParseCoverUrl(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> source;
            // Malformed JSON is swallowed, and valid JSON that is not an object (an array, say)
            // becomes null through the as cast.
            try { source = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
            if (source == null) return null;
            object value;
            string candidate = source.TryGetValue("thumbnail_url", out value) ? value as string : null;
            Uri uri;
            if (string.IsNullOrWhiteSpace(candidate) || !Uri.TryCreate(candidate, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;
            return candidate;
        }
    }
}
