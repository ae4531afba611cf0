/*
 * Resolves a track through the MusicLink HTTP API and turns HTTP and network failures into
 * MusicLinkApiException, which carries an optional status code and Retry-After seconds.
 * LookupSpotify and TestApiKey check a Spotify ID and pass it on to Lookup. Lookup builds the
 * resolve URL with LookupEndpoint, fetches the body with Send, and hands that body to
 * MusicLinkResponseParser.ParseForInput together with the original input. Send turns HTTP error
 * codes into messages through MapStatus, and transport failures through their WebExceptionStatus.
 * The only instance state is the timeout given to the constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ElvoNo
{
    /// <summary>
    /// StatusCode is set only when the server answered with an error status. It is null for a
    /// missing key, for timeouts and for connection failures.
    /// </summary>
    public sealed class MusicLinkApiException : Exception
    {
        public int? StatusCode { get; private set; }
        /// <summary>
        /// Holds a value only when the Retry-After header parses as a whole number of seconds. A
        /// missing header or a date form gives null.
        /// </summary>
        public int? RetryAfterSeconds { get; private set; }
        public MusicLinkApiException(string message, int? statusCode, int? retryAfterSeconds, Exception inner = null) : base(message, inner) { StatusCode = statusCode; RetryAfterSeconds = retryAfterSeconds; }
    }

    public sealed class MusicLinkClient
    {
        public const string BaseUrl = "https://api.musiclink.one/v2";
        public const string ApiKeyUrl = "https://musiclink.one/dashboard";
        private readonly int _timeoutMilliseconds;
        /// <summary>
        /// The value is in milliseconds and limits both waiting for the response and each read from
        /// the response stream.
        /// </summary>
        public MusicLinkClient(int timeoutMilliseconds) { _timeoutMilliseconds = timeoutMilliseconds; }

        public TrackResult LookupSpotify(string spotifyId, string apiKey)
        {
            // The key is checked before the ID, so a missing key is reported even when the ID is
            // also bad.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new MusicLinkApiException(L.T("Es ist kein MusicLink API-Key eingerichtet.", "No MusicLink API key is configured."), null, null, null);
            TrackLookupInput input; string error;
            // Input that parses but is not of the Spotify kind is rejected as well; the fallback
            // text covers a null error.
            if (!TrackLookupInput.TryParse(spotifyId, out input, out error) || input.Kind != TrackInputKind.Spotify)
                throw new ArgumentException(error ?? "Invalid Spotify track ID.", "spotifyId");
            return Lookup(input, apiKey);
        }

        public TrackResult Lookup(TrackLookupInput input, string apiKey)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Repeated here because Lookup is public and can be called without going through
            // LookupSpotify.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new MusicLinkApiException(L.T("Es ist kein MusicLink API-Key eingerichtet.", "No MusicLink API key is configured."), null, null, null);
            var endpoint = LookupEndpoint(input);
            var body = Send(endpoint, apiKey);
            return MusicLinkResponseParser.ParseForInput(body, input);
        }

        public static string LookupEndpoint(TrackLookupInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Spotify inputs are sent as a full track URL and other inputs as their raw query.
            // Either is escaped, so a query "x y" goes out as q=x%20y.
            string query = input.Kind == TrackInputKind.Spotify ? "https://open.spotify.com/track/" + input.SpotifyId : input.Query;
            // The environment variable replaces the whole base, including the version path, when
            // it is set.
            return (Environment.GetEnvironmentVariable("MUSICLINK_API_URL") ?? BaseUrl) + "/resolve?q=" + Uri.EscapeDataString(query) + "&type=track";
        }
        /// <summary>
        /// Runs a real lookup of a fixed track and discards the result. Success means the key
        /// worked; any failure surfaces as the exception from LookupSpotify.
        /// </summary>
        public void TestApiKey(string apiKey) { LookupSpotify("4cRdR5gRQAAFDC4DxrRGjM", apiKey); }
        private string Send(string endpoint, string apiKey)
        {
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "GET"; request.Accept = "application/json"; request.UserAgent = "PririNia/3.0.0";
            // Trimming keeps whitespace pasted around the key out of the header.
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + apiKey.Trim();
            request.Timeout = _timeoutMilliseconds; request.ReadWriteTimeout = _timeoutMilliseconds;
            // With decompression on, ReadToEnd gets plain JSON text whatever encoding the server
            // chose.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try { using (var response = (HttpWebResponse)request.GetResponse()) using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd(); }
            catch (WebException ex)
            {
                // Only protocol errors carry a response. DNS, connect, TLS and timeout failures
                // have none and fall through to the status checks below.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    // int.TryParse returns false for a missing header (null), so retry stays null.
                    var code = (int)response.StatusCode; int retryValue; int? retry = int.TryParse(response.Headers["Retry-After"], out retryValue) ? retryValue : (int?)null;
                    // Disposing the error response as the exception leaves releases its
                    // connection.
                    using (response) throw new MusicLinkApiException(MapStatus(code, retry), code, retry, ex);
                }
                if (ex.Status == WebExceptionStatus.Timeout) throw new MusicLinkApiException(L.T("Zeitüberschreitung. MusicLink benötigt bei der ersten Auflösung manchmal 10–15 Sekunden. Bitte erneut versuchen.", "Request timed out. The first MusicLink resolution can take 10–15 seconds. Please try again."), null, null, ex);
                if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure) throw new MusicLinkApiException(L.T("Keine Internetverbindung oder MusicLink ist nicht erreichbar.", "No internet connection, or MusicLink is unreachable."), null, null, ex);
                if (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure) throw new MusicLinkApiException(L.T("Die sichere Verbindung zu MusicLink konnte nicht hergestellt werden.", "Could not establish a secure connection to MusicLink."), null, null, ex);
                throw new MusicLinkApiException(L.T("MusicLink API nicht erreichbar.", "MusicLink API is unreachable."), null, null, ex);
            }
        }

        /// <summary>
        /// Returns the message for a status. For example, 429 with retryAfter 30 asks to retry in
        /// 30 seconds, 503 reports temporary unavailability with "HTTP 503", and 418 falls to the
        /// generic failure text.
        /// </summary>
        public static string MapStatus(int status, int? retryAfter)
        {
            switch (status) { case 400: return L.T("MusicLink hat die Anfrage abgelehnt. Bitte die Eingabe prüfen.", "MusicLink rejected the request. Please check the input."); case 401: return L.T("API-Key ungültig.", "Invalid API key."); case 403: return L.T("Zugriff verweigert. Bitte MusicLink-Tarif und API-Key prüfen.", "Access denied. Please check your MusicLink plan and API key."); case 404: return L.T("Track nicht gefunden.", "Track not found."); case 429: return retryAfter.HasValue ? L.T("Rate Limit erreicht. Bitte in " + retryAfter.Value + " Sekunden erneut versuchen.", "Rate limit reached. Please try again in " + retryAfter.Value + " seconds.") : L.T("Rate Limit erreicht. Bitte später erneut versuchen.", "Rate limit reached. Please try again later."); default: return status >= 500 ? L.T("MusicLink ist vorübergehend nicht verfügbar (HTTP " + status + ").", "MusicLink is temporarily unavailable (HTTP " + status + ").") : L.T("MusicLink-Anfrage fehlgeschlagen (HTTP " + status + ").", "MusicLink request failed (HTTP " + status + ")."); }
        }
    }
}
