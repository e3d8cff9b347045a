/*
 * Drives the EWS send flow against a local HttpPeer. It checks the SOAP CreateItem body, the
 * Authorization header, the save-copy and impersonation parts, how a response code other than
 * NoError becomes an exception, and which server forms lead to a request. Post joins the HttpJobs
 * helpers: it builds the server, lets the test adjust it, sends a fixed mail and returns the one
 * request that carried credentials. HttpJobs.Answer sends a 401 challenge to the first request,
 * which has no credentials.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class EwsTests
    {
        /// <summary>
        /// Builds a three-segment dotted token whose middle segment is the JSON in base64url form:
        /// padding is stripped, '+' becomes '-' and '/' becomes '_'. The first and last segments
        /// are fixed text.
        /// </summary>
        private static string Jwt(string json)
        {
            return "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";
        }

        /// <summary>
        /// Single fails the test unless exactly one request carried an Authorization header,
        /// meaning the flow retried with credentials once.
        /// </summary>
        private static async Task<HttpPeerRequest> Post(HttpPeer peer, SmtpConnection connection, Action<ServerConfig> setup)
        {
            ServerConfig server = HttpJobs.Server(SendProtocol.ExchangeEWS, peer);
            setup(server);
            await HttpJobs.Send(connection, server, HttpJobs.Mail());
            return HttpJobs.Authorized(peer).Single();
        }

        [Fact]
        public async Task PostsSoapCreateItemWithTheMessageAsBase64MimeContent()
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer()))
            {
                HttpPeerRequest request = await Post(peer, new SmtpConnection(), s => s.User = "corp\\user");

                Assert.Equal("POST /ews/exchange.asmx text/xml", request.Method + " " + request.Path + " " + request.Headers["Content-Type"]);
                Assert.Equal(HttpJobs.Basic("corp\\user:secret"), request.Headers["Authorization"]);
                Assert.Contains("<CreateItem MessageDisposition=\"SendAndSaveCopy\"", request.BodyText);
                Assert.Contains("<t:DistinguishedFolderId Id=\"sentitems\" >", request.BodyText);
                // The message travels as base64 inside MimeContent. The regex captures the text up
                // to the closing tag, and decoding it gives back the MIME text.
                string mime = Encoding.UTF8.GetString(Convert.FromBase64String(
                    Regex.Match(request.BodyText, "<t:MimeContent CharacterSet=\"utf-8\" >\\s*([^<]+)</t:MimeContent>").Groups[1].Value));
                Assert.Contains("Subject: Http job\r\n", mime);
                Assert.Contains("Hello over HTTP.", mime);
            }
        }

        [Theory]
        [InlineData(false, AuthType.AuthLogin, "", null, null)]
        [InlineData(true, AuthType.AuthLogin, "boss@example.com", null, "boss@example.com")]
        [InlineData(true, AuthType.AuthLogin, "<boss@example.com>", null, "boss@example.com")]
        [InlineData(true, AuthType.XOAUTH2, "", "{\"aud\":\"mail\"}", "user@example.com")]
        [InlineData(true, AuthType.XOAUTH2, "", "not a token", "user@example.com")]
        [InlineData(true, AuthType.XOAUTH2, "", "{\"upn\":\"me@example.com\"}", null)]
        [InlineData(true, AuthType.XOAUTH2, "", "{\"unique_name\":\"me\"}", null)]
        public async Task SoapFollowsSaveCopyImpersonationAndToken(bool saveCopy, AuthType auth, string impersonated, string claims, string principal)
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer()))
            {
                SmtpConnection connection = new SmtpConnection { SaveCopy = saveCopy };
                // A null claims value keeps the plain password "secret". JSON claims are wrapped
                // into a token by Jwt, and any other text is sent as the token unchanged.
                string token = claims == null ? "secret" : claims.StartsWith("{") ? Jwt(claims) : claims;
                HttpPeerRequest request = await Post(peer, connection, s =>
                {
                    s.User = "user@example.com";
                    s.AuthType = auth;
                    s.EWSImpersonatedUser = impersonated;
                    s.Password = token;
                });

                // Parse throws on malformed XML, so every case also proves the SOAP body stays
                // well formed once addresses are inserted.
                System.Xml.Linq.XDocument.Parse(request.BodyText);
                Assert.Equal(auth == AuthType.XOAUTH2 ? "Bearer " + token : HttpJobs.Basic("user@example.com:secret"), request.Headers["Authorization"]);
                Assert.Contains(saveCopy ? "MessageDisposition=\"SendAndSaveCopy\"" : "MessageDisposition=\"SendOnly\"", request.BodyText);
                Assert.Equal(saveCopy, request.BodyText.Contains("sentitems"));
                // The expected principal is the impersonated user with its angle brackets removed.
                // Under XOAUTH2 with no impersonated user, it is the account address when the
                // token is not a JWT or lacks upn and unique_name. When the token has either
                // claim, no principal is expected, so no anchor header and no impersonation
                // element.
                Assert.Equal(principal, request.Headers["X-AnchorMailbox"]);
                Assert.Equal(principal != null, request.BodyText.Contains(
                    "<t:ExchangeImpersonation><t:ConnectingSID><t:PrincipalName>" + principal + "</t:PrincipalName>"));
                Assert.Equal(principal != null, request.BodyText.Contains("<t:Mailbox><t:EmailAddress>" + principal + "</t:EmailAddress></t:Mailbox>"));
            }
        }

        [Fact]
        public async Task ResponseCodeOtherThanNoErrorFailsWithCodeAndMessageText()
        {
            // The peer replies with response code ErrorAccessDenied. The code is expected in
            // ErrorCode and the MessageText in the exception Message.
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer(string.Format(HttpJobs.EwsOk, "ErrorAccessDenied", "Access is denied."))))
            {
                SmtpProtocolException error = await Assert.ThrowsAsync<SmtpProtocolException>(
                    () => Post(peer, new SmtpConnection(), s => { }));
                Assert.Equal("ErrorAccessDenied", error.ErrorCode);
                Assert.Equal("Access is denied.", error.Message);
            }
        }

        [Fact]
        public async Task UrlServerIsUsedAsGivenAndOtherConnectTypesUseHttps()
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer()))
            {
                // A server given as a full URL is used as is, so its path replaces the default EWS
                // path.
                HttpPeerRequest request = await Post(peer, new SmtpConnection(), s => s.Server = peer.Url + "mail/service.asmx");
                Assert.Equal("/mail/service.asmx", request.Path);

                // Clearing first means the Empty check below only sees what the second attempt
                // recorded.
                peer.Requests.Clear();
                // With ConnectSSLAuto and a host:port server, the flow uses https, which this
                // plain HTTP peer cannot serve. The send fails with a WebException and no request
                // is recorded.
                await Assert.ThrowsAsync<WebException>(() => Post(peer, new SmtpConnection(), s => s.ConnectType = ConnectionType.ConnectSSLAuto));
                Assert.Empty(peer.Requests);
            }
        }
    }
}
