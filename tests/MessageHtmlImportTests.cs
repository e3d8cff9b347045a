/*
 * Tests importing HTML into SmtpMailMessage. Referenced pictures become inline MIME parts named by
 * cid: links, linked stylesheets become inline style blocks, and whole HTML or text bodies are
 * read from package, app-data or HTTP locations. The constructor creates a uniquely named folder
 * under both the program folder and the app's local folder, and Dispose deletes both, so tests
 * never see each other's files. HttpPeer answers the HTTP cases by path suffix, and Referenced
 * maps a cid link back to the bytes of the part it names.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EASendMail;
using Windows.Storage;
using Xunit;

namespace MailLibrary.Tests
{
    public class MessageHtmlImportTests : IDisposable
    {
        /// <summary>
        /// These are distinct small byte arrays, so comparing part contents tells which source a
        /// part came from.
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        private static readonly byte[] Gif = { 0x47, 0x49, 0x46, 0x38, 9, 8 };
        private const string Css = "p { color: red; }\r\n";
        private readonly string dir = "t" + Guid.NewGuid().ToString("N");
        private readonly string appDir;
        private readonly string localDir;

        public MessageHtmlImportTests()
        {
            appDir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, dir)).FullName;
            localDir = Directory.CreateDirectory(Path.Combine(ApplicationData.Current.LocalFolder.Path, dir)).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(appDir, true);
            Directory.Delete(localDir, true);
        }

        /// <summary>
        /// A path ending in .css gets Css, and one ending in .html gets a page that links s.css and
        /// img/web.gif relatively. Every other path gets Gif. The relative links let a test check
        /// that they resolve against the page URL.
        /// </summary>
        private static HttpPeer Server()
        {
            return new HttpPeer(r => r.Path.EndsWith(".css") ? HttpPeerResponse.Text(Css, 200, "text/css")
                : r.Path.EndsWith(".html") ? HttpPeerResponse.Text("<html><link rel=\"stylesheet\" href=\"s.css\"><img src=\"img/web.gif\"></html>", 200, "text/html")
                : new HttpPeerResponse { Body = Gif, ContentType = "image/gif" });
        }

        /// <summary>
        /// The bytes of the part that the cid: reference at position n of the HTML body names.
        /// </summary>
        private static byte[] Referenced(SmtpMailMessage mail, int n)
        {
            // Takes the nth src="cid:..." in HtmlBody order and looks for a part whose ContentID,
            // with angle brackets trimmed, equals it. When no part matches it throws, so a missing
            // part fails the test.
            string cid = Regex.Matches(mail.HtmlBody, "src=\"cid:([^\"]+)\"")[n].Groups[1].Value;
            foreach (IMimePartPtr part in mail.MimeParts)
                if (part.ContentID.Trim('<', '>') == cid)
                    return part.UnencodeContent;
            throw new Exception("no part for cid " + cid);
        }

        [Fact]
        public async Task ImportHtmlMakesInlinePartsForPicturesAndInlinesTheStylesheet()
        {
            // logo.png resolves against the ms-appx base folder. The data: URI picture has no file
            // name, so its part is expected to be named dot.gif, from its alt text and GIF type.
            File.WriteAllBytes(Path.Combine(appDir, "logo.png"), Png);
            using HttpPeer peer = Server();
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            string html = "<html><head><link rel=\"stylesheet\" href=\"" + peer.Url + "s.css\"></head><body>"
                + "<img src=\"logo.png\"><img alt=\"dot\" src=\"data:image/gif;base64," + Convert.ToBase64String(Gif) + "\">"
                + "<img src=\"" + peer.Url + "web.gif\"></body></html>";
            await mail.ImportHtmlAsync(html, "ms-appx:///" + dir, HtmlImportOptions.ImportLocalPictures | HtmlImportOptions.ImportHttpPictures | HtmlImportOptions.ImportCss);

            // The link tag is replaced by a style block holding the CSS text between CRLFs.
            Assert.Contains("<style>\r\n" + Css + "</style>", mail.HtmlBody);
            Assert.DoesNotContain("<link", mail.HtmlBody);
            Assert.Equal(Png, Referenced(mail, 0));
            Assert.Equal(Gif, Referenced(mail, 1));
            Assert.Equal(Gif, Referenced(mail, 2));
            // Parts are added in document order.
            Assert.Equal(new[] { "logo.png", "dot.gif", "web.gif" }, System.Linq.Enumerable.Select(mail.MimeParts, p => p.Name));
            string text = MimeText.Of(mail);
            // Inline parts make the top-level type multipart/related. The Content-ID header
            // carries the id from the HTML reference, in angle brackets.
            Assert.StartsWith("multipart/related", MimeText.Header(text, "Content-Type"));
            string cid = Regex.Match(mail.HtmlBody, "cid:([^\"]+)").Groups[1].Value;
            Assert.Matches("(?m)^Content-ID: <" + Regex.Escape(cid) + ">\r\n", text);
        }

        [Fact]
        public async Task OptionsChooseWhatIsImported()
        {
            File.WriteAllBytes(Path.Combine(appDir, "a.png"), Png);
            Directory.CreateDirectory(Path.Combine(appDir, "sub"));
            File.WriteAllBytes(Path.Combine(appDir, "sub", "a.png"), Gif);
            using HttpPeer peer = Server();
            string web = "<img src=\"" + peer.Url + "web.gif\">";
            // The HTML holds two references to a.png, a different file sub/a.png with the same
            // name, a missing file and an HTTP picture. NoOptions leaves the HTML unchanged and
            // adds no parts.
            string html = "<p><img src=\"a.png\"><img src=\"a.png\"><img src=\"sub/a.png\"><img src=\"gone.png\">" + web + "</p>";
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);

            await mail.ImportHtmlAsync(html, "ms-appx:///" + dir, HtmlImportOptions.NoOptions);
            Assert.Equal(html, mail.HtmlBody);
            Assert.Empty(mail.MimeParts);

            await mail.ImportHtmlAsync(html, "ms-appx:///" + dir, HtmlImportOptions.ImportLocalPictures);
            // The repeated a.png shares one part, and sub/a.png becomes a renamed a(1).png, so
            // four local references give two parts. gone.png is skipped silently and stays as
            // written. HTTP pictures are not fetched without their option.
            Assert.Equal(new[] { "a.png", "a(1).png" }, System.Linq.Enumerable.Select(mail.MimeParts, p => p.Name));
            Assert.Equal(Referenced(mail, 0), Referenced(mail, 1));
            Assert.Equal(Gif, Referenced(mail, 2));
            Assert.Contains("<img src=\"gone.png\">" + web, mail.HtmlBody);
            Assert.Empty(peer.Requests);

            // Only the parts are cleared, and the import starts again from the original html. With
            // only ImportHttpPictures, the web picture alone becomes a part and the local links
            // stay untouched.
            mail.ClearAttachments();
            await mail.ImportHtmlAsync(html, "ms-appx:///" + dir, HtmlImportOptions.ImportHttpPictures);
            Assert.Single(mail.MimeParts);
            Assert.StartsWith("<p><img src=\"a.png\">", mail.HtmlBody);

            // With ErrorThrowException, the missing gone.png raises an exception instead of being
            // skipped, and LastErrorMessage is set.
            await Assert.ThrowsAnyAsync<Exception>(async () => await mail.ImportHtmlAsync(html, "ms-appx:///" + dir,
                HtmlImportOptions.ImportLocalPictures | HtmlImportOptions.ErrorThrowException));
            Assert.NotEqual("", mail.LastErrorMessage);
        }

        [Fact]
        public async Task ImportHtmlBodyReadsAFileOrAUrlAndResolvesItsLinksAgainstIt()
        {
            // The page in the local folder links s.css and img/pic.png relatively, so both must
            // resolve against the page's ms-appdata location. The non-ASCII text checks that the
            // file's characters survive reading.
            Directory.CreateDirectory(Path.Combine(localDir, "img"));
            File.WriteAllBytes(Path.Combine(localDir, "img", "pic.png"), Png);
            File.WriteAllText(Path.Combine(localDir, "s.css"), Css);
            File.WriteAllText(Path.Combine(localDir, "page.html"), "<html><link href=\"s.css\" rel=\"stylesheet\"><img src=\"img/pic.png\"> Grüße</html>");
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            HtmlImportOptions all = HtmlImportOptions.ImportLocalPictures | HtmlImportOptions.ImportHttpPictures | HtmlImportOptions.ImportCss;

            await mail.ImportHtmlBodyAsync("ms-appdata:///local/" + dir + "/page.html", all);
            Assert.Contains(Css, mail.HtmlBody);
            Assert.Contains(" Grüße", mail.HtmlBody);
            Assert.Equal(Png, Referenced(mail, 0));

            string page = dir + ".html";
            // A plain relative path with no scheme is read from the program folder, and its links
            // resolve against that folder, so dir/a.png is found inside appDir.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, page), "<img src=\"" + dir + "/a.png\">");
            File.WriteAllBytes(Path.Combine(appDir, "a.png"), Gif);
            mail = new SmtpMailMessage(TrialKey.Value);
            await mail.ImportHtmlBodyAsync(page, all);
            // The page lies outside appDir, so Dispose would not remove it.
            File.Delete(Path.Combine(AppContext.BaseDirectory, page));
            Assert.Equal(Gif, Referenced(mail, 0));

            using HttpPeer peer = Server();
            mail = new SmtpMailMessage(TrialKey.Value);
            // Relative links in docs/page.html must be requested under /docs/, which the recorded
            // request paths confirm.
            await mail.ImportHtmlBodyAsync(peer.Url + "docs/page.html", all);
            Assert.Contains(Css, mail.HtmlBody);
            Assert.Equal(Gif, Referenced(mail, 0));
            Assert.Contains("/docs/img/web.gif", System.Linq.Enumerable.Select(peer.Requests, r => r.Path));
        }

        [Fact]
        public async Task ImportTextBodyReadsATextFileAndCanStripTags()
        {
            // With NoOptions, ImportTextBodyAsync puts the file text into TextBody unchanged.
            // ConvertHtmlToText strips the tags. A missing file throws and sets LastErrorMessage.
            File.WriteAllText(Path.Combine(appDir, "body.html"), "<html><body><p>Hello <b>there</b></p></body></html>");
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);

            await mail.ImportTextBodyAsync(dir + "/body.html", HtmlConvertOptions.NoOptions);
            Assert.Equal("<html><body><p>Hello <b>there</b></p></body></html>", mail.TextBody);
            await mail.ImportTextBodyAsync(dir + "/body.html", HtmlConvertOptions.ConvertHtmlToText);
            Assert.Equal("Hello there", mail.TextBody.Trim());
            await Assert.ThrowsAnyAsync<Exception>(async () => await mail.ImportTextBodyAsync(dir + "/none.txt", HtmlConvertOptions.NoOptions));
            Assert.NotEqual("", mail.LastErrorMessage);
        }
    }
}
