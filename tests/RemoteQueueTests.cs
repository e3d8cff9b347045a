/*
 * Tests posting a message to a remote queue over HTTP instead of sending it by SMTP. Post builds
 * an SMTP server entry with relay credentials and posts the test mail to a local HTTP peer, and
 * Reply wraps an inner fragment in the XML envelope the peer answers with. The first test decodes
 * the base64 PostData of the single authorized request and checks that the delivery headers come
 * before the message. The theory checks that a reply without a NoError code fails with the reply's
 * own message, or with a fixed fallback text when the reply has no code.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class RemoteQueueTests
    {
        private static Task Post(HttpPeer peer)
        {
            ServerConfig server = new ServerConfig("smtp.example.com", 587) { User = "relay", Password = "pw" };
            // AsTask(default) turns the async action into a Task with no cancellation token, so
            // xUnit can await it and Assert.ThrowsAnyAsync can take it.
            return new SmtpConnection().PostToRemoteQueueAsync(server, HttpJobs.Mail(), "queue1", peer.Url + "queue/post", "admin", "qpw").AsTask(default);
        }

        private static string Reply(string inner)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EAResponseBody><QueueResponse>" + inner + "</QueueResponse></EAResponseBody>";
        }

        [Fact]
        public async Task PostsQueueRequestWithDeliveryHeadersBeforeTheMessage()
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer(Reply("<ResponseCode>NoError</ResponseCode>"))))
            {
                await Post(peer);

                // Single fails the test unless exactly one request carried authorization.
                HttpPeerRequest request = HttpJobs.Authorized(peer).Single();
                Assert.Equal("POST /queue/post text/xml", request.Method + " " + request.Path + " " + request.Headers["Content-Type"]);
                Assert.Equal(HttpJobs.Basic("admin:qpw"), request.Headers["Authorization"]);
                Assert.Contains("<QueueRequest><Instance>queue1</Instance><PostData>", request.BodyText);
                string data = Encoding.UTF8.GetString(Convert.FromBase64String(
                    Regex.Match(request.BodyText, "<PostData>([^<]+)</PostData>").Groups[1].Value));
                Assert.StartsWith("X-Delivery-Server:;host=\"smtp.example.com\";\r\n\tport=\"587\";\r\n\tuser=\"relay\";\r\n\tpassword=\"pw\";\r\n\t", data);
                Assert.Contains("\tdrafts=\"drafts\";\r\nX-SaveCopy:true\r\nX-Charset:utf-8\r\nX-DeliveryNotification:0\r\n" +
                    "X-Sender:<tester@example.com>\r\nX-Rcpt-To:<one@example.com>\r\n", data);
                // Searching only from X-Rcpt-To onward requires the Subject header to appear after
                // the delivery headers, inside the message itself.
                Assert.Contains("Subject: Http job\r\n", data.Substring(data.IndexOf("X-Rcpt-To:")));
            }
        }

        [Theory]
        [InlineData("<ResponseCode>ErrorQueueFull</ResponseCode><ResponseMessage>Queue is full</ResponseMessage>", "Queue is full")]
        [InlineData("<ResponseMessage>no code</ResponseMessage>", "500 server internal error!")]
        public async Task ReplyWithoutNoErrorFailsWithItsMessage(string reply, string message)
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer(Reply(reply))))
            {
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => Post(peer));

                Assert.Equal(message, error.Message);
                // Only the ErrorQueueFull row expects an SmtpProtocolException carrying that code;
                // for the row without a code, a null ErrorCode or any other exception type meets
                // the null expectation.
                Assert.Equal(reply.Contains("ErrorQueueFull") ? "ErrorQueueFull" : null, (error as SmtpProtocolException)?.ErrorCode);
            }
        }
    }
}
