/*
 * Builds SmtpMailMessage objects in memory and checks the MIME text they encode to, read back
 * through the MimeText helpers: address and date headers, encoded words, priority headers, body
 * structure and body transfer encodings. Each test starts from NewMail, changes one aspect of the
 * message, and inspects the output of MimeText.Of. No state is shared between tests, since every
 * message is built fresh.
 */
using System;
using System.Text;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class MessageComposeTests
    {
        /// <summary>
        /// Shared starting message. The From display name holds non-ASCII letters, so the
        /// header-encoding tests have something to encode. The second To entry has a comma inside a
        /// quoted display name, which must not split the list into three addresses.
        /// </summary>
        private static SmtpMailMessage NewMail()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("Jörg Müller <joerg@example.com>");
            mail.To = new AddressCollection("a@b.c, \"Doe, John\" <j@x.com>");
            return mail;
        }

        /// <summary>
        /// Bcc recipients are added but must appear nowhere in the encoded text. Every other
        /// address header is written with angle brackets, and the Message-ID domain must match the
        /// domain of the From address.
        /// </summary>
        [Fact]
        public void EncodedContentCarriesTheMessageHeadersButNoBcc()
        {
            SmtpMailMessage mail = NewMail();
            mail.Cc.Add("cc@example.com");
            mail.Bcc.Add("hidden@example.com");
            mail.ReplyTo = new MailAddress2("reply@example.com");
            mail.Sender = new MailAddress2("sender@example.com");
            mail.Subject = "Grüße aus Köln";
            // The +02:00 offset is kept as written. The Date header is expected in RFC 5322 form
            // with the same local time and +0200, not converted to UTC.
            mail.Date = new DateTimeOffset(2024, 3, 5, 14, 7, 9, TimeSpan.FromHours(2));
            mail.TextBody = "Hi";
            string text = MimeText.Of(mail);

            Assert.Equal("Jörg Müller <joerg@example.com>", MimeText.Words(MimeText.Header(text, "From")));
            Assert.Equal("<a@b.c>, \"Doe, John\" <j@x.com>", MimeText.Header(text, "To"));
            Assert.Equal("<cc@example.com>", MimeText.Header(text, "Cc"));
            Assert.Equal("<reply@example.com>", MimeText.Header(text, "Reply-To"));
            Assert.Equal("<sender@example.com>", MimeText.Header(text, "Sender"));
            // The raw Subject header is an encoded word, so it is compared only after Words turns
            // it back into text.
            Assert.Equal("Grüße aus Köln", MimeText.Words(MimeText.Header(text, "Subject")));
            Assert.Equal("Tue, 05 Mar 2024 14:07:09 +0200", MimeText.Header(text, "Date"));
            Assert.Matches("^<[^@<>]+@example\\.com>$", MimeText.Header(text, "Message-ID"));
            Assert.Equal("1.0", MimeText.Header(text, "MIME-Version"));
            Assert.Null(MimeText.Header(text, "Bcc"));
            Assert.DoesNotContain("hidden@example.com", text);
        }

        /// <summary>
        /// Q gives =?charset?Q? and B gives =?charset?B?. For Auto the test checks only up to the
        /// charset, leaving open whether Q or B is chosen. Subject and the From display name must
        /// both use the same form and decode back to their original text.
        /// </summary>
        [Theory]
        [InlineData(TransferEncoding.EncodingQuotedPrintable, "utf-8", "=?utf-8?Q?")]
        [InlineData(TransferEncoding.EncodingBase64, "iso-8859-1", "=?iso-8859-1?B?")]
        [InlineData(TransferEncoding.EncodingAuto, "iso-8859-1", "=?iso-8859-1?")]
        public void SubjectAndNamesAreWordsOfTheHeaderEncodingAndCharset(TransferEncoding encoding, string charset, string start)
        {
            SmtpMailMessage mail = NewMail();
            mail.HeaderEncoding = encoding;
            mail.Charset = charset;
            // The subject has non-ASCII letters, a comma and double quotes, so it cannot stay
            // plain, and the quotes must survive encoding.
            mail.Subject = "Çà va, \"ami\"?";
            string text = MimeText.Of(mail);

            string subject = MimeText.Header(text, "Subject");
            Assert.StartsWith(start, subject);
            Assert.Equal("Çà va, \"ami\"?", MimeText.Words(subject));
            Assert.StartsWith(start, MimeText.Header(text, "From"));
            Assert.Equal("Jörg Müller <joerg@example.com>", MimeText.Words(MimeText.Header(text, "From")));
        }

        /// <summary>
        /// Under the default automatic header encoding, a subject of pure ASCII is written
        /// unencoded.
        /// </summary>
        [Fact]
        public void AsciiSubjectStaysPlainUnderAutoEncoding()
        {
            SmtpMailMessage mail = NewMail();
            mail.Subject = "Plain words";
            Assert.Equal("Plain words", MimeText.Header(MimeText.Of(mail), "Subject"));
        }

        /// <summary>
        /// Expected headers per style: EASendMailStyle writes only X-Priority, OutlookExpressStyle
        /// adds X-MSMail-Priority, and OutlookStyle also adds Importance and a word after the
        /// X-Priority digit. A null expectation means the header must be absent. The scale is 1 for
        /// High, 3 for Normal and 5 for Low.
        /// </summary>
        [Theory]
        [InlineData(QuoteStyle.EASendMailStyle, MailPriority.High, "1", null, null)]
        [InlineData(QuoteStyle.EASendMailStyle, MailPriority.Low, "5", null, null)]
        [InlineData(QuoteStyle.OutlookExpressStyle, MailPriority.High, "1", "High", null)]
        [InlineData(QuoteStyle.OutlookExpressStyle, MailPriority.Normal, "3", "Normal", null)]
        [InlineData(QuoteStyle.OutlookStyle, MailPriority.Low, "5 (Lowest)", "Low", "Low")]
        [InlineData(QuoteStyle.OutlookStyle, MailPriority.High, "1 (Highest)", "High", "High")]
        public void PriorityAndStyleGiveTheirHeaders(QuoteStyle style, MailPriority priority, string xPriority, string msMail, string importance)
        {
            SmtpMailMessage mail = NewMail();
            mail.Priority = priority;
            mail.Style = style;
            string text = MimeText.Of(mail);

            Assert.Equal(xPriority, MimeText.Header(text, "X-Priority"));
            Assert.Equal(msMail, MimeText.Header(text, "X-MSMail-Priority"));
            Assert.Equal(importance, MimeText.Header(text, "Importance"));
            Assert.False(string.IsNullOrEmpty(MimeText.Header(text, "X-Mailer")));
            // In every style, the Message-ID has exactly one @ and ends in the From domain.
            Assert.EndsWith("@example.com>", MimeText.Header(text, "Message-ID"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(MimeText.Header(text, "Message-ID"), "@"));
        }

        [Fact]
        public void ReadReceiptAsksForANotificationToFrom()
        {
            SmtpMailMessage mail = NewMail();
            // Disposition-Notification-To is absent by default and appears only after ReadReceipt
            // is set, pointing at the From address.
            Assert.Null(MimeText.Header(MimeText.Of(mail), "Disposition-Notification-To"));
            mail.ReadReceipt = true;
            Assert.EndsWith("<joerg@example.com>", MimeText.Header(MimeText.Of(mail), "Disposition-Notification-To"));
        }

        [Fact]
        public void TextOnlyGivesOneTextPlainPart()
        {
            SmtpMailMessage mail = NewMail();
            mail.TextBody = "Just text";
            string text = MimeText.Of(mail);

            Assert.StartsWith("text/plain", MimeText.Header(text, "Content-Type"));
            // A text-only message must not be wrapped in any multipart container.
            Assert.DoesNotContain("multipart", text);
            Assert.Equal("Just text", MimeText.Body(text, "Content-Transfer-Encoding"));
        }

        /// <summary>
        /// With AutoTextBody at its default, setting HtmlBody produces a text/plain alternative
        /// made by stripping the tags. Setting HtmlBody again regenerates that text, so the plain
        /// part follows the latest HTML. With AutoTextBody off, the message is a single text/html
        /// part.
        /// </summary>
        [Fact]
        public void HtmlWithAutoTextBodyGivesAnAlternativeWithATextPartMadeFromTheHtml()
        {
            SmtpMailMessage mail = NewMail();
            mail.HtmlBody = "<html><body><p>Hello <b>World</b></p></body></html>";
            string text = MimeText.Of(mail);

            Assert.StartsWith("multipart/alternative", MimeText.Header(text, "Content-Type"));
            Assert.Equal("Hello World", MimeText.Body(text, "text/plain").Trim());
            Assert.Contains("<b>World</b>", MimeText.Body(text, "text/html"));
            mail.HtmlBody = "<p>Goodbye</p>";
            Assert.Equal("Goodbye", MimeText.Body(MimeText.Of(mail), "text/plain").Trim());

            mail = NewMail();
            mail.AutoTextBody = false;
            mail.HtmlBody = "<p>Hello</p>";
            text = MimeText.Of(mail);
            Assert.StartsWith("text/html", MimeText.Header(text, "Content-Type"));
        }

        [Theory]
        [InlineData(BodyEncoding.EncodingQuotedPrintable, "quoted-printable")]
        [InlineData(BodyEncoding.EncodingBase64, "base64")]
        [InlineData(BodyEncoding.Encoding7bit, "7bit")]
        [InlineData(BodyEncoding.Encoding8bit, "8bit")]
        public void TransferEncodingAndCharsetApplyToTheBody(BodyEncoding encoding, string token)
        {
            // The body mixes a non-ASCII letter, a first line longer than 76 characters from the
            // 30 repeated words, an equals sign that quoted-printable must escape, a euro sign
            // that exists in iso-8859-15, and a CRLF.
            string body = "Größe:" + string.Concat(System.Linq.Enumerable.Repeat(" word", 30)) + " = 100 €\r\nline two";
            SmtpMailMessage mail = NewMail();
            mail.Charset = "iso-8859-15";
            mail.TransferEncoding = encoding;
            mail.TextBody = body;
            string text = MimeText.Of(mail);

            Assert.Equal(token, MimeText.Header(text, "Content-Transfer-Encoding"));
            Assert.Contains("charset=\"iso-8859-15\"", MimeText.Header(text, "Content-Type"));
            string raw = MimeText.Body(text, "Content-Transfer-Encoding");
            // Every encoded line, for 7bit and 8bit too, must fit in 76 characters, so the long
            // first line must be wrapped.
            Assert.All(raw.Split("\r\n"), line => Assert.True(line.Length <= 76));
            // Base64 and quoted-printable output is decoded to bytes, while 7bit and 8bit text is
            // taken byte for byte through Latin1. All of it is then read as iso-8859-15.
            byte[] bytes = encoding == BodyEncoding.EncodingBase64 ? Convert.FromBase64String(raw)
                : encoding == BodyEncoding.EncodingQuotedPrintable ? MimeText.Qp(raw) : Encoding.Latin1.GetBytes(raw);
            string decoded = Encoding.GetEncoding("iso-8859-15").GetString(bytes);
            // Line breaks are removed before comparing, because wrapping may insert new ones. The
            // next check then proves that the original CRLF before the second line is kept.
            Assert.Equal(body.Replace("\r\n", ""), decoded.Replace("\r\n", ""));
            Assert.Contains("\r\nline two", decoded);
        }
    }
}
