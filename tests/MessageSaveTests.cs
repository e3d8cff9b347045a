/*
 * Tests writing messages to files with SaveAsAsync, resetting a message, and re-encoding a loaded
 * message. Saved files keep the Bcc header, while the message's own encoded text must not, even
 * after a save fails. Files go to the program folder, the app local folder or the temp folder
 * depending on the path prefix, and each has a unique name that is deleted in finally.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EASendMail;
using Windows.Storage;
using Xunit;

namespace MailLibrary.Tests
{
    public class MessageSaveTests
    {
        private static SmtpMailMessage NewMail()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("me@example.org");
            mail.To.Add("you@example.com");
            mail.Bcc.Add("secret@example.com");
            mail.Subject = "Saved";
            mail.TextBody = "Body text";
            return mail;
        }

        /// <summary>
        /// An empty prefix writes relative to the program folder. The local and temp prefixes map
        /// to ApplicationData's LocalFolder and TemporaryFolder, which root mirrors in order to
        /// find the file.
        /// </summary>
        [Theory]
        [InlineData("", null)]
        [InlineData("ms-appdata:///local/", "local")]
        [InlineData("ms-appdata:///temp/", "temp")]
        public async Task SaveAsWritesTheMessageWithItsBcc(string prefix, string folder)
        {
            string name = MessageAttachmentTests.Unique(".eml");
            string root = folder == null ? AppContext.BaseDirectory
                : folder == "local" ? ApplicationData.Current.LocalFolder.Path : ApplicationData.Current.TemporaryFolder.Path;
            string path = Path.Combine(root, name);
            SmtpMailMessage mail = NewMail();
            try
            {
                await mail.SaveAsAsync(prefix + name, false);
                string text = MimeText.Of(File.ReadAllBytes(path));
                Assert.Equal("<secret@example.com>", MimeText.Header(text, "Bcc"));
                Assert.Equal("Saved", MimeText.Header(text, "Subject"));
                Assert.Equal("Body text", MimeText.Body(text, "Content-Transfer-Encoding"));
                // Bcc goes only into the saved copy, so encoding the message afterward still omits
                // it.
                Assert.Null(MimeText.Header(MimeText.Of(mail), "Bcc"));

                // Saving again with overwrite false onto an existing file throws and sets
                // LastErrorMessage. With true the file is replaced, which the new Subject proves.
                await Assert.ThrowsAnyAsync<Exception>(async () => await mail.SaveAsAsync(prefix + name, false));
                Assert.NotEqual("", mail.LastErrorMessage);
                mail.Subject = "Again";
                await mail.SaveAsAsync(prefix + name, true);
                Assert.Equal("Again", MimeText.Header(MimeText.Of(File.ReadAllBytes(path)), "Subject"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AFailedSaveLeavesNoBccHeaderForSending()
        {
            // A file of the program folder that links to a full disk.
            string name = MessageAttachmentTests.Unique(".eml");
            string path = Path.Combine(AppContext.BaseDirectory, name);
            File.CreateSymbolicLink(path, "/dev/full");
            try
            {
                SmtpMailMessage mail = NewMail();
                // The write fails with an IOException. The message must not keep the Bcc header
                // that saving adds, or a later send would carry it.
                await Assert.ThrowsAnyAsync<IOException>(async () => await mail.SaveAsAsync(name, true));
                Assert.Null(MimeText.Header(MimeText.Of(mail), "Bcc"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ResetClearsTheMessageAndGivesANewIdOfTheFromDomain()
        {
            SmtpMailMessage mail = NewMail();
            mail.Cc.Add("cc@example.com");
            mail.HtmlBody = "<p>x</p>";
            mail.AddAttachment("a.txt", new byte[] { 1 });
            string id = mail.MessageID;
            // The id is hex digits and dots before @ and the From domain, and it stays the same
            // across reads until a reset.
            Assert.Matches("^<[0-9a-f.]+@example\\.org>$", id);
            Assert.Equal(id, mail.MessageID);

            // ResetMessageID and Reset each give a new id. Reset empties the recipients, parts,
            // subject and both bodies but keeps From.
            mail.ResetMessageID();
            string second = mail.MessageID;
            Assert.NotEqual(id, second);
            mail.Reset();
            Assert.NotEqual(second, mail.MessageID);
            Assert.Equal(0, mail.To.Count + mail.Cc.Count + mail.Bcc.Count + mail.MimeParts.Count);
            Assert.Equal("", mail.Subject + mail.TextBody + mail.HtmlBody);
            Assert.Equal("me@example.org", mail.From.Address);
        }

        [Fact]
        public void ALoadedMessageWithTwoSignatureHeadersIsWrittenWithOneHeaderBlock()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            // Two DKIM-Signature headers come before the usual headers. Re-encoding must write
            // MIME-Version, Content-Type and the custom header once each, not repeat them for each
            // signature.
            mail.LoadMessage(MessageLoadTests.Bytes(
                "DKIM-Signature: v=1; d=example.com; b=one",
                "DKIM-Signature: v=1; d=example.net; b=two",
                "From: a@example.com",
                "To: b@example.com",
                "Subject: signed",
                "MIME-Version: 1.0",
                "Content-Type: text/plain; charset=us-ascii",
                "X-Custom: kept",
                "",
                "Signed body",
                ""));
            string text = MimeText.Of(mail);

            Assert.Single(Regex.Matches(text, "(?m)^MIME-Version:"));
            Assert.Single(Regex.Matches(text, "(?m)^X-Custom: kept\r\n"));
            Assert.Single(Regex.Matches(text, "(?m)^Content-Type:"));
            Assert.Equal("Signed body", MimeText.Body(text, "Content-Transfer-Encoding").Trim());
        }
    }
}
