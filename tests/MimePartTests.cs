/*
 * Tests the transfer encodings of single MIME parts: decoding a loaded body by its
 * Content-Transfer-Encoding header, and encoding a new MimePart2 by its TransferEncoding property.
 */
using System.Text;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class MimePartTests
    {
        /// <summary>
        /// Every case must decode to the same word. Header values differ in case, and the last case
        /// has no Content-Transfer-Encoding header at all, so its raw Latin-1 body is taken as it
        /// stands. TrimEnd drops the trailing space and CRLF.
        /// </summary>
        [Theory]
        [InlineData("Content-Transfer-Encoding: BASE64", "R3L832UgCg==")]
        [InlineData("Content-Transfer-Encoding: Quoted-Printable", "Gr=FC=DFe=20=\r\n")]
        [InlineData("Content-Transfer-Encoding: 7bit", "Gr\u00fc\u00dfe \r\n")]
        [InlineData("Content-Transfer-Encoding: 8bit", "Gr\u00fc\u00dfe \r\n")]
        [InlineData("X-None: none", "Gr\u00fc\u00dfe \r\n")]
        public void ABodyIsDecodedByItsContentTransferEncoding(string encoding, string body)
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.LoadMessage(MessageLoadTests.Bytes("MIME-Version: 1.0", "Content-Type: text/plain; charset=iso-8859-1", encoding, "", body));
            Assert.Equal("Grüße", mail.TextBody.TrimEnd());
        }

        [Fact]
        public void ANewPartEncodesItsContentByItsTransferEncoding()
        {
            MimePart2 part = new MimePart2();
            // Charset is stored in lowercase. Setting TransferEncoding writes the matching header,
            // and EncodedContent is produced from UnencodeContent in that encoding.
            part.Charset = "ISO-8859-1";
            part.UnencodeContent = Encoding.Latin1.GetBytes("Grüße");
            part.TransferEncoding = BodyEncoding.EncodingBase64;
            Assert.Equal("iso-8859-1", part.Charset);
            Assert.Equal("base64", part.Headers.GetValueOfKey("Content-Transfer-Encoding"));
            Assert.Equal("Grüße", Encoding.Latin1.GetString(System.Convert.FromBase64String(Encoding.ASCII.GetString(part.EncodedContent))));

            part.UnencodeContent = Encoding.Latin1.GetBytes("Grüße");
            // Quoted-printable escapes each non-ASCII byte as =XX, so G, r, =FC, =DF and e make 9
            // characters, matching EncodedLength. Switching back to base64 re-encodes the same 5
            // bytes as 8 characters with one pad.
            part.TransferEncoding = BodyEncoding.EncodingQuotedPrintable;
            Assert.Equal("Gr=FC=DFe", Encoding.ASCII.GetString(part.EncodedContent));
            Assert.Equal(9, part.EncodedLength);
            part.TransferEncoding = BodyEncoding.EncodingBase64;
            Assert.Equal("R3L832U=", Encoding.ASCII.GetString(part.EncodedContent).Trim());
        }
    }
}
