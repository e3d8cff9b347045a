/*
 * Tests the TLS connection types against the local SMTP peer, which records "<tls>" in its line
 * log where the handshake happens. Send sets the connection type and port on a server entry,
 * counts Securing events, and returns the connection together with that count. The tests check
 * where the handshake falls in the dialogue, that IsSSLConnection reports it, and that Securing
 * fires once when a handshake happens and not at all when it doesn't.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class SmtpSecurityTests
    {
        /// <summary>
        /// Sends a message over the given connection type; gives the connection and how often
        /// Securing was raised.
        /// </summary>
        private static async Task<(SmtpConnection Conn, int Securing)> Send(SmtpPeer peer, ConnectionType type, int port = 0)
        {
            ServerConfig server = Smtp.Server(peer);
            server.ConnectType = type;
            // Port 0 means the peer's own port; the SslAuto theory passes 587 so the client sees
            // that number.
            server.Port = port > 0 ? port : peer.Port;
            SmtpConnection conn = Smtp.Connection();
            int securing = 0;
            conn.Securing += (s, e) => securing++;
            await conn.SendMailAsync(server, Smtp.Mail());
            return (conn, securing);
        }

        [Fact]
        public async Task StartTlsUpgradesAndCarriesTheSignInAndMessageOverTls()
        {
            using SmtpPeer peer = new SmtpPeer();
            // A 334 reply to AUTH PLAIN lets the PLAIN exchange go on past the AUTH line, so the
            // sign-in completes.
            peer.Reply = line => line.StartsWith("AUTH PLAIN") ? "334 " : null;
            ServerConfig server = Smtp.Server(peer);
            server.ConnectType = ConnectionType.ConnectSTARTTLS;
            server.User = "user";
            server.Password = "secret";
            server.AuthType = AuthType.AuthPlain;
            SmtpConnection conn = Smtp.Connection();
            int securing = 0;
            conn.Securing += (s, e) => securing++;

            await conn.SendMailAsync(server, Smtp.Mail());

            // The second EHLO after "<tls>" shows that the client greets again over the encrypted
            // channel and signs in only after that.
            Assert.Equal(new[] { "EHLO tester", "STARTTLS", "<tls>", "EHLO tester", "AUTH PLAIN" },
                peer.Lines.GetRange(0, 5));
            Assert.Equal("Quit", peer.Lines[^1]);
            Assert.Single(peer.Data);
            Assert.True(conn.IsSSLConnection);
            Assert.Equal(1, securing);
        }

        [Fact]
        public async Task DirectSslStartsTheSessionOverTls()
        {
            using SmtpPeer peer = new SmtpPeer { DirectTls = true };
            var result = await Send(peer, ConnectionType.ConnectDirectSSL);
            // With direct SSL, "<tls>" comes before any command, and the greeting is HELO because
            // neither EHLO, a sign-in nor a delivery notice is asked for.
            Assert.Equal(new[] { "<tls>", "HELO tester", "MAIL FROM:<from@example.com>" }, peer.Lines.GetRange(0, 3));
            Assert.Single(peer.Data);
            Assert.True(result.Conn.IsSSLConnection);
            Assert.Equal(1, result.Securing);
        }

        [Theory]
        [InlineData(587, false, "STARTTLS")]
        [InlineData(0, true, "HELO tester")]
        public async Task SslAutoTakesStartTlsOnSubmissionPortsElseDirectTls(int port, bool direct, string second)
        {
            using SmtpPeer peer = new SmtpPeer(port) { DirectTls = direct };
            // Row one (port 587, no direct TLS on the peer) expects STARTTLS as the second line;
            // row two (the peer's own port, direct TLS) expects HELO right after the handshake.
            var result = await Send(peer, ConnectionType.ConnectSSLAuto, port);
            Assert.Equal(second, peer.Lines[1]);
            Assert.Contains("<tls>", peer.Lines);
            Assert.True(result.Conn.IsSSLConnection);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TryTlsUpgradesOnlyWhenTheServerOffersStartTls(bool offered)
        {
            using SmtpPeer peer = new SmtpPeer();
            if (!offered)
            {
                // This EHLO reply lists only SIZE, so STARTTLS is not offered: the session then
                // stays plain, with no handshake and no Securing event, and the message is still
                // delivered.
                peer.Reply = line => line.StartsWith("EHLO") ? "250-peer\r\n250 SIZE 1000" : null;
            }
            var result = await Send(peer, ConnectionType.ConnectTryTLS);
            Assert.Equal(offered, peer.Lines.Contains("STARTTLS"));
            Assert.Equal(offered, peer.Lines.Contains("<tls>"));
            Assert.Equal(offered, result.Conn.IsSSLConnection);
            Assert.Equal(offered ? 1 : 0, result.Securing);
            Assert.Single(peer.Data);
        }
    }
}
