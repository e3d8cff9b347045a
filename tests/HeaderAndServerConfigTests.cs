/*
 * Checks the header collection and single-header parsing, then ServerConfig parsing, copying and
 * validation. The first test builds one collection and walks it through add, search, replace,
 * range output, copy and remove, so each step relies on the state the steps before it left.
 */
using System;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class HeaderAndServerConfigTests
    {
        [Fact]
        public void HeadersAreAddedReplacedRemovedAndFoundIgnoringCase()
        {
            HeaderCollection2 headers = new HeaderCollection2();
            headers.Add("X-One: 1");
            headers.Add("x-two", "2");
            headers.Add(new HeaderItem2("X-Empty", ""));
            headers.Add(new HeaderItem2("X-Shown", "", true));
            // A second X-Two is added as its own entry; it does not merge with x-two.
            headers.Add("X-Two: again");

            // SearchKey ignores case, matches whole keys only and returns the first match. X-TWO
            // finds x-two at index 1, not the later X-Two, and the prefix X-Tw finds nothing.
            Assert.Equal(1, headers.SearchKey("X-TWO"));
            Assert.Equal(-1, headers.SearchKey("X-Tw"));
            // ReplaceHeader changes the first match and keeps the stored key's case. The
            // one-string form splits at the first colon, so the value is "a: b". Replacing a key
            // that is absent adds nothing.
            headers.ReplaceHeader("X-TWO", "b");
            headers.ReplaceHeader("x-one: a: b");
            headers.ReplaceHeader(new HeaderItem2("X-Missing", "m"));
            Assert.Equal("a: b", headers.GetValueOfKey("X-ONE"));
            Assert.Equal("", headers.GetValueOfKey("X-Missing"));
            // X-Empty is left out for its empty value, while X-Shown, built with true as its third
            // argument, is written even though it is empty. Each header ends with CRLF.
            Assert.Equal("X-One: a: b\r\nx-two: b\r\nX-Shown: \r\nX-Two: again\r\n", headers.ToString());
            // The order is 0 X-One, 1 x-two, 2 X-Empty, 3 X-Shown, 4 X-Two. ToString(1, 3) writes
            // only x-two: the end index is exclusive and X-Empty is skipped.
            Assert.Equal("x-two: b\r\n", headers.ToString(1, 3));

            // The copy is independent: the change made to it leaves X-One in the original at "a:
            // b".
            HeaderCollection2 copy = headers.Copy();
            copy.ReplaceHeader("X-One", "changed");
            // RemoveKey removes only the first case-insensitive match, so the later X-Two with
            // value "again" stays.
            headers.RemoveKey("x-Two");
            Assert.Equal("again", headers.GetValueOfKey("X-Two"));
            Assert.Equal("a: b", headers.GetValueOfKey("X-One"));
            Assert.Throws<ArgumentNullException>(() => headers.Add("no colon"));
        }

        [Fact]
        public void AValueWithLineBreaksIsFoldedAndKeysRefuseThem()
        {
            // The value is trimmed at both ends and its trailing CRLF dropped. A continuation line
            // that does not start with whitespace gets a tab so the fold stays valid, while "
            // third" is kept as it is.
            HeaderItem2 item = new HeaderItem2("X-Long", " first\r\nsecond\r\n third\r\n");
            Assert.Equal("first\r\n\tsecond\r\n third", item.HeaderValue);
            Assert.Equal("X-Long: first\r\n\tsecond\r\n third", item.ToString());
            // Keys containing a line break, or made only of whitespace, are rejected.
            Assert.ThrowsAny<Exception>(() => new HeaderItem2("X-\r\nBad", "v"));
            Assert.ThrowsAny<Exception>(() => new HeaderItem2(" ", "v"));
        }

        [Fact]
        public void SubValueReadsAParameterOrTheMainValue()
        {
            HeaderItem2 item = new HeaderItem2("Content-Type: Text/Plain ;\r\n\tCharSet=\"iso-8859-1\"; name=\"a; b.txt\"; xname=x");
            // With null, SubValue returns the main value before the first ';', trimmed and with
            // its case kept. Parameter names match in any case, quotes are removed, and a ';'
            // inside quotes does not end the value. A parameter that is absent gives an empty
            // string.
            Assert.Equal("Text/Plain", item.SubValue(null));
            Assert.Equal("iso-8859-1", item.SubValue("charset"));
            Assert.Equal("a; b.txt", item.SubValue("NAME"));
            Assert.Equal("", item.SubValue("filename"));
            Assert.Equal("voilà", new HeaderItem2("Content-Type", "text/plain; name=voilà").SubValue("name"));
            Assert.Equal("attachment", new HeaderItem2("Content-Disposition", "\"attachment\"").SubValue(null));
        }

        [Fact]
        public void ServerConfigParsesHostAndPortAndCopies()
        {
            // Host and port are split at the space. When the port is missing or not a number, it
            // falls back to 25.
            ServerConfig server = new ServerConfig("smtp.example.com 587");
            Assert.Equal("smtp.example.com", server.Server);
            Assert.Equal(587, server.Port);
            Assert.Equal(25, new ServerConfig("smtp.example.com").Port);
            Assert.Equal(25, new ServerConfig("smtp.example.com port").Port);

            server.User = "user";
            server.Password = "secret";
            server.ConnectType = ConnectionType.ConnectSTARTTLS;
            server.Protocol = SendProtocol.ExchangeEWS;
            server.Alias = "alias";
            // Copy carries every field, Protocol included. The conversation string masks the
            // password as ******.
            ServerConfig copy = server.Copy();
            Assert.Equal(server.ToConversationString(), copy.ToConversationString());
            Assert.Equal(SendProtocol.ExchangeEWS, copy.Protocol);
            Assert.Contains("Password: ******\r\n", copy.ToConversationString());
        }

        [Theory]
        [InlineData(SendProtocol.ExchangeWebDav, "", "u", "p", "Server Address for Exchange WebDav is required!")]
        [InlineData(SendProtocol.ExchangeWebDav, "h", "u", "", "User and Password for Exchange WebDav is required!")]
        [InlineData(SendProtocol.ExchangeEWS, "", "u", "p", "Server Address for Exchange Web Service is required!")]
        [InlineData(SendProtocol.ExchangeEWS, "h", "", "p", "User and Password for Exchange Web Service is required!")]
        [InlineData(SendProtocol.GmailApi, "", "u", "p", "Server Address for Gmail Api is required!")]
        [InlineData(SendProtocol.GmailApi, "h", "u", "", "User and Password for Gmail Api is required!")]
        [InlineData(SendProtocol.SMTP, "", "", "", null)]
        [InlineData(SendProtocol.GmailApi, "h", "u", "p", null)]
        public void ValidateNamesWhatIsMissing(SendProtocol protocol, string host, string user, string password, string message)
        {
            // Each HTTP protocol needs a server, then a user and password, and reports the first
            // thing missing. SMTP passes with everything empty.
            ServerConfig server = new ServerConfig(host);
            server.Protocol = protocol;
            server.User = user;
            server.Password = password;
            // Record.Exception returns null when nothing is thrown, so error?.Message lets the
            // null rows compare against a null message.
            Exception error = Record.Exception(() => server.Validate());
            Assert.Equal(message, error?.Message);
        }
    }
}
