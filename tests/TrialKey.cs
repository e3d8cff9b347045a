using System;
using System.Text;

namespace MailLibrary.Tests
{
    /// <summary>
    /// The library's own trial key, taken from the form in which ProductKeyValidator holds it.
    /// </summary>
    internal static class TrialKey
    {
        public static readonly string Value = Encoding.ASCII.GetString(Convert.FromBase64String("VHJ5SXQ="));
    }
}
