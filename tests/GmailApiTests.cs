/*
 * Checks the Gmail API send: the message is posted as raw message/rfc822 with the password as a
 * bearer token, and HTTP error statuses come back as exceptions. Send points the server at the
 * peer's /gmail/send URL and replaces the password with a token before sending a fixed mail.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class GmailApiTests
    {
        private static Task Send(HttpPeer peer)
        {
            ServerConfig server = HttpJobs.Server(SendProtocol.GmailApi, peer);
            server.Password = "ya29.token";
            return HttpJobs.Send(new SmtpConnection(), server, HttpJobs.Mail());
        }

        [Fact]
        public async Task PostsTheMessageWithTheTokenAsBearer()
        {
            // This peer answers 200 to every request with no 401 challenge, so exactly one request
            // is expected.
            using (HttpPeer peer = new HttpPeer(r => HttpPeerResponse.Text("{\"id\":\"1\"}", 200, "application/json")))
            {
                await Send(peer);

                HttpPeerRequest request = peer.Requests.Single();
                Assert.Equal("POST /gmail/send message/rfc822", request.Method + " " + request.Path + " " + request.Headers["Content-Type"]);
                Assert.Equal("Bearer ya29.token", request.Headers["Authorization"]);
                Assert.Contains("Subject: Http job\r\n", request.BodyText);
                Assert.Contains("Hello over HTTP.", request.BodyText);
            }
        }

        [Theory]
        [InlineData(400, "{\"error\":\"invalid message\"}")]
        [InlineData(500, "")]
        public async Task HttpErrorFailsWithStatusAndBody(int status, string body)
        {
            using (HttpPeer peer = new HttpPeer(r => HttpPeerResponse.Text(body, status, "application/json")))
            {
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => Send(peer));

                // When the error reply has a body, it becomes an SmtpProtocolException carrying
                // the status name (400 gives BadRequest) and the body text. With an empty body,
                // the WebException for the 500 status is expected to surface instead.
                if (body.Length > 0)
                {
                    SmtpProtocolException protocolError = Assert.IsType<SmtpProtocolException>(error);
                    Assert.Equal(((HttpStatusCode)status).ToString(), protocolError.ErrorCode);
                    Assert.Equal(body, protocolError.Message);
                }
                else
                {
                    Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)Assert.IsType<WebException>(error).Response).StatusCode);
                }
            }
        }
    }
}
