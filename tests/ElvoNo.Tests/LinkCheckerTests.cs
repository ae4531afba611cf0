/*
 * Runs LinkChecker against the shared StandIn server's pages and against a closed local port. The
 * tests cover each result state, the refusal of non-http links and cancellation.
 */
using System;
using System.Threading;
using Xunit;

namespace ElvoNo.Tests
{
    public class LinkCheckerTests
    {
        [Fact]
        public void CheckGivesAvailableRedirectedUnavailableAndRefusesNonHttp()
        {
            // English texts are selected first; the state checks themselves do not depend on the
            // language.
            L.SetLanguage("en"); var stub = StandIn.Shared; var checker = new LinkChecker(10000);

            var ok = checker.Check("deezer", stub.BaseUrl + "/pages/ok/deezer/t1", CancellationToken.None);
            Assert.Equal(LinkCheckState.Available, ok.State);
            Assert.Equal(200, ok.HttpStatus);
            Assert.Null(ok.FinalUrl);

            // This path redirects to /pages/ok, so the state is Redirected and FinalUrl is that
            // target.
            var moved = checker.Check("tidal", stub.BaseUrl + "/pages/moved/tidal/t1", CancellationToken.None);
            Assert.Equal(LinkCheckState.Redirected, moved.State);
            Assert.Equal(stub.BaseUrl + "/pages/ok", moved.FinalUrl);

            var missing = checker.Check("youtube_music", stub.BaseUrl + "/pages/missing/x", CancellationToken.None);
            Assert.Equal(LinkCheckState.Unavailable, missing.State);
            Assert.Equal(404, missing.HttpStatus);

            // A spotify: URI is refused before any request is made, so no status is set.
            var notHttp = checker.Check("spotify", "spotify:track:4cJuI8tOMXTBAE2NifRMzT", CancellationToken.None);
            Assert.Equal(LinkCheckState.Unavailable, notHttp.State);
            Assert.Null(notHttp.HttpStatus);
        }

        [Fact]
        public void OtherStatusAndNoResponseAreUncertainAndCancellationEndsTheCheck()
        {
            var stub = StandIn.Shared; var checker = new LinkChecker(5000);
            // The resolve endpoint answers 401, which maps to Uncertain while keeping the status.
            var unauthorized = checker.Check("musiclink", stub.BaseUrl + "/v2/resolve?q=x", CancellationToken.None);
            Assert.Equal(LinkCheckState.Uncertain, unauthorized.State);
            Assert.Equal(401, unauthorized.HttpStatus);

            // Port 1 on the loopback address is expected to refuse the connection, which gives
            // Uncertain with no status.
            var refused = checker.Check("deezer", "http://127.0.0.1:1/", CancellationToken.None);
            Assert.Equal(LinkCheckState.Uncertain, refused.State);
            Assert.Null(refused.HttpStatus);

            using (var cancel = new CancellationTokenSource())
            {
                // The token is cancelled before the call, so Check throws at its first line
                // without sending a request.
                cancel.Cancel();
                Assert.Throws<OperationCanceledException>(() => checker.Check("deezer", stub.BaseUrl + "/pages/ok", cancel.Token));
            }
        }
    }
}
