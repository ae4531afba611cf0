/*
 * Checks one http(s) link with a single GET and turns the outcome into a LinkCheckResult whose
 * State is Available, Redirected, Unavailable or Uncertain. Check validates the URL and sets up
 * the request. Every HTTP response goes to FromResponse, which maps the status code, whether
 * GetResponse returned it or a WebException carried it. Failures without any response become
 * Uncertain. A cancellation token aborts the request through a registration, and the catch checks
 * it again so that an abort surfaces as cancellation rather than as a connection failure.
 */
using System;
using System.Net;
using System.Threading;

namespace ElvoNo
{
    /// <summary>
    /// Outcome of one check. Detail is a sentence for the user, and FinalUrl is set only in the
    /// Redirected state.
    /// </summary>
    public sealed class LinkCheckResult
    {
        public LinkCheckState State { get; set; }
        /// <summary>
        /// The final HTTP status; null when no response came.
        /// </summary>
        public int? HttpStatus { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Where the link ended after a redirect; null otherwise.
        /// </summary>
        public string FinalUrl { get; set; }
    }

    /// <summary>
    /// Checks whether a platform link is reachable with one GET request. Only the status is read,
    /// not the page; whether the page shows the right track is left to the user.
    /// </summary>
    public sealed class LinkChecker
    {
        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout, so the same limit applies to getting the
        /// response and to reading its stream.
        /// </summary>
        private readonly int _timeoutMilliseconds;
        public LinkChecker(int timeoutMilliseconds) { _timeoutMilliseconds = timeoutMilliseconds; }

        /// <summary>
        /// The same rules hold for every platform. A cancelled token ends the check with
        /// OperationCanceledException, also while a request is in flight.
        /// </summary>
        public LinkCheckResult Check(string platform, string url, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Uri uri;
            // Rejects empty input, relative URLs and absolute URIs of any other scheme. For
            // example, spotify:track:… parses as absolute with scheme spotify, so it ends here as
            // Unavailable with no HttpStatus and no request sent.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return new LinkCheckResult { State = LinkCheckState.Unavailable, Detail = L.T("Kein gültiger http(s)-Link.", "Not a valid http(s) link.") };

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET"; request.UserAgent = "PririNia/3.0.0"; request.AllowAutoRedirect = true;
            request.Timeout = _timeoutMilliseconds; request.ReadWriteTimeout = _timeoutMilliseconds;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Cancelling the token calls Abort, which makes a pending GetResponse throw a
            // WebException. Disposing the registration removes the callback once the check is
            // over.
            using (token.Register(request.Abort))
            {
                try
                {
                    // HttpWebRequest throws WebException for 4xx and 5xx responses, so success and
                    // most error statuses arrive on different paths. Both paths end in
                    // FromResponse.
                    using (var response = (HttpWebResponse)request.GetResponse())
                        return FromResponse(uri, response);
                }
                catch (WebException ex)
                {
                    // Checked before the response is looked at, so an aborted request ends in
                    // OperationCanceledException instead of an Uncertain result.
                    token.ThrowIfCancellationRequested();
                    var response = ex.Response as HttpWebResponse;
                    // A WebException that carries a response, such as a 404, is mapped like a
                    // normal response, and that response is disposed afterwards.
                    if (response != null) using (response) return FromResponse(uri, response);
                    if (ex.Status == WebExceptionStatus.Timeout) return new LinkCheckResult { State = LinkCheckState.Uncertain, Detail = L.T("Zeitüberschreitung – bitte im Browser prüfen.", "Timed out – please check in the browser.") };
                    // Any other status, for example ConnectFailure for a refused port, is named
                    // inside the message.
                    return new LinkCheckResult { State = LinkCheckState.Uncertain, Detail = L.T("Keine Verbindung (" + ex.Status + ") – bitte im Browser prüfen.", "No connection (" + ex.Status + ") – please check in the browser.") };
                }
            }
        }

        private static LinkCheckResult FromResponse(Uri requested, HttpWebResponse response)
        {
            // Every result built here carries HttpStatus, unlike the validation and
            // connection-failure results in Check.
            int status = (int)response.StatusCode;
            var result = new LinkCheckResult { HttpStatus = status };
            if (status >= 200 && status < 300)
            {
                Uri final = response.ResponseUri;
                // Because redirects are followed automatically, ResponseUri is where the request
                // ended. The ordinal compare of AbsoluteUri means a target that differs only in
                // path case still counts as a redirect. Example: /pages/moved/tidal/t1 answered at
                // /pages/ok gives Redirected, with FinalUrl set to the /pages/ok address.
                if (final == null || string.Equals(final.AbsoluteUri, requested.AbsoluteUri, StringComparison.Ordinal))
                {
                    result.State = LinkCheckState.Available;
                    result.Detail = L.T("Seite erreichbar.", "Page reachable.");
                }
                else
                {
                    result.State = LinkCheckState.Redirected;
                    result.FinalUrl = final.AbsoluteUri;
                    result.Detail = L.T("Weiterleitung auf ", "Redirected to ") + final.AbsoluteUri;
                }
            }
            else if (status == 404 || status == 410)
            {
                // Only 404 and 410 count as the page being definitely gone.
                result.State = LinkCheckState.Unavailable;
                result.Detail = L.T("Seite nicht gefunden (HTTP " + status + ").", "Page not found (HTTP " + status + ").");
            }
            else
            {
                result.State = LinkCheckState.Uncertain;
                // Every other non-2xx status stays Uncertain with a reason. For example, 401
                // yields "Access denied (HTTP 401)" plus the browser hint, and 400 falls through
                // to "Unexpected response".
                string reason = status == 401 || status == 403 ? L.T("Zugriff verweigert", "Access denied")
                    : status == 429 ? L.T("Zu viele Anfragen", "Too many requests")
                    : status >= 500 ? L.T("Serverfehler", "Server error")
                    : L.T("Unerwartete Antwort", "Unexpected response");
                result.Detail = reason + " (HTTP " + status + ")" + L.T(" – bitte im Browser prüfen.", " – please check in the browser.");
            }
            return result;
        }
    }
}
