/*
 * Encodes a message with a two-line text body and a binary attachment, then loads EncodedContent
 * into a second SmtpMailMessage. It checks that the addresses, subject, body and attachment bytes
 * come back unchanged.
 */
using System.Text;
using EASendMail;
using Xunit;

namespace MailLibrary.Tests
{
    public class MessageRoundTripTests
    {
        [Fact]
        public void EncodedMessageLoadsBackWithItsFieldsAndAttachment()
        {
            // This gives 0 to 255 and then 0 to 43 again, since the byte cast wraps at 256. Every
            // byte value occurs, so the attachment encoding must keep non-text bytes intact.
            byte[] attachment = new byte[300];
            for (int i = 0; i < attachment.Length; i++)
            {
                attachment[i] = (byte)i;
            }
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            mail.From = new MailAddress2("Tester <tester@example.com>");
            mail.To = new AddressCollection("one@example.com, Two <two@example.com>");
            mail.Subject = "Round trip";
            mail.TextBody = "Hello there.\r\nSecond line.";
            mail.AddAttachment("data.bin", attachment);

            SmtpMailMessage loaded = new SmtpMailMessage(TrialKey.Value);
            loaded.LoadMessage(mail.EncodedContent);

            Assert.Equal("tester@example.com", loaded.From.Address);
            Assert.Equal("Tester", loaded.From.Name);
            Assert.Equal(2, loaded.To.Count);
            Assert.Equal("two@example.com", loaded.To[1].Address);
            Assert.Equal("Round trip", loaded.Subject);
            Assert.Equal("Hello there.\r\nSecond line.", loaded.TextBody);
            Assert.Single(loaded.MimeParts);
            Assert.Equal("data.bin", loaded.MimeParts[0].Name);
            Assert.Equal(attachment, loaded.MimeParts[0].UnencodeContent);
        }
    }
}
