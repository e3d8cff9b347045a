using System;
using System.Globalization;

namespace EASendMail
{
    /// <summary>
    /// Converts the domain of an address between Unicode and its ASCII (IDN) form.
    /// </summary>
    internal static class IdnDomain
    {
        private static readonly IdnMapping idn = new IdnMapping();

        /// <summary>
        /// The domain after the last '@' in ASCII form; an address without a domain, or one that
        /// cannot be converted, is returned as given.
        /// </summary>
        public static string ToAscii(string address)
        {
            return Convert(address, true);
        }

        public static string ToUnicode(string address)
        {
            return Convert(address, false);
        }

        private static string Convert(string address, bool toAscii)
        {
            int at = address.LastIndexOf('@');
            string domain = address.Substring(at + 1);
            if (domain.Length == 0)
            {
                return address;
            }
            try
            {
                domain = toAscii ? idn.GetAscii(domain) : idn.GetUnicode(domain);
            }
            catch (ArgumentException)
            {
                return address;
            }
            return address.Substring(0, at + 1) + domain;
        }
    }
}
