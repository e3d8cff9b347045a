/*
 * Exercises attachment parts built directly and parsed from a loaded message. It covers loading
 * from bytes or an app-data URI, how the name and Content-ID shape the headers, how EncodedContent
 * follows TransferEncoding, and saving the decoded bytes to disk. Each test builds its own part or
 * message. Tests that write a file give it a unique name and delete it in a finally block, so a
 * failed assertion leaves no file behind.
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
    public class AttachmentTests
    {
        /// <summary>
        /// Builds a fixed byte pattern where byte i is i * 7 cut to a byte, so a length of 3 gives
        /// 0, 7, 14. Two calls with the same length give equal arrays, which lets a test compare
        /// loaded content with a fresh call.
        /// </summary>
        private static byte[] Sample(int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7);
            return data;
        }

        [Fact]
        public async Task LoadAndLoadAsyncTakeTheBytesAndTheLastPathSegmentAsName()
        {
            Attachment part = new Attachment();
            // The name is the text after the last backslash with its case kept. The content type
            // still comes out as text/plain for the upper-case .TXT extension.
            part.Load("c:\\temp\\Notes.TXT", Encoding.ASCII.GetBytes("note"));
            Assert.Equal("Notes.TXT", part.Name);
            Assert.Equal("text/plain; name=\"Notes.TXT\"", MimeText.Header(part.ToString(), "Content-Type"));
            Assert.Equal("attachment; filename=\"Notes.TXT\"", MimeText.Header(part.ToString(), "Content-Disposition"));

            // A unique name keeps test runs from colliding on the same LocalFolder file.
            string name = MessageAttachmentTests.Unique(".jpg");
            string path = Path.Combine(ApplicationData.Current.LocalFolder.Path, name);
            File.WriteAllBytes(path, Sample(100));
            try
            {
                await part.LoadAsync("ms-appdata:///local/" + name);
                Assert.Equal(name, part.Name);
                Assert.Equal(Sample(100), part.UnencodeContent);
                Assert.StartsWith("image/jpeg", MimeText.Header(part.ToString(), "Content-Type"));
                // EncodedContent is ASCII base64 text, so decoding it has to give back the raw 100
                // bytes exactly.
                Assert.Equal(Sample(100), Convert.FromBase64String(Encoding.ASCII.GetString(part.EncodedContent)));
            }
            finally
            {
                File.Delete(path);
            }
            // This runs after the finally block has deleted the file, so loading the same URI a
            // second time has to fail.
            await Assert.ThrowsAnyAsync<Exception>(async () => await part.LoadAsync("ms-appdata:///local/" + name));
        }

        [Fact]
        public void NameAndContentIdFollowTheirRules()
        {
            Attachment part = new Attachment();
            // HeaderEncoding is set before Load so it governs how the non-ASCII name is written.
            // The assertions compare the output of MimeText.Words, which checks the name the
            // headers yield rather than their raw encoded form.
            part.HeaderEncoding = TransferEncoding.EncodingBase64;
            part.Load("Bericht über 2024.pdf", Sample(3));
            string text = part.ToString();
            Assert.Equal("application/pdf; name=\"Bericht über 2024.pdf\"", MimeText.Words(MimeText.Header(text, "Content-Type")));
            Assert.Equal("attachment; filename=\"Bericht über 2024.pdf\"", MimeText.Words(MimeText.Header(text, "Content-Disposition")));

            // An empty ContentID has to drop the Content-ID header rather than write an empty one.
            part.ContentID = "";
            Assert.Null(MimeText.Header(part.ToString(), "Content-ID"));
            // Once a Content-ID is set, the disposition is expected to become a bare inline with
            // no filename. Renaming to other.png switches the type to image/png, so the type
            // follows the current Name, not the one given at Load.
            part.ContentID = "pic1@example";
            part.Name = "other.png";
            text = part.ToString();
            Assert.Equal("<pic1@example>", MimeText.Header(text, "Content-ID"));
            Assert.Equal("inline", MimeText.Header(text, "Content-Disposition"));
            Assert.Equal("image/png; name=\"other.png\"", MimeText.Words(MimeText.Header(text, "Content-Type")));

            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.LoadMessage(MessageLoadTests.Bytes("MIME-Version: 1.0", "Content-Type: multipart/mixed; boundary=b", "", "--b",
                "Content-Type: text/plain", "", "body", "--b",
                "Content-Type: application/octet-stream; name=\"dir/a:b?.bin\"", "Content-Transfer-Encoding: base64", "", "AAE=", "--b",
                "Content-Type: image/gif", "Content-Location: http://x.example/img/logo.gif", "Content-Transfer-Encoding: base64", "", "R0lG", "--b",
                "Content-Type: image/png; name=ct.png", "Content-ID: <c1>", "Content-Disposition: attachment; filename=cd.png", "", "x", "--b--", ""));
            // MimeParts holds only the non-body parts, so index 0 is the part after the text/plain
            // body. The name dir/a:b?.bin keeps only its last path segment, and ':' and '?' become
            // '_', giving a_b_.bin.
            Assert.Equal("a_b_.bin", mail.MimeParts[0].Name);
            // This part has no name parameter, so its name comes from the last segment of the
            // Content-Location URL.
            Assert.Equal("logo.gif", mail.MimeParts[1].Name);
            // The Content-ID loses its angle brackets, and the disposition filename cd.png is
            // chosen over the content-type name ct.png.
            Assert.Equal("c1", mail.MimeParts[2].ContentID);
            Assert.Equal("cd.png", mail.MimeParts[2].Name);
        }

        [Fact]
        public void EncodedContentFollowsTheTransferEncoding()
        {
            Attachment part = new Attachment();
            byte[] data = Sample(200);
            part.Load("data.bin", data);
            string base64 = Encoding.ASCII.GetString(part.EncodedContent);
            // Every base64 line has to be at most 76 characters. The 200 bytes encode to 268
            // characters, so the text spans four lines.
            Assert.All(base64.TrimEnd().Split("\r\n"), line => Assert.True(line.Length <= 76));
            Assert.Equal(data, Convert.FromBase64String(base64));

            // Changing TransferEncoding re-encodes the same bytes as quoted-printable. The lines
            // stay within 76 characters, and MimeText.Qp turns them back into the original data.
            part.TransferEncoding = BodyEncoding.EncodingQuotedPrintable;
            string qp = Encoding.ASCII.GetString(part.EncodedContent);
            Assert.Equal("quoted-printable", MimeText.Header(part.ToString(), "Content-Transfer-Encoding"));
            Assert.All(qp.Split("\r\n"), line => Assert.True(line.Length <= 76));
            Assert.Equal(data, MimeText.Qp(qp));

            // 7bit is not kept for this binary content: the header falls back to base64, and the
            // encoded bytes match the first base64 text exactly.
            part.TransferEncoding = BodyEncoding.Encoding7bit;
            Assert.Equal("base64", MimeText.Header(part.ToString(), "Content-Transfer-Encoding"));
            Assert.Equal(base64, Encoding.ASCII.GetString(part.EncodedContent));
        }

        [Fact]
        public async Task SaveAsWritesTheDecodedBytes()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            // The trailing '=' on "A=00=FFB=" is a soft line break, so the next line "C" joins on
            // directly. Decoding gives A, 0x00, 0xFF, B, C, which is 65, 0, 255, 66, 67.
            mail.LoadMessage(MessageLoadTests.Bytes("MIME-Version: 1.0", "Content-Type: multipart/mixed; boundary=b", "", "--b",
                "Content-Type: text/plain", "", "body", "--b",
                "Content-Type: application/octet-stream; name=x.bin", "Content-Transfer-Encoding: quoted-printable", "", "A=00=FFB=", "C", "--b--", ""));
            string path = Path.Combine(ApplicationData.Current.TemporaryFolder.Path, MessageAttachmentTests.Unique(".bin"));
            // MimeParts is typed as IMimePartPtr, so the cast is needed to reach SaveAsAsync.
            Attachment part = (Attachment)mail.MimeParts[0];
            try
            {
                await part.SaveAsAsync(path, false);
                Assert.Equal(new byte[] { 65, 0, 255, 66, 67 }, File.ReadAllBytes(path));
                // With overwrite false, saving over the file just written has to fail.
                await Assert.ThrowsAnyAsync<Exception>(async () => await part.SaveAsAsync(path, false));
                part.UnencodeContent = new byte[] { 1 };
                // With overwrite true, the file is replaced by the new UnencodeContent, not by the
                // bytes parsed from the message.
                await part.SaveAsAsync(path, true);
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
