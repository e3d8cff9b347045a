/*
 * Tests the SMTP sign-in methods. SignIn runs one send as "user"/"secret" with a given AuthType,
 * an optional reply function and capability list, checks that the greeting is EHLO, and returns
 * the lines between EHLO and MAIL FROM, the caught exception and the Authorized count. Answers
 * turns alternating line/reply pairs into a reply function, and B64 base64-encodes UTF-8 text to
 * build the expected client lines. The tests cover LOGIN, PLAIN, CRAM-MD5 and XOAUTH2 exchanges,
 * automatic choice from the AUTH capability, rejected credentials, and methods the client refuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class SmtpSignInTests
    {
        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Sends a message as "user"/"secret" with the given method; gives the lines between EHLO
        /// and MAIL FROM, or the failure, and how often Authorized was raised.
        /// </summary>
        private static async Task<(List<string> Lines, Exception Error, int Authorized)> SignIn(
            AuthType type, Func<string, string> reply, params string[] capabilities)
        {
            using SmtpPeer peer = new SmtpPeer();
            // A null reply function or an empty capability list keeps the peer's own.
            peer.Reply = reply ?? peer.Reply;
            peer.Capabilities = capabilities.Length > 0 ? capabilities : peer.Capabilities;
            ServerConfig server = Smtp.Server(peer);
            server.User = "user";
            server.Password = "secret";
            server.AuthType = type;
            SmtpConnection conn = Smtp.Connection();
            int authorized = 0;
            conn.Authorized += (s, e) => authorized++;
            Exception error = null;
            try
            {
                await conn.SendMailAsync(server, Smtp.Mail());
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Assert.Equal("EHLO tester", peer.Lines[0]);
            // TakeWhile stops at MAIL, so on a successful send these are the sign-in lines; on a
            // failure they are whatever followed EHLO.
            return (peer.Lines.Skip(1).TakeWhile(l => !l.StartsWith("MAIL")).ToList(), error, authorized);
        }

        private static Func<string, string> Answers(params string[] pairs)
        {
            return line =>
            {
                // Only even indexes are lines and odd ones are replies: in Answers("AUTH PLAIN",
                // "334 ", creds, "235 ok"), creds is found at index 2, so "235 ok" is returned.
                int i = Array.IndexOf(pairs, line);
                return i >= 0 && i % 2 == 0 ? pairs[i + 1] : null;
            };
        }

        [Fact]
        public async Task AuthLoginSendsUserAndPasswordAndRaisesAuthorized()
        {
            var result = await SignIn(AuthType.AuthLogin, Answers(
                "AUTH LOGIN", "334 VXNlcm5hbWU6", B64("user"), "334 UGFzc3dvcmQ6", B64("secret"), "235 ok"));
            Assert.Null(result.Error);
            Assert.Equal(new[] { "AUTH LOGIN", B64("user"), B64("secret") }, result.Lines);
            Assert.Equal(1, result.Authorized);
        }

        [Fact]
        public async Task AuthPlainSendsNulSeparatedUserAndPassword()
        {
            // The PLAIN credentials are an empty authorization identity, NUL, the user, NUL and
            // the password, sent as one base64 line after the 334.
            string credentials = B64("\0user\0secret");
            var result = await SignIn(AuthType.AuthPlain, Answers("AUTH PLAIN", "334 ", credentials, "235 ok"));
            Assert.Null(result.Error);
            Assert.Equal(new[] { "AUTH PLAIN", credentials }, result.Lines);
        }

        [Fact]
        public async Task AuthCramMd5AnswersTheChallengeWithUserAndHmacMd5()
        {
            // The expected answer is the user, a space and the lowercase hex HMAC-MD5 of the
            // challenge bytes keyed with the password, all base64-encoded.
            byte[] challenge = Encoding.ASCII.GetBytes("<1896.697170952@peer.example>");
            string digest;
            using (HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes("secret")))
            {
                digest = Convert.ToHexString(hmac.ComputeHash(challenge)).ToLowerInvariant();
            }
            string answer = B64("user " + digest);
            var result = await SignIn(AuthType.AuthCRAM5, Answers(
                "AUTH CRAM-MD5", "334 " + Convert.ToBase64String(challenge), answer, "235 ok"));
            Assert.Null(result.Error);
            Assert.Equal(new[] { "AUTH CRAM-MD5", answer }, result.Lines);
        }

        [Fact]
        public async Task XOAuth2SendsUserAndBearerTokenInOneLine()
        {
            string line = "AUTH XOAUTH2 " + B64("user=user\u0001auth=Bearer secret\u0001\u0001");
            var result = await SignIn(AuthType.XOAUTH2, Answers(line, "235 ok"));
            Assert.Null(result.Error);
            Assert.Equal(new[] { line }, result.Lines);
        }

        /// <summary>
        /// Rows trace the choice: LOGIN wins over PLAIN and CRAM-MD5, CRAM-MD5 wins over PLAIN,
        /// PLAIN wins over XOAUTH2, and XOAUTH2 is taken only when it is the only method listed; a
        /// separate X-LOGIN capability does not count as LOGIN.
        /// </summary>
        [Theory]
        [InlineData("AUTH PLAIN LOGIN CRAM-MD5", "AUTH LOGIN")]
        [InlineData("AUTH PLAIN CRAM-MD5", "AUTH CRAM-MD5")]
        [InlineData("AUTH XOAUTH2 PLAIN", "AUTH PLAIN")]
        [InlineData("AUTH XOAUTH2", "AUTH XOAUTH2", "X-LOGIN")]
        public async Task AuthAutoChoosesFromTheServersAuthLine(string capabilities, string command, string more = "SIZE 1000")
        {
            var result = await SignIn(AuthType.AuthAuto, line => line == "AUTH CRAM-MD5" ? "334 " + B64("<1@peer>")
                : line.StartsWith("AUTH") ? "235 ok" : null, capabilities, more);
            Assert.Null(result.Error);
            Assert.StartsWith(command, result.Lines[0]);
            Assert.Equal(1, result.Authorized);
        }

        [Fact]
        public async Task RejectedPasswordFailsWithTheServersCode()
        {
            // Only the password line is refused, yet FailedCommand reports "AUTH LOGIN\r\n", the
            // command that opened the exchange, and Authorized is not raised.
            var result = await SignIn(AuthType.AuthLogin, line => line == B64("secret") ? "535 bad credentials"
                : line.StartsWith("AUTH") || line == B64("user") ? "334 go" : null);
            SmtpProtocolException ex = Assert.IsType<SmtpProtocolException>(result.Error);
            Assert.Equal("535", ex.ErrorCode);
            Assert.Contains("bad credentials", ex.Message);
            Assert.Equal("AUTH LOGIN\r\n", ex.FailedCommand);
            Assert.Equal(0, result.Authorized);
        }

        [Theory]
        [InlineData("334 eyJzdGF0dXMiOiI0MDEifQ==")]
        [InlineData("535 token refused")]
        public async Task RejectedXOAuth2TokenFailsWithTheServersCode(string answer)
        {
            // Either the AUTH line is refused at once, or a 334 with a payload comes back, the
            // client answers with an empty line and the peer refuses that; so there are two lines
            // in the 334 row and one otherwise, and FailedCommand leaves out the token.
            var result = await SignIn(AuthType.XOAUTH2, line => line.StartsWith("AUTH") ? answer : line == "" ? "535 token refused" : null);
            SmtpProtocolException ex = Assert.IsType<SmtpProtocolException>(result.Error);
            Assert.Equal("535", ex.ErrorCode);
            Assert.Equal(answer.StartsWith("334") ? 2 : 1, result.Lines.Count);
            Assert.Equal("AUTH XOAUTH2\r\n", ex.FailedCommand);
            Assert.Equal(0, result.Authorized);
        }

        /// <summary>
        /// The client fails with code 500 before sending any AUTH line: with no AUTH capability the
        /// message is generic; otherwise it names NTLM or MSN, and AuthAuto fails naming NTLM even
        /// though PLAIN is also offered.
        /// </summary>
        [Theory]
        [InlineData(AuthType.AuthAuto, "SIZE 1000", "No supported authentication marshal found!")]
        [InlineData(AuthType.AuthAuto, "AUTH NTLM PLAIN", "No supported authentication marshal found - NTLM!")]
        [InlineData(AuthType.AuthNTLM, "AUTH LOGIN", "No supported authentication marshal found - NTLM!")]
        [InlineData(AuthType.AuthMSN, "AUTH LOGIN", "No supported authentication marshal found - MSN!")]
        public async Task SignInRefusesWithoutAMethodItCanUse(AuthType type, string capabilities, string message)
        {
            var result = await SignIn(type, null, capabilities);
            SmtpProtocolException ex = Assert.IsType<SmtpProtocolException>(result.Error);
            Assert.Equal(message, ex.Message);
            Assert.Equal("500", ex.ErrorCode);
            Assert.Empty(result.Lines);
        }
    }
}
