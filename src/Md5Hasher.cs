/*
 * Computes an MD5 digest over data followed by extra, using the Windows Runtime hash provider;
 * extra is skipped when null or empty.
 */
using System.Linq;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography;

namespace EASendMail
{
    internal class Md5Hasher
    {
        public static byte[] ComputeMd5(byte[] data, byte[] extra)
        {
            var alg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            var hasher = alg.CreateHash();
            hasher.Append(CryptographicBuffer.CreateFromByteArray(data));
            if (extra != null)
            {
                if (extra.Length > 0)
                {
                    hasher.Append(CryptographicBuffer.CreateFromByteArray(extra));
                }
            }

            byte[] ret;
            // GetValueAndReset yields the 16-byte digest, which CopyToByteArray copies into a new
            // array.
            CryptographicBuffer.CopyToByteArray(hasher.GetValueAndReset(), out ret);
            return ret;
        }
    }
}
