/*
 * Holds shared HTTP send helpers and tests that apply to every HTTP protocol. HttpJobs builds a
 * fixed mail and a server aimed at a local HttpPeer, answers the way a server needing credentials
 * does, and sends either the message object or its raw encoded bytes. HttpSendTests checks, for
 * EWS, WebDav and the Gmail API alike, the request each flow makes, the event order, progress
 * steps, the timeout and the refusals of missing settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    /// <summary>
    /// What the HTTP send tests share: a message, a server for a protocol and a peer that answers
    /// as the servers do.
    /// </summary>
    internal static class HttpJobs
    {
        /// <summary>
        /// A format string: {0} takes the response code and {1} the message text. Answer fills in
        /// NoError and an empty text by default.
        /// </summary>
        public const string EwsOk = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
            "<m:CreateItemResponse xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><m:ResponseMessages>" +
            "<m:CreateItemResponseMessage><m:ResponseCode>{0}</m:ResponseCode><m:MessageText>{1}</m:MessageText>" +
            "</m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>";

        /// <summary>
        /// A positive attachment size adds a zero-filled data.bin of that many bytes, which makes
        /// the message large enough to go out in several progress steps.
        /// </summary>
        public static SmtpMailMessage Mail(string bcc = "", int attachment = 0)
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("tester@example.com");
            mail.To = new AddressCollection("one@example.com");
            mail.Bcc = new AddressCollection(bcc);
            mail.Subject = "Http job";
            mail.TextBody = "Hello over HTTP.";
            if (attachment > 0)
            {
                mail.AddAttachment("data.bin", new byte[attachment]);
            }
            return mail;
        }

        public static ServerConfig Server(SendProtocol protocol, HttpPeer peer)
        {
            ServerConfig server = new ServerConfig(protocol == SendProtocol.GmailApi ? peer.Url + "gmail/send" : "127.0.0.1:" + peer.Port);
            server.Protocol = protocol;
            server.User = "user";
            server.Password = "secret";
            return server;
        }

        /// <summary>
        /// A 401 Basic challenge to a request without credentials, else 200 with the given body
        /// (an EWS NoError reply by default).
        /// </summary>
        public static Func<HttpPeerRequest, HttpPeerResponse> Answer(string body = null)
        {
            return r => r.Headers["Authorization"] == null
                ? new HttpPeerResponse { Status = 401, Authenticate = "Basic realm=\"mail\"" }
                : HttpPeerResponse.Text(body ?? string.Format(EwsOk, "NoError", ""));
        }

        public static string Basic(string userAndPassword)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPassword));
        }

        public static List<HttpPeerRequest> Authorized(HttpPeer peer)
        {
            // Filters under a lock on the Requests list, and ToList copies the matches, so later
            // additions to the list do not change the returned one.
            lock (peer.Requests)
            {
                return peer.Requests.Where(r => r.Headers["Authorization"] != null).ToList();
            }
        }

        public static Task Send(SmtpConnection connection, ServerConfig server, SmtpMailMessage mail, bool raw = false)
        {
            // In raw mode the already encoded bytes of the message are sent instead of the message
            // object. AsTask turns the returned async action into a Task the tests can await.
            return raw ? connection.SendRawMailAsync(server, mail.EncodedContent, null, null).AsTask(default)
                : connection.SendMailAsync(server, mail).AsTask(default);
        }
    }

    public class HttpSendTests
    {
        [Theory]
        [InlineData(SendProtocol.ExchangeEWS, false, "POST text/xml /ews/exchange.asmx")]
        [InlineData(SendProtocol.ExchangeEWS, true, "POST text/xml /ews/exchange.asmx")]
        [InlineData(SendProtocol.ExchangeWebDav, false, "PUT message/rfc822 /exchange/user/drafts/")]
        [InlineData(SendProtocol.ExchangeWebDav, true, "PUT message/rfc822 /exchange/user/drafts/")]
        [InlineData(SendProtocol.GmailApi, false, "POST message/rfc822 /gmail/send")]
        [InlineData(SendProtocol.GmailApi, true, "POST message/rfc822 /gmail/send")]
        public async Task EachProtocolReachesItsOwnFlow(SendProtocol protocol, bool raw, string expected)
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer()))
            {
                await HttpJobs.Send(new SmtpConnection(), HttpJobs.Server(protocol, peer), HttpJobs.Mail(), raw);
                // The raw and the normal send are expected to produce the same method, content
                // type and path on the first request with credentials.
                HttpPeerRequest first = HttpJobs.Authorized(peer)[0];
                Assert.StartsWith(expected, first.Method + " " + first.Headers["Content-Type"] + " " + first.Path);
            }
        }

        [Theory]
        [InlineData(SendProtocol.ExchangeEWS)]
        [InlineData(SendProtocol.ExchangeWebDav)]
        [InlineData(SendProtocol.GmailApi)]
        public async Task EventsReachHandlersAddedWithPlusEquals(SendProtocol protocol)
        {
            using (HttpPeer peer = new HttpPeer(HttpJobs.Answer()))
            {
                SmtpConnection connection = new SmtpConnection();
                List<string> events = new List<string>();
                List<ProgressEventArgs> steps = new List<ProgressEventArgs>();
                connection.Connected += (s, e) => events.Add("Connected");
                connection.Authorized += (s, e) => events.Add("Authorized");
                connection.SendingDataStream += (s, e) => { events.Add("Sending"); steps.Add(e); };
                connection.Disconnecting += (s, e) => events.Add("Disconnecting");

                await HttpJobs.Send(connection, HttpJobs.Server(protocol, peer), HttpJobs.Mail(attachment: 20000));

                // Connected, Authorized and Sending have to come first in that order, and
                // Disconnecting has to be the last event.
                Assert.Equal(new[] { "Connected", "Authorized", "Sending" }, events.Take(3));
                Assert.Equal("Disconnecting", events.Last());
                Assert.True(steps.Count >= 3);
                for (int i = 0; i < steps.Count; i++)
                {
                    // Progress moves in 8191-byte steps, capped at Total. With a Total of 30000,
                    // Sent would read 8191, 16382, 24573 and then 30000, and the last step always
                    // equals Total.
                    Assert.Equal(Math.Min(8191L * (i + 1), steps[i].Total), steps[i].Sent);
                }
                Assert.Equal(steps.Last().Total, steps.Last().Sent);
            }
        }

        [Theory]
        [InlineData(SendProtocol.ExchangeEWS)]
        [InlineData(SendProtocol.ExchangeWebDav)]
        [InlineData(SendProtocol.GmailApi)]
        public async Task ServerThatNeverAnswersFailsAfterTimeout(SendProtocol protocol)
        {
            // The handler returns null, so the peer never answers.
            using (HttpPeer peer = new HttpPeer(r => null))
            {
                SmtpConnection connection = new SmtpConnection();
                // Timeout is in seconds: the elapsed time has to fall between 0.9 and 5 seconds
                // and fail with the Timeout status.
                connection.Timeout = 1;
                Stopwatch watch = Stopwatch.StartNew();
                WebException error = await Assert.ThrowsAsync<WebException>(() => HttpJobs.Send(connection, HttpJobs.Server(protocol, peer), HttpJobs.Mail()));
                Assert.Equal(WebExceptionStatus.Timeout, error.Status);
                Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
            }
        }

        [Theory]
        [InlineData(SendProtocol.ExchangeEWS, "Exchange Web Service does not support this method!")]
        [InlineData(SendProtocol.ExchangeWebDav, "Exchange WebDav does not support this method!")]
        public async Task ConnectAndTestRecipientsRefuseEwsAndWebDav(SendProtocol protocol, string message)
        {
            ServerConfig server = new ServerConfig("127.0.0.1:9");
            server.Protocol = protocol;
            Exception connect = await Assert.ThrowsAnyAsync<Exception>(() => new SmtpConnection().ConnectAsync(server).AsTask(default));
            Exception test = await Assert.ThrowsAnyAsync<Exception>(() => new SmtpConnection().TestRecipientsAsync(server, HttpJobs.Mail()).AsTask(default));
            // ConnectAsync and TestRecipientsAsync both have to fail with the same
            // protocol-specific message.
            Assert.Equal(message, connect.Message);
            Assert.Equal(message, test.Message);
        }

        [Theory]
        [InlineData(SendProtocol.ExchangeEWS, "Exchange Web Service")]
        [InlineData(SendProtocol.ExchangeWebDav, "Exchange WebDav")]
        [InlineData(SendProtocol.GmailApi, "Gmail Api")]
        public async Task SendRefusesMissingServerUserOrPassword(SendProtocol protocol, string name)
        {
            // Each row holds server, user, password and the expected message. A missing user and a
            // missing password share one message.
            string[][] cases =
            {
                new[] { "", "user", "secret", "Server Address for " + name + " is required!" },
                new[] { "127.0.0.1:9", "", "secret", "User and Password for " + name + " is required!" },
                new[] { "127.0.0.1:9", "user", "", "User and Password for " + name + " is required!" },
            };
            foreach (string[] c in cases)
            {
                ServerConfig server = new ServerConfig(c[0]) { Protocol = protocol, User = c[1], Password = c[2] };
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => HttpJobs.Send(new SmtpConnection(), server, HttpJobs.Mail()));
                Assert.Equal(c[3], error.Message);
            }
        }
    }
}
