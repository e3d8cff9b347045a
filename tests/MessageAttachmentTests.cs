/*
 * Checks the message-level attachment calls: building a multipart/mixed message with a base64
 * part, loading attachments from the program folder, LocalFolder and HTTP, removing them by name,
 * and what a failed load leaves behind. Files written for a test use names from Unique and are
 * deleted in a finally block.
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
    public class MessageAttachmentTests
    {
        /// <summary>
        /// Mixes text, a CRLF and control bytes, so every round trip checked below has to be byte
        /// exact.
        /// </summary>
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("%PDF-1.4 some bytes\r\n\x01\x02");

        internal static string Unique(string extension)
        {
            // Returns "t" plus the 32 hex digits of a new GUID plus the extension, giving a fresh
            // file name on each call. AttachmentTests uses it as well.
            return "t" + Guid.NewGuid().ToString("N") + extension;
        }

        [Fact]
        public void AddAttachmentGivesAMixedMessageWithABase64Part()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.TextBody = "See the file.";
            mail.AddAttachment("report.pdf", Data);
            string text = MimeText.Of(mail);

            Assert.StartsWith("multipart/mixed", MimeText.Header(text, "Content-Type"));
            // Cuts the text from the part's Content-Type header onward, so the lookups below find
            // the part's headers and not the message's.
            string part = text.Substring(text.IndexOf("application/pdf", StringComparison.Ordinal) - "Content-Type: ".Length);
            Assert.Equal("application/pdf; name=\"report.pdf\"", MimeText.Header(part, "Content-Type"));
            Assert.Equal("base64", MimeText.Header(part, "Content-Transfer-Encoding"));
            Assert.Equal("attachment; filename=\"report.pdf\"", MimeText.Header(part, "Content-Disposition"));
            Assert.Equal(Data, Convert.FromBase64String(MimeText.Body(part, "Content-Disposition")));
            Assert.Equal("See the file.", MimeText.Body(text, "text/plain"));
        }

        [Fact]
        public async Task AddAttachmentAsyncReadsTheProgramFolderTheLocalFolderAndHttp()
        {
            string name = Unique(".txt");
            string appFile = Path.Combine(AppContext.BaseDirectory, name);
            string localFile = Path.Combine(ApplicationData.Current.LocalFolder.Path, name);
            File.WriteAllBytes(appFile, Data);
            File.WriteAllBytes(localFile, Data);
            using HttpPeer peer = new HttpPeer(r => new HttpPeerResponse { Body = Data });
            try
            {
                SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
                // A bare name is read from the program folder, an ms-appdata URI from LocalFolder
                // and an http URL from the peer. Each attachment takes the last path segment as
                // its name.
                await mail.AddAttachmentAsync(name);
                await mail.AddAttachmentAsync("ms-appdata:///local/" + name);
                await mail.AddAttachmentAsync(peer.Url + "files/" + name);

                Assert.Equal(3, mail.MimeParts.Count);
                foreach (IMimePartPtr part in mail.MimeParts)
                {
                    Assert.Equal(name, part.Name);
                    Assert.Equal(Data, part.UnencodeContent);
                }
                Assert.Equal("/files/" + name, peer.Requests[0].Path);
            }
            finally
            {
                File.Delete(appFile);
                File.Delete(localFile);
            }
        }

        [Fact]
        public void RemoveAttachmentMatchesTheNameInAnyCaseAndClearRemovesAll()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.AddAttachment("One.txt", Data);
            mail.AddAttachment("two.txt", Data);
            mail.AddAttachment("three.txt", Data);

            // Removal ignores case and keeps the order of the rest, and removing a name that is
            // absent changes nothing.
            mail.RemoveAttachment("ONE.TXT");
            Assert.Equal(new[] { "two.txt", "three.txt" }, System.Linq.Enumerable.Select(mail.MimeParts, p => p.Name));
            mail.RemoveAttachment("missing.txt");
            Assert.Equal(2, mail.MimeParts.Count);
            mail.ClearAttachments();
            Assert.Empty(mail.MimeParts);
            // Once no attachments remain, the message is no longer written as multipart.
            Assert.DoesNotContain("multipart", MimeText.Of(mail));
        }

        [Fact]
        public async Task AMissingFileFailsAndSetsLastErrorMessage()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            await Assert.ThrowsAnyAsync<Exception>(async () => await mail.AddAttachmentAsync(Unique(".txt")));
            // A failed load sets LastErrorMessage and adds no part. A 404 reply over HTTP fails
            // the same way.
            Assert.NotEqual("", mail.LastErrorMessage);
            Assert.Empty(mail.MimeParts);
            using HttpPeer peer = new HttpPeer(r => new HttpPeerResponse { Status = 404 });
            await Assert.ThrowsAnyAsync<Exception>(async () => await mail.AddAttachmentAsync(peer.Url + "gone.txt"));
            Assert.Empty(mail.MimeParts);
        }
    }
}
