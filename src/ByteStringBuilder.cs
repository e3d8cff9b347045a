/*
 * Collects bytes in a MemoryStream and hands back snapshots as a ByteString, a string or a byte
 * array. Each snapshot copies what has been written so far, so later writes do not change it, and
 * Reset empties the builder for reuse.
 */
using System.IO;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Accumulates bytes in memory and produces byte strings.
    /// </summary>
    internal sealed class ByteStringBuilder
    {
        private MemoryStream stream;

        public ByteStringBuilder()
        {
            stream = new MemoryStream();
        }

        public ByteStringBuilder(int capacity)
        {
            stream = new MemoryStream(capacity);
        }

        /// <summary>
        /// The value must not be null, because its Bytes and Length are read directly.
        /// </summary>
        public void Write(ByteString value)
        {
            Write(value.Bytes, 0, value.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public void Write(byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        public void WriteByte(byte value)
        {
            stream.WriteByte(value);
        }

        public int Length
        {
            get
            {
                // The stream length is cast to int.
                return (int)stream.Length;
            }
        }

        public ByteString ToByteString()
        {
            return new ByteString(stream.ToArray());
        }

        public string ToString(Encoding encoding)
        {
            byte[] data = stream.ToArray();
            return encoding.GetString(data, 0, data.Length);
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }

        /// <summary>
        /// Seeking to 0 before SetLength(0) puts the write position back at the start, so the next
        /// write begins at offset 0.
        /// </summary>
        public void Reset()
        {
            stream.Seek(0L, SeekOrigin.Begin);
            stream.SetLength(0L);
        }
    }
}
