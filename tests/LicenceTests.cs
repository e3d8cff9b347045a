/*
 * Checks which licence keys let an SmtpMailMessage be built. The trial key works while the store
 * reports an inactive licence, and an unknown or empty key is refused. The trial key is also
 * refused once IsActive is true. That flag is shared state, so the last test resets it in a
 * finally block to keep the other tests on the inactive licence.
 */
using System;
using EASendMail;
using Windows.ApplicationModel.Store;
using Xunit;

namespace MailLibrary.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void TrialKeyBuildsAMessageWhileTheStoreAnswersUnpaid()
        {
            SmtpMailMessage mail = new SmtpMailMessage(TrialKey.Value);
            // Finding a MIME-Version header shows the constructor finished building the message.
            Assert.NotEqual(-1, mail.Headers.SearchKey("MIME-Version"));
        }

        [Fact]
        public void UnknownKeyIsRefused()
        {
            Assert.ThrowsAny<Exception>(() => new SmtpMailMessage("not-a-key"));
            Assert.ThrowsAny<Exception>(() => new SmtpMailMessage(""));
        }

        [Fact]
        public void TrialKeyIsRefusedOnceTheStoreLicenceIsActive()
        {
            try
            {
                CurrentApp.LicenseInformation.IsActive = true;
                Assert.ThrowsAny<Exception>(() => new SmtpMailMessage(TrialKey.Value));
            }
            finally
            {
                CurrentApp.LicenseInformation.IsActive = false;
            }
        }
    }
}
