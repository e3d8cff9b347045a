/*
 * Tests parsing raw message bytes into SmtpMailMessage: folded and encoded headers in several
 * charsets, repeated address headers, nested multipart bodies with attachments, uuencoded
 * attachments in a plain body, and dates with numeric and named zones. Bytes builds each message
 * as a Latin-1 byte array of CRLF-joined lines, and MessageSaveTests and MimePartTests reuse it.
 * Multipart and AssertMultipart give one message and its expected fields, which are checked both
 * from memory and from a file in the app's local folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EASendMail;
using Windows.Storage;
using Xunit;

namespace MailLibrary.Tests
{
    public class MessageLoadTests
    {
        /// <summary>
        /// Latin-1 maps each char below 256 to one byte, so the non-ASCII letters in the raw lines
        /// become single bytes, as an iso-8859-1 message needs.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.Latin1;
        private static readonly byte[] Pdf = { 0x25, 0x50, 0x44, 0x46, 0, 0xFF, 0x80, 10, 13 };

        internal static byte[] Bytes(params string[] lines)
        {
            return Latin1.GetBytes(string.Join("\r\n", lines));
        }

        private static byte[] Multipart()
        {
            // The message includes a Received line before From and a Subject folded over two
            // encoded words in different encodings. It has two To headers and two Cc headers, one
            // in lowercase, whose lists must be joined. It also has a preamble before the first
            // boundary, an alternative nested in mixed, a quoted-printable soft line break, and
            // attachment names that are encoded words inside quotes.
            return Bytes(
                "Received: from relay by mx; Tue, 5 Mar 2024 10:00:00 +0000",
                "From: =?iso-8859-1?Q?J=F6rg_M=FCller?= <joerg@example.com>",
                "To: one@example.com, =?utf-8?B?w5xiZXI=?= <two@example.com>",
                "Subject: =?iso-8859-1?B?" + Convert.ToBase64String(Latin1.GetBytes("Grüße")) + "?=",
                " =?iso-8859-1?Q?_aus_K=F6ln?=",
                "To: \"Doe, John\" <john@example.com>",
                "Cc: cc1@example.com",
                "cc: cc2@example.com",
                "Date: Tue, 05 Mar 2024 09:30:00 -0230",
                "MIME-Version: 1.0",
                "Content-Type: multipart/mixed; boundary=\"outer\"",
                "",
                "preamble",
                "--outer",
                "Content-Type: multipart/alternative; boundary=\"inner\"",
                "",
                "--inner",
                "Content-Type: text/plain; charset=\"iso-8859-1\"",
                "Content-Transfer-Encoding: quoted-printable",
                "",
                "Gr=FC=DFe, a long line that is folded by a soft=",
                " break.",
                "--inner",
                "Content-Type: text/html; charset=iso-8859-1",
                "Content-Transfer-Encoding: base64",
                "",
                Convert.ToBase64String(Latin1.GetBytes("<p>Grüße</p>")),
                "--inner--",
                "--outer",
                "Content-Type: application/pdf; name=\"=?iso-8859-1?Q?r=E9sum=E9.pdf?=\"",
                "Content-Transfer-Encoding: base64",
                "Content-Disposition: attachment; filename=\"=?iso-8859-1?Q?r=E9sum=E9.pdf?=\"",
                "",
                Convert.ToBase64String(Pdf),
                "--outer",
                "Content-Type: text/plain; name=notes.txt",
                "Content-Disposition: attachment",
                "",
                "plain note",
                "--outer--",
                "");
        }

        private static string[] Addresses(AddressCollection list)
        {
            string[] result = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
                result[i] = list[i].Address;
            return result;
        }

        /// <summary>
        /// The two Subject encoded words join without the folding space, and the underscore in Q
        /// becomes a space. The -0230 offset turns 09:30 into 12:00 UTC. The soft break joins the
        /// two quoted-printable lines. The text/plain attachment is kept as a part, not taken as
        /// the text body, and parts keep message order.
        /// </summary>
        private static void AssertMultipart(SmtpMailMessage mail)
        {
            Assert.Equal("joerg@example.com", mail.From.Address);
            Assert.Equal("Jörg Müller", mail.From.Name);
            Assert.Equal(new[] { "one@example.com", "two@example.com", "john@example.com" }, Addresses(mail.To));
            Assert.Equal("Über", mail.To[1].Name);
            Assert.Equal("Doe, John", mail.To[2].Name);
            Assert.Equal(new[] { "cc1@example.com", "cc2@example.com" }, Addresses(mail.Cc));
            Assert.Equal("Grüße aus Köln", mail.Subject);
            Assert.Equal(new DateTime(2024, 3, 5, 12, 0, 0), mail.Date.UtcDateTime);
            Assert.Equal("Grüße, a long line that is folded by a soft break.", mail.TextBody);
            Assert.Equal("<p>Grüße</p>", mail.HtmlBody);
            Assert.Equal(2, mail.MimeParts.Count);
            Assert.Equal("résumé.pdf", mail.MimeParts[0].Name);
            Assert.Equal(Pdf, mail.MimeParts[0].UnencodeContent);
            Assert.Equal("notes.txt", mail.MimeParts[1].Name);
            Assert.Equal("plain note", Latin1.GetString(mail.MimeParts[1].UnencodeContent));
        }

        [Fact]
        public void LoadMessageReadsAMultipartMessageInAnotherCharset()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.LoadMessage(Multipart());
            AssertMultipart(mail);
        }

        [Fact]
        public async Task LoadMessageAsyncReadsAFileOfTheLocalFolder()
        {
            // Unique comes from MessageAttachmentTests. The finally block deletes the file even
            // when an assertion fails.
            string name = MessageAttachmentTests.Unique(".eml");
            string path = Path.Combine(ApplicationData.Current.LocalFolder.Path, name);
            File.WriteAllBytes(path, Multipart());
            try
            {
                SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
                await mail.LoadMessageAsync("ms-appdata:///local/" + name);
                AssertMultipart(mail);
                // A missing file raises an exception and leaves a message in LastErrorMessage.
                await Assert.ThrowsAnyAsync<Exception>(async () => await mail.LoadMessageAsync("ms-appdata:///local/none" + name));
                Assert.NotEqual("", mail.LastErrorMessage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AUuencodedMessageGivesItsAttachments()
        {
            byte[] second = Encoding.ASCII.GetBytes("Cat");
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            // Two uuencoded blocks follow the plain text, and the second begin line has no mode
            // digits. Both must still become parts named from their begin lines, with the text
            // before them left as TextBody.
            mail.LoadMessage(Bytes(
                "From: old@example.com",
                "Subject: files",
                "",
                "Here are the files.",
                "",
                "begin 644 one.bin",
                "&3W5T4VP`",
                "`",
                "end",
                "begin cat.txt",
                "#0V%T",
                "`",
                "end",
                ""));

            Assert.Equal("files", mail.Subject);
            Assert.Equal("Here are the files.", mail.TextBody.Trim());
            Assert.Equal(2, mail.MimeParts.Count);
            Assert.Equal("one.bin", mail.MimeParts[0].Name);
            Assert.Equal(Encoding.ASCII.GetBytes("OutSl\0"), mail.MimeParts[0].UnencodeContent);
            Assert.Equal("cat.txt", mail.MimeParts[1].Name);
            Assert.Equal(second, mail.MimeParts[1].UnencodeContent);
        }

        /// <summary>
        /// Numeric zones are subtracted from local time: 09:30 at +0200 is 07:30 UTC, and at -0500
        /// it is 14:30. CDT and CST are five and six hours behind UTC, giving 14:30 and 15:30. The
        /// last case has no weekday and a two-digit year, which must be read as the same year as
        /// the other cases.
        /// </summary>
        [Theory]
        [InlineData("Tue, 05 Mar 2024 09:30:00 +0200", 7, 30)]
        [InlineData("Tue, 05 Mar 2024 09:30:00 -0500", 14, 30)]
        [InlineData("Tue, 5 Mar 2024 09:30:00 CDT", 14, 30)]
        [InlineData("Tue, 5 Mar 2024 09:30:00 CST", 15, 30)]
        [InlineData("5 Mar 24 09:30:00 +0000", 9, 30)]
        public void DatesWithNumericAndNamedZonesComeOutRight(string date, int utcHour, int utcMinute)
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.LoadMessage(Bytes("From: a@b.c", "Date: " + date, "", "x"));
            Assert.Equal(new DateTime(2024, 3, 5, utcHour, utcMinute, 0), mail.Date.UtcDateTime);
        }
    }
}
