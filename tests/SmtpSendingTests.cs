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
        public static ServerConfig Server(SmtpPeer peer)
        {
            ServerConfig server = new ServerConfig("127.0.0.1", peer.Port);
            server.HeloDomain = "tester";
            return server;
        }

        public static SmtpConnection Connection(int timeout = 5)
        {
            SmtpConnection conn = new SmtpConnection();
            conn.Timeout = timeout;
            return conn;
        }

        public static SmtpMailMessage Mail(string to = "to@example.com")
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("Sender <from@example.com>");
            mail.To = new AddressCollection(to);
            mail.Subject = "Hello";
            mail.TextBody = "Body text.";
            return mail;
        }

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

            await conn.SendMailAsync(Smtp.Server(peer), mail);

            Assert.Equal(new[] { "HELO tester", "MAIL FROM:<from@example.com>", "RCPT TO:<to@example.com>",
                "RCPT TO:<cc@example.com>", "RCPT TO:<hidden@example.com>", "DATA", "Quit" }, peer.Lines);
            string data = Assert.Single(peer.Data);
            Assert.Contains("Subject: Hello\r\n", data);
            Assert.Contains("Body text.", data);
            Assert.DoesNotContain("hidden@example.com", data);
            Assert.Equal(new[] { "Connected", "Disconnecting" }, events);
            Assert.NotEmpty(progress);
            Assert.Equal(progress.Last()[1], progress.Last()[0]);
            Assert.Contains("250 queued", conn.SmtpConversation);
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
            Assert.Equal("HELO tester\n" + envelope + "\nRSET\n" + envelope + "\nQuit", peer.Sent);
            Assert.Equal(2, peer.Data.Count);
        }

        [Fact]
        public async Task SendMailWithoutAConnectionFails()
        {
            Exception ex = await Smtp.Failure(Smtp.Connection().SendMailAsync(Smtp.Mail()));
            Assert.Equal("No active connection!", ex.Message);
        }
    }
}
