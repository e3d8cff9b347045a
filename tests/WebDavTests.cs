/*
 * Tests the ExchangeWebDav send path against an HttpPeer. Peer scripts the server: a Basic
 * challenge for requests without credentials, chosen statuses for PUTs, cookies for the form login
 * and 201 for everything else. Send configures the server through HttpJobs and sends one mail. The
 * tests check the methods, credentials, path, body and Destination of the requests that
 * HttpJobs.Authorized returns. They also check the form login and retry after a 440, and the
 * failures.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class WebDavTests
    {
        /// <summary>
        /// A peer that challenges requests without credentials, answers the authorized PUTs with
        /// the given statuses in turn (the last one repeats), the form login with the given number
        /// of cookies, and everything else with 201.
        /// </summary>
        private static HttpPeer Peer(int[] puts, int cookies = 0)
        {
            // The counter is captured by the handler and counts authorized PUTs over the life of
            // the peer: with {440, 201}, the first PUT gets 440 and every later one 201.
            int put = 0;
            return new HttpPeer(r =>
            {
                // The form login gets a 200 carrying the requested number of cookies, whether or
                // not it has credentials.
                if (r.Path == "/exchweb/bin/auth/owaauth.dll")
                {
                    HttpPeerResponse login = new HttpPeerResponse();
                    for (int i = 0; i < cookies; i++)
                    {
                        login.Cookies.Add(new Cookie("session" + i, "v" + i));
                    }
                    return login;
                }
                // A request without an Authorization header gets a 401 with a Basic challenge, so
                // a send succeeds only by answering with credentials.
                if (r.Headers["Authorization"] == null)
                {
                    return new HttpPeerResponse { Status = 401, Authenticate = "Basic realm=\"mail\"" };
                }
                // Requests other than PUT, such as PROPPATCH and MOVE, always get 201.
                return new HttpPeerResponse { Status = r.Method == "PUT" ? puts[Math.Min(put++, puts.Length - 1)] : 201 };
            });
        }

        private static Task Send(HttpPeer peer, string bcc = "")
        {
            ServerConfig server = HttpJobs.Server(SendProtocol.ExchangeWebDav, peer);
            // The backslash in the user name is expected percent-encoded as %5C in the form login
            // body.
            server.User = "corp\\user";
            server.Drafts = "Drafts";
            return HttpJobs.Send(new SmtpConnection(), server, HttpJobs.Mail(bcc));
        }

        /// <summary>
        /// The "r&amp;d" case checks that the Bcc address is XML-escaped in the PROPPATCH body, and
        /// an empty Bcc means no PROPPATCH at all.
        /// </summary>
        [Theory]
        [InlineData("hidden@example.com", "PUT PROPPATCH MOVE")]
        [InlineData("r&d@example.com", "PUT PROPPATCH MOVE")]
        [InlineData("", "PUT MOVE")]
        public async Task PutsTheMessagePatchesBccAndMovesItToSubmission(string bcc, string methods)
        {
            using (HttpPeer peer = Peer(new[] { 201 }))
            {
                await Send(peer, bcc);

                HttpPeerRequest[] requests = HttpJobs.Authorized(peer).ToArray();
                Assert.Equal(methods, string.Join(" ", requests.Select(r => r.Method)));
                Assert.All(requests, r => Assert.Equal(HttpJobs.Basic("corp\\user:secret"), r.Headers["Authorization"]));
                Assert.All(requests, r => Assert.Equal(requests[0].Path, r.Path));
                // The message goes under exchange/user/Drafts with a name of hex digits and dots
                // ending in .eml.
                Assert.Matches("^/exchange/user/Drafts/[0-9a-f.]+\\.eml$", requests[0].Path);
                Assert.Equal("message/rfc822", requests[0].Headers["Content-Type"]);
                Assert.Contains("Subject: Http job\r\n", requests[0].BodyText);
                if (bcc.Length > 0)
                {
                    Assert.Contains("<header:bcc>" + bcc.Replace("&", "&amp;") + "</header:bcc>", requests[1].BodyText);
                }
                // MOVE sends the message to the submission URI under the same mailbox, given as an
                // absolute URL on the peer.
                Assert.Equal(peer.Url + "exchange/user/##DavMailSubmissionURI##/", requests.Last().Headers["Destination"]);
            }
        }

        [Fact]
        public async Task Http440LeadsToFormLoginAndOneMoreTryWithItsCookies()
        {
            // The first authorized PUT gets 440, which should trigger the form login. That login
            // returns two cookies, and the retried PUT gets 201.
            using (HttpPeer peer = Peer(new[] { 440, 201 }, 2))
            {
                await Send(peer);

                HttpPeerRequest login = peer.Requests.Single(r => r.Method == "POST");
                Assert.Equal("destination=" + Uri.EscapeDataString(peer.Url + "exchange/user") + "&username=corp%5Cuser&password=secret", login.BodyText);
                // This skips the PUT sent before the login, which carries no cookie, and keeps the
                // retried PUT and the MOVE.
                HttpPeerRequest[] after = HttpJobs.Authorized(peer).SkipWhile(r => r.Method == "PUT" && r.Headers["Cookie"] == null).ToArray();
                Assert.Equal("PUT MOVE", string.Join(" ", after.Select(r => r.Method)));
                Assert.All(after, r => Assert.Equal("session0=v0; session1=v1", r.Headers["Cookie"]));
            }
        }

        /// <summary>
        /// Each case expects an error with no MOVE. A second 440 after a login with two cookies
        /// gives "(440)" after 2 PUTs. A login with only one cookie gives the login message after 1
        /// PUT. A 500 gives "(500)" after 1 PUT.
        /// </summary>
        [Theory]
        [InlineData(new[] { 440 }, 2, "(440)", 2)]
        [InlineData(new[] { 440 }, 1, "Failed to login to OWA FBA. Be sure your domain and password are correct.", 1)]
        [InlineData(new[] { 500 }, 2, "(500)", 1)]
        public async Task FailsOnHttpErrorsFailedLoginAndASecond440(int[] puts, int cookies, string message, int putCount)
        {
            using (HttpPeer peer = Peer(puts, cookies))
            {
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => Send(peer));

                Assert.Contains(message, error.Message);
                Assert.Equal(putCount, HttpJobs.Authorized(peer).Count(r => r.Method == "PUT"));
                Assert.DoesNotContain(HttpJobs.Authorized(peer), r => r.Method == "MOVE");
            }
        }
    }
}
