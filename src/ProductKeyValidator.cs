/*
 * Validates product keys. A 54-character key carries an edition letter at index 3, a
 * five-character serial at indexes 15–19 and a 33-character signature from index 21.
 * ValidateProductKey picks a salt and a blocked-serial list by edition. VerifyKey then rejects
 * non-numeric, out-of-range or blocked serials and compares the signature with an MD5 digest of
 * the first 21 characters interleaved with the salt. EnsureNotLicensed separately accepts only one
 * fixed key and throws when the store license reports itself active.
 */
using System;
using System.Text;
using Windows.ApplicationModel.Store;

namespace EASendMail
{
    /// <summary>
    /// Checks trial and product keys.
    /// </summary>
    internal class ProductKeyValidator
    {
        /// <summary>
        /// Throws unless the key equals the decoded constant, ignoring case, and then throws if the
        /// store license is active. Any exception while reading the license is swallowed and
        /// treated as no license.
        /// </summary>
        public void EnsureNotLicensed(string key)
        {
            if (string.Compare(key, DecodeBase64("VHJ5SXQ="), StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new Exception(DecodeBase64(""));
            }
            LicenseInformation license = null;
            try
            {
                license = CurrentApp.LicenseInformation;
            }
            catch
            {
            }
            if ((object)license != null && license.IsActive)
            {
                throw new Exception(DecodeBase64(""));
            }
        }

        public static bool ValidateProductKey(string key)
        {
            // The length is checked after trimming, so surrounding whitespace is allowed.
            if (key == null || key.Trim().Length != 54)
            {
                return false;
            }
            string trimmed = key.Trim();
            char edition = trimmed[3];
            string salt = "";
            int[] blockedSerials = new int[0];
            if (edition == 'D')
            {
                blockedSerials = new int[] { 66368, 54788934, 863, 56886127, 58917769, 59573146, 60818351, 63505361 };
                salt = "<product-key-salt-D>";
            }
            else if (edition == 'E')
            {
                blockedSerials = new int[] { 80, 278, 386, 542, 546, 830, 912, 917, 918, 1138, 1301, 1399, 1439, 1453 };
                salt = DecodeBase64("");
            }
            else if (edition == 'F')
            {
                blockedSerials = new int[0];
                salt = "<product-key-salt-F>";
            }
            else if (edition == 'H')
            {
                blockedSerials = new int[0];
                salt = DecodeBase64("");
            }
            return VerifyKey(trimmed, salt, blockedSerials);
        }

        private static string DecodeBase64(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Checks the serial first, then requires a non-empty salt, then compares the signature.
        /// </summary>
        private static bool VerifyKey(string key, string salt, int[] blockedSerials)
        {
            if (!IsSerialAllowed(key.Substring(15, 5), blockedSerials))
            {
                return false;
            }
            if (salt.Length == 0)
            {
                return false;
            }
            string head = key.Substring(0, 21);
            string signature = key.Substring(21);
            // The expected value is the digest in hex with a dash after the eighth byte: 16 bytes
            // give 32 digits plus one dash, 33 characters. That matches the 33 characters after
            // index 21 in a 54-character key.
            string expected = FormatHash(HashBytes(Interleave(head, salt)));
            // The letters U, V and T in the signature are read as 0 before the comparison, which
            // ignores case.
            signature = NormalizeDigits(signature.ToCharArray());
            return string.Compare(signature, expected, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static byte[] HashBytes(byte[] data)
        {
            return Md5Hasher.ComputeMd5(data, null);
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, and the dash follows byte index 7.
        /// </summary>
        private static string FormatHash(byte[] hash)
        {
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < hash.Length; index++)
            {
                builder.Append(hash[index].ToString("X2"));
                if (index == 7)
                {
                    builder.Append("-");
                }
            }
            return builder.ToString();
        }

        private static string NormalizeDigits(char[] chars)
        {
            for (int index = 0; index < chars.Length; index++)
            {
                char value = chars[index];
                if (value == 'U' || value == 'V' || value == 'T')
                {
                    chars[index] = '0';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Alternates one text character with one salt character until the text is used up. Extra
        /// salt characters are dropped, and a short salt leaves the rest of the text unmixed, so
        /// "abc" with "XY" gives "aXbYc".
        /// </summary>
        private static byte[] Interleave(string text, string salt)
        {
            StringBuilder builder = new StringBuilder();
            int textIndex = 0;
            int saltIndex = 0;
            while (textIndex < text.Length)
            {
                builder.Append(text[textIndex]);
                textIndex++;
                if (saltIndex < salt.Length)
                {
                    builder.Append(salt[saltIndex]);
                    saltIndex++;
                }
            }
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Only ASCII digits are accepted, so int.Parse cannot fail. The serial must then be
        /// between 1 and 3000 and match no blocked entry.
        /// </summary>
        private static bool IsSerialAllowed(string serialText, int[] blockedSerials)
        {
            for (int index = 0; index < serialText.Length; index++)
            {
                if (serialText[index] < '0' || serialText[index] > '9')
                {
                    return false;
                }
            }
            int serial = int.Parse(serialText);
            if (serial <= 0 || serial > 3000)
            {
                return false;
            }
            for (int index = 0; index < blockedSerials.Length; index++)
            {
                if (IsInRange(serial, blockedSerials[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Entries up to 65535 name a single serial. Larger entries pack a range, with the lower
        /// bound in the high 16 bits and the upper bound in the low 16. For example, (2 &lt;&lt;
        /// 16) | 10 = 131082 covers serials 2 through 10.
        /// </summary>
        private static bool IsInRange(int serial, int entry)
        {
            if (entry <= 65535)
            {
                return serial == entry;
            }
            int upper = entry & 65535;
            int lower = (entry >> 16) & 65535;
            return serial >= lower && serial <= upper;
        }
    }
}
