// Stand-in for Windows.Security.Cryptography and its Core namespace: buffers are byte arrays and
// the MD5 hash is .NET's IncrementalHash, reusable after each GetValueAndReset.
using System;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            byte[] copy = new byte[value.Length];
            Buffer.BlockCopy(value, 0, copy, 0, value.Length);
            return new ByteBuffer(copy);
        }

        /// <summary>
        /// Only a buffer made by this stub (a ByteBuffer) is accepted, and any other IBuffer fails
        /// the cast. The Windows Runtime method takes any IBuffer. Append below has the same limit.
        /// </summary>
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            byte[] data = ((ByteBuffer)buffer).Data;
            value = new byte[data.Length];
            Buffer.BlockCopy(data, 0, value, 0, data.Length);
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5
        {
            get { return "MD5"; }
        }
    }

    public sealed class HashAlgorithmProvider
    {
        private readonly HashAlgorithmName algorithm;

        private HashAlgorithmProvider(HashAlgorithmName algorithm)
        {
            this.algorithm = algorithm;
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            return new HashAlgorithmProvider(new HashAlgorithmName(algorithm.ToUpperInvariant()));
        }

        public CryptographicHash CreateHash()
        {
            return new CryptographicHash(IncrementalHash.CreateHash(algorithm));
        }
    }

    public sealed class CryptographicHash
    {
        private readonly IncrementalHash hash;

        internal CryptographicHash(IncrementalHash hash)
        {
            this.hash = hash;
        }

        public void Append(IBuffer data)
        {
            hash.AppendData(((ByteBuffer)data).Data);
        }

        public IBuffer GetValueAndReset()
        {
            return new ByteBuffer(hash.GetHashAndReset());
        }
    }
}
