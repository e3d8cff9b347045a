/*
 * Tests the plain SMTP dialogue against the local SMTP peer, which records each client line in
 * Lines (and in Sent, joined by newlines) and each message it receives in Data. The Smtp helpers
 * build a loopback server entry with the HELO domain "tester", a connection with a short timeout,
 * and a trial-keyed message. Failure awaits an action and hands back its exception; Rejection also
 * requires that exception to be an SmtpProtocolException with a given code. The tests cover
 * envelope order, the choice of greeting, delivery-notice options, pipelining, rejected
 * recipients, raw sending, recipient testing, error reporting, timeouts and logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EASendMail;
using Windows.Foundation;
using Xunit;

namespace MailLibrary.Tests
{
    /// <summary>
    /// Shared steps of the SMTP tests: a server entry for the peer, a connection with a short
    /// timeout, a message, and the failure of an action.
    /// </summary>
    internal static class Smtp
    {
        /// <summary>
        /// Every expected greeting line in these tests ends with the "tester" domain set here.
        /// </summary>
        public static ServerConfig Server(SmtpPeer peer)
        {
            ServerConfig server = new ServerConfig("127.0.0.1", peer.Port);
            server.HeloDomain = "tester";
            return server;
        }

        /// <summary>
        /// The timeout is counted in seconds: the silent-server test sets 1 and expects failure
        /// after 900 to 2500 ms.
        /// </summary>
        public static SmtpConnection Connection(int timeout = 5)
        {
            SmtpConnection conn = new SmtpConnection();
            conn.Timeout = timeout;
            return conn;
        }

        /// <summary>
        /// Callers pass a comma-separated list, such as Three, to get one RCPT TO line for each
        /// address.
        /// </summary>
        public static SmtpMailMessage Mail(string to = "to@example.com")
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("Sender <from@example.com>");
            mail.To = new AddressCollection(to);
            mail.Subject = "Hello";
            mail.TextBody = "Body text.";
            return mail;
        }

        /// <summary>
        /// Hands back the thrown exception so callers can inspect its type and message; if the
        /// action completes, it throws XunitException so that a success fails the test instead of
        /// yielding null.
        /// </summary>
        public static async Task<Exception> Failure(IAsyncAction action)
        {
            try
            {
                await action;
            }
            catch (Exception ex)
            {
                return ex;
            }
            throw new Xunit.Sdk.XunitException("the action did not fail");
        }

        /// <summary>
        /// Assert.IsType requires exactly SmtpProtocolException, not a subclass, and ErrorCode is
        /// compared as the three-digit reply code string.
        /// </summary>
        public static async Task<SmtpProtocolException> Rejection(IAsyncAction action, string code)
        {
            SmtpProtocolException ex = Assert.IsType<SmtpProtocolException>(await Failure(action));
            Assert.Equal(code, ex.ErrorCode);
            return ex;
        }
    }

    public class SmtpSendingTests
    {
        [Fact]
        public async Task SendMailRunsTheDialogueAndRaisesItsEvents()
        {
            using SmtpPeer peer = new SmtpPeer();
            SmtpConnection conn = Smtp.Connection();
            List<string> events = new List<string>();
            List<int[]> progress = new List<int[]>();
            conn.Connected += (s, e) => events.Add("Connected");
            conn.Authorized += (s, e) => events.Add("Authorized");
            conn.Disconnecting += (s, e) => events.Add("Disconnecting");
            conn.SendingDataStream += (s, e) => progress.Add(new[] { e.Sent, e.Total });
            SmtpMailMessage mail = Smtp.Mail();
            mail.Cc = new AddressCollection("cc@example.com");
            mail.Bcc = new AddressCollection("hidden@example.com");
            // The 20000 extra characters make the data long enough to raise SendingDataStream more
            // than twice, so the progress checks below have something to compare.
            mail.TextBody = "Body text. " + new string('x', 20000);

            await conn.SendMailAsync(Smtp.Server(peer), mail);

            // The Bcc address gets its own RCPT TO here, but a later check shows it never appears
            // in the data, so Bcc stays in the envelope only.
            Assert.Equal(new[] { "HELO tester", "MAIL FROM:<from@example.com>", "RCPT TO:<to@example.com>",
                "RCPT TO:<cc@example.com>", "RCPT TO:<hidden@example.com>", "DATA", "Quit" }, peer.Lines);
            string data = Assert.Single(peer.Data);
            Assert.Contains("Subject: Hello\r\n", data);
            Assert.Contains("Body text.", data);
            Assert.DoesNotContain("hidden@example.com", data);
            // No user is set, so there is no sign-in and Authorized is not expected.
            Assert.Equal(new[] { "Connected", "Disconnecting" }, events);
            Assert.True(progress.Count > 2);
            // Zip pairs each progress entry with the one before it, so Sent must strictly grow
            // from event to event.
            Assert.All(progress.Skip(1).Zip(progress), p => Assert.True(p.First[0] > p.Second[0]));
            Assert.Equal(progress.Last()[1], progress.Last()[0]);
            // As in the raw tests, where the recorded data is the given bytes plus one more CRLF,
            // the Total counts two characters fewer than the peer records.
            Assert.Equal(data.Length - 2, progress.Last()[1]);
            // SmtpConversation holds each command followed by its reply, each line ending in CRLF.
            Assert.Contains("MAIL FROM:<from@example.com>\r\n250 ok\r\n", conn.SmtpConversation);
            Assert.Contains("DATA\r\n354 go ahead\r\n", conn.SmtpConversation);
            Assert.Contains("\r\n.\r\n250 queued\r\n", conn.SmtpConversation);
        }

        [Fact]
        public async Task OneConnectionCarriesTwoMessagesWithAResetBetween()
        {
            using SmtpPeer peer = new SmtpPeer();
            SmtpConnection conn = Smtp.Connection();
            SmtpMailMessage mail = Smtp.Mail();

            await conn.ConnectAsync(Smtp.Server(peer));
            await conn.SendMailAsync(mail);
            await conn.ResetAsync();
            await conn.SendMailAsync(mail);
            await conn.QuitAsync();

            string envelope = "MAIL FROM:<from@example.com>\nRCPT TO:<to@example.com>\nDATA";
            // The two-argument SendMailAsync is not used here: ConnectAsync and QuitAsync bracket
            // the session, so HELO appears once, the envelope twice with RSET between them, and
            // Quit only at the end.
            Assert.Equal("HELO tester\n" + envelope + "\nRSET\n" + envelope + "\nQuit", peer.Sent);
            Assert.Equal(2, peer.Data.Count);
        }

        [Fact]
        public async Task SendMailWithoutAConnectionFails()
        {
            // The one-argument SendMailAsync needs an earlier ConnectAsync; without one it fails
            // with this message.
            Exception ex = await Smtp.Failure(Smtp.Connection().SendMailAsync(Smtp.Mail()));
            Assert.Equal("No active connection!", ex.Message);
        }

        /// <summary>
        /// Rows trace the choice: EHLO when the flag is set, when both user and password are
        /// non-empty (a user alone keeps HELO), or when a delivery notice is asked for; otherwise
        /// HELO.
        /// </summary>
        [Theory]
        [InlineData(false, "", "", DsnNotify.None, "HELO tester")]
        [InlineData(true, "", "", DsnNotify.None, "EHLO tester")]
        [InlineData(false, "user", "", DsnNotify.None, "HELO tester")]
        [InlineData(false, "user", "secret", DsnNotify.None, "EHLO tester")]
        [InlineData(false, "", "", DsnNotify.OnFailure, "EHLO tester")]
        public async Task GreetingIsEhloOnlyWhenAskedForSigningInOrWantingNotices(bool ehlo, string user, string password, DsnNotify notify, string greeting)
        {
            using SmtpPeer peer = new SmtpPeer();
            // Any AUTH line gets 235 at once, so the signing-in row can go on to the message.
            peer.Reply = line => line.StartsWith("AUTH") ? "235 ok" : null;
            ServerConfig server = Smtp.Server(peer);
            server.EHLO = ehlo;
            server.User = user;
            server.Password = password;
            SmtpMailMessage mail = Smtp.Mail();
            mail.DeliveryNotification = notify;
            await Smtp.Connection().SendMailAsync(server, mail);
            Assert.Equal(greeting, peer.Lines[0]);
        }

        /// <summary>
        /// The priority is the server's MailFrom, then the message's ReturnPath, then From; row
        /// three shows that empty values for both fall back to From.
        /// </summary>
        [Theory]
        [InlineData("<bounce@example.com>", "return@example.com", "MAIL FROM:<bounce@example.com>")]
        [InlineData("", "return@example.com", "MAIL FROM:<return@example.com>")]
        [InlineData("", "", "MAIL FROM:<from@example.com>")]
        public async Task EnvelopeSenderIsMailFromElseReturnPathElseFrom(string mailFrom, string returnPath, string command)
        {
            using SmtpPeer peer = new SmtpPeer();
            ServerConfig server = Smtp.Server(peer);
            server.MailFrom = mailFrom;
            SmtpMailMessage mail = Smtp.Mail();
            mail.ReturnPath = new MailAddress2(returnPath);
            await Smtp.Connection().SendMailAsync(server, mail);
            Assert.Equal(command, peer.Lines[1]);
        }

        /// <summary>
        /// Row two shows that NEVER combined with OnFailure gives NEVER alone; ORCPT repeats the
        /// recipient with the rfc822 type.
        /// </summary>
        [Theory]
        [InlineData(DsnNotify.OnSuccess | DsnNotify.OnFailure | DsnNotify.Delay, " NOTIFY=SUCCESS,FAILURE,DELAY ORCPT=rfc822;to@example.com")]
        [InlineData(DsnNotify.Never | DsnNotify.OnFailure, " NOTIFY=NEVER ORCPT=rfc822;to@example.com")]
        public async Task DeliveryNotificationAddsNotifyAndOrcptToEachRecipient(DsnNotify notify, string options)
        {
            using SmtpPeer peer = new SmtpPeer();
            SmtpMailMessage mail = Smtp.Mail();
            mail.DeliveryNotification = notify;
            await Smtp.Connection().SendMailAsync(Smtp.Server(peer), mail);
            Assert.Equal("RCPT TO:<to@example.com>" + options, peer.Lines[2]);
        }

        /// <summary>
        /// The peer's capabilities list only SIZE, so it offers no delivery notices: if the error
        /// is ignored, RCPT goes out without NOTIFY; otherwise the client fails with code 500
        /// before sending any MAIL line.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ServerWithoutDsnRefusesNoticesUnlessTheErrorIsIgnored(bool ignore)
        {
            using SmtpPeer peer = new SmtpPeer { Capabilities = new[] { "SIZE 1000" } };
            ServerConfig server = Smtp.Server(peer);
            server.IgnoreDeliveryNotificationError = ignore;
            SmtpMailMessage mail = Smtp.Mail();
            mail.DeliveryNotification = DsnNotify.OnFailure;
            SmtpConnection conn = Smtp.Connection();
            if (ignore)
            {
                await conn.SendMailAsync(server, mail);
                Assert.Equal("RCPT TO:<to@example.com>", peer.Lines[2]);
            }
            else
            {
                await Smtp.Rejection(conn.SendMailAsync(server, mail), "500");
                Assert.DoesNotContain(peer.Lines, l => l.StartsWith("MAIL"));
            }
        }

        [Fact]
        public async Task PipeliningSendsMailRcptAndDataBeforeReadingReplies()
        {
            using SmtpPeer peer = new SmtpPeer();
            // No reply until DATA: a client that waited for the MAIL reply would time out.
            peer.Reply = line => line == "DATA" ? "250 sender ok\r\n250 rcpt ok\r\n250 rcpt ok\r\n354 go ahead"
                : line.StartsWith("MAIL") || line.StartsWith("RCPT") ? "" : null;
            ServerConfig server = Smtp.Server(peer);
            server.EHLO = true;
            server.PIPELINING = true;
            // The one-second timeout keeps the test short; the DATA reply answers the batch in
            // order: sender, the two recipients, then 354.
            await Smtp.Connection(1).SendMailAsync(server, Smtp.Mail("to@example.com, two@example.com"));
            Assert.Equal("MAIL FROM:<from@example.com>\nRCPT TO:<to@example.com>\nRCPT TO:<two@example.com>\nDATA",
                string.Join("\n", peer.Lines.GetRange(1, 4)));
            Assert.Single(peer.Data);
        }

        [Theory]
        [InlineData("MAIL", "550")]
        [InlineData("DATA", "554")]
        public async Task PipeliningFailsOnARejectedMailOrData(string command, string code)
        {
            using SmtpPeer peer = new SmtpPeer();
            // Rejecting either MAIL or DATA fails the send with that code; DATA still appears in
            // Lines because pipelining sends the batch before it reads any reply, and no data
            // follows.
            peer.Reply = line => line.StartsWith(command) ? code + " refused" : null;
            ServerConfig server = Smtp.Server(peer);
            server.EHLO = true;
            server.PIPELINING = true;
            await Smtp.Rejection(Smtp.Connection().SendMailAsync(server, Smtp.Mail()), code);
            Assert.Contains("DATA", peer.Lines);
            Assert.Empty(peer.Data);
        }

        /// <summary>
        /// The middle address (b) and the last one (c) are the ones the rejection tests refuse.
        /// </summary>
        private static readonly string Three = "a@example.com, b@example.com, c@example.com";

        [Fact]
        public async Task RejectedRecipientIsRecordedAndTheHandlerLetsTheSendGoOn()
        {
            using SmtpPeer peer = new SmtpPeer();
            peer.Reply = line => line == "RCPT TO:<b@example.com>" ? "550 no such user" : null;
            SmtpConnection conn = Smtp.Connection();
            List<string> raised = new List<string>();
            conn.RcptToError += (s, e) =>
            {
                // The handler sees the rejected address and the server's reply; SendNext(true)
                // lets the send go on to c.
                raised.Add(e.get_Rcpt() + " " + e.get_Error().Trim());
                e.put_SendNext(true);
            };
            await conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail(Three));
            Assert.Equal(new[] { "b@example.com 550 no such user" }, raised);
            Assert.Equal(1, conn.RecipientsFailed.Count);
            Assert.Equal("b@example.com", conn.RecipientsFailed[0].Address);
            // A failed recipient keeps its SmtpProtocolException in Tag, with the 550 code.
            Assert.Equal("550", Assert.IsType<SmtpProtocolException>(conn.RecipientsFailed[0].Tag).ErrorCode);
            Assert.Contains("RCPT TO:<c@example.com>", peer.Lines);
            Assert.Single(peer.Data);
        }

        /// <summary>
        /// Worked rows: when b is rejected the handler is raised once, and its false stops the send
        /// with 550 even though RcptToErrorContinue is true; when the last recipient c is rejected
        /// the handler is not raised, and RcptToErrorContinue alone decides, sending when true and
        /// failing when false.
        /// </summary>
        [Theory]
        [InlineData("b", false, true, false, 1)]
        [InlineData("c", false, true, true, 0)]
        [InlineData("c", true, false, false, 0)]
        public async Task AfterARejectedRecipientTheHandlerOrRcptToErrorContinueDecides(
            string rejected, bool sendNext, bool rcptToErrorContinue, bool sent, int raised)
        {
            using SmtpPeer peer = new SmtpPeer();
            peer.Reply = line => line == "RCPT TO:<" + rejected + "@example.com>" ? "550 no such user" : null;
            SmtpConnection conn = Smtp.Connection();
            conn.RcptToErrorContinue = rcptToErrorContinue;
            int count = 0;
            conn.RcptToError += (s, e) =>
            {
                count++;
                e.put_SendNext(sendNext);
            };
            IAsyncAction send = conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail(Three));
            if (sent)
            {
                await send;
            }
            else
            {
                await Smtp.Rejection(send, "550");
            }
            Assert.Equal(raised, count);
            Assert.Equal(sent, peer.Lines.Contains("DATA"));
        }

        /// <summary>
        /// Even with RcptToErrorContinue set, refusing all three recipients fails with 550, records
        /// all three as failed and never sends DATA.
        /// </summary>
        [Fact]
        public async Task SendFailsWhenEveryRecipientIsRejected()
        {
            using SmtpPeer peer = new SmtpPeer();
            peer.Reply = line => line.StartsWith("RCPT") ? "550 no such user" : null;
            SmtpConnection conn = Smtp.Connection();
            conn.RcptToErrorContinue = true;
            await Smtp.Rejection(conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail(Three)), "550");
            Assert.Equal(3, conn.RecipientsFailed.Count);
            Assert.DoesNotContain("DATA", peer.Lines);
        }

        /// <summary>
        /// The raw message has two To headers, one with a display name, and a Cc and a Bcc header;
        /// after the blank line, the body holds a To line that must not become a recipient.
        /// </summary>
        private const string Raw = "From: Sender <from@example.com>\r\nTo: a@example.com, B <b@example.com>\r\n"
            + "Cc: c@example.com\r\nTo: d@example.com\r\nBcc: e@example.com\r\nSubject: Raw\r\n\r\nBody\r\nTo: body@example.com\r\n";

        [Fact]
        public async Task SendRawMailTakesTheEnvelopeFromTheHeadersAndSendsTheBytesAsGiven()
        {
            using SmtpPeer peer = new SmtpPeer();
            await Smtp.Connection().SendRawMailAsync(Smtp.Server(peer), System.Text.Encoding.ASCII.GetBytes(Raw), null, null);
            // Recipients come from both To headers first (a, b, d), then Cc, then Bcc, each
            // reduced to its bare address; the body's To line is ignored, and the data is the
            // bytes as given, Bcc header included.
            Assert.Equal(new[] { "HELO tester", "MAIL FROM:<from@example.com>", "RCPT TO:<a@example.com>", "RCPT TO:<b@example.com>",
                "RCPT TO:<d@example.com>", "RCPT TO:<c@example.com>", "RCPT TO:<e@example.com>", "DATA", "Quit" }, peer.Lines);
            Assert.Equal(Raw + "\r\n", Assert.Single(peer.Data));
        }

        [Fact]
        public async Task SendRawMailUsesTheGivenSenderAndRecipients()
        {
            using SmtpPeer peer = new SmtpPeer();
            await Smtp.Connection().SendRawMailAsync(Smtp.Server(peer), System.Text.Encoding.ASCII.GetBytes(Raw),
                new MailAddress2("other@example.com"), new AddressCollection("x@example.com"));
            // A given sender and recipient list replace everything the headers would supply.
            Assert.Equal("MAIL FROM:<other@example.com>\nRCPT TO:<x@example.com>\nDATA", string.Join("\n", peer.Lines.GetRange(1, 3)));
        }

        [Fact]
        public async Task SendRawMailDoublesADotThatBeginsALine()
        {
            using SmtpPeer peer = new SmtpPeer();
            // Each line that begins with a dot gets one more: ".leading" becomes "..leading",
            // "..two" becomes "...two" and a lone "." becomes "..", while the dot inside "a.b" is
            // left alone.
            await Smtp.Connection().SendRawMailAsync(Smtp.Server(peer), System.Text.Encoding.ASCII.GetBytes(
                Raw + ".leading\r\n..two\r\n.\r\nafter a.b\r\n"), null, null);
            Assert.Equal(Raw + "..leading\r\n...two\r\n..\r\nafter a.b\r\n\r\n", Assert.Single(peer.Data));
        }

        [Fact]
        public async Task TestRecipientsRunsTheEnvelopeWithoutData()
        {
            using SmtpPeer peer = new SmtpPeer();
            await Smtp.Connection().TestRecipientsAsync(Smtp.Server(peer), Smtp.Mail());
            // The envelope stops after RCPT: no DATA is sent, only Quit.
            Assert.Equal(new[] { "HELO tester", "MAIL FROM:<from@example.com>", "RCPT TO:<to@example.com>", "Quit" }, peer.Lines);
        }

        [Fact]
        public async Task TestRecipientsFailsOnARejectedRecipient()
        {
            using SmtpPeer peer = new SmtpPeer();
            peer.Reply = line => line.StartsWith("RCPT") ? "550 no such user" : null;
            SmtpConnection conn = Smtp.Connection();
            // Refusing the only recipient fails the test with 550 and records it in
            // RecipientsFailed.
            await Smtp.Rejection(conn.TestRecipientsAsync(Smtp.Server(peer), Smtp.Mail()), "550");
            Assert.Equal(1, conn.RecipientsFailed.Count);
            Assert.Equal("to@example.com", conn.RecipientsFailed[0].Address);
        }

        [Theory]
        [InlineData("greeting", "554 go away")]
        [InlineData("HELO", "501 bad greeting")]
        [InlineData("MAIL", "451 try later")]
        [InlineData("DATA", "554 no data")]
        [InlineData("<data>", "552 too big")]
        public async Task RejectedStepFailsWithTheServersCodeAndText(string step, string reply)
        {
            using SmtpPeer peer = new SmtpPeer();
            // For the greeting row the peer's greeting itself is the refusal; no client line
            // starts with "greeting", so Reply adds nothing there.
            if (step == "greeting")
            {
                peer.Greeting = reply;
            }
            peer.Reply = line => line.StartsWith(step) ? reply : null;
            SmtpConnection conn = Smtp.Connection();
            // The expected code is the first three characters of the reply, for example "451" from
            // "451 try later"; the message holds the full reply, and LastErrorMessage keeps the
            // same text.
            SmtpProtocolException ex = await Smtp.Rejection(conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail()), reply.Substring(0, 3));
            Assert.Contains(reply, ex.Message);
            Assert.Equal(ex.Message, conn.LastErrorMessage);
        }

        [Fact]
        public async Task ReplyWhoseLineEndArrivesInALaterReadIsRead()
        {
            using SmtpPeer peer = new SmtpPeer { SplitLineEnds = true };
            // The one-second timeout makes a client that failed to join a line end split across
            // reads fail quickly instead of delivering.
            await Smtp.Connection(1).SendMailAsync(Smtp.Server(peer), Smtp.Mail());
            Assert.Single(peer.Data);
        }

        [Fact]
        public async Task SendWithoutAServerFails()
        {
            SmtpConnection conn = Smtp.Connection();
            // An empty host and a null server entry both fail with the same message.
            Assert.Equal("No SMTP server specified!", (await Smtp.Failure(conn.SendMailAsync(new ServerConfig(""), Smtp.Mail()))).Message);
            Assert.Equal("No SMTP server specified!", (await Smtp.Failure(conn.SendMailAsync(null, Smtp.Mail()))).Message);
        }

        [Fact]
        public async Task SilentServerFailsAfterTheTimeout()
        {
            using SmtpPeer peer = new SmtpPeer { Greeting = null };
            SmtpConnection conn = Smtp.Connection(1);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Exception ex = await Smtp.Failure(conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail()));
            // With a one-second timeout and no greeting, the failure must come between 900 and
            // 2500 ms, with the socket's timeout text, which LastErrorMessage keeps.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 2500);
            Assert.StartsWith("A connection attempt failed because the connected party did not properly respond", ex.Message);
            Assert.Equal(ex.Message, conn.LastErrorMessage);
        }

        [Fact]
        public async Task ServerClosingTheConnectionFailsTheSend()
        {
            using SmtpPeer peer = new SmtpPeer();
            // "<close>" as the reply to HELO makes the test expect the socket's reset message.
            peer.Reply = line => line.StartsWith("HELO") ? "<close>" : null;
            Exception ex = await Smtp.Failure(Smtp.Connection().SendMailAsync(Smtp.Server(peer), Smtp.Mail()));
            Assert.StartsWith("An existing connection was forcibly closed by the remote host.", ex.Message);
        }

        [Theory]
        [InlineData("smtp-log-test.txt", false)]
        [InlineData("ms-appdata:///local/smtp-log-test.txt", true)]
        public async Task LogFileReceivesTheDialogue(string name, bool local)
        {
            string path = System.IO.Path.Combine(local ? Windows.Storage.ApplicationData.Current.LocalFolder.Path : AppContext.BaseDirectory, "smtp-log-test.txt");
            System.IO.File.WriteAllText(path, "earlier\r\n");
            using SmtpPeer peer = new SmtpPeer();
            SmtpConnection conn = Smtp.Connection();
            conn.LogFileName = name;
            await conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail());
            string log = System.IO.File.ReadAllText(path);
            System.IO.File.Delete(path);
            Assert.StartsWith("earlier\r\n", log);
            Assert.Contains("MAIL FROM:<from@example.com>\r\n250 ok\r\n", log);
            Assert.Contains("250 queued", log);
        }

        [Fact]
        public async Task LogFileReceivesTheErrorOfAFailedSend()
        {
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "smtp-log-test.txt");
            // Deleting the file first leaves only this run in the log, which must end with the
            // refused exchange followed by the exception's message.
            System.IO.File.Delete(path);
            using SmtpPeer peer = new SmtpPeer();
            peer.Reply = line => line.StartsWith("MAIL") ? "550 refused" : null;
            SmtpConnection conn = Smtp.Connection();
            conn.LogFileName = "smtp-log-test.txt";
            Exception ex = await Smtp.Failure(conn.SendMailAsync(Smtp.Server(peer), Smtp.Mail()));
            string log = System.IO.File.ReadAllText(path);
            System.IO.File.Delete(path);
            Assert.EndsWith("MAIL FROM:<from@example.com>\r\n550 refused\r\n" + ex.Message, log);
        }
    }
}
