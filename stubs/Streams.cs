// Stand-in for Windows.Storage.Streams: a buffer is a byte array; DataReader reads from a
// socket's current stream (plain or TLS) or from a buffer; DataWriter collects bytes.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8 = 0,
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Data;

        internal ByteBuffer(byte[] data)
        {
            Data = data;
        }

        public uint Length
        {
            get { return (uint)Data.Length; }
        }
    }

    /// <summary>
    /// Either end of a network connection; the stream is asked for at each use, so a TLS upgrade
    /// is seen by readers and writers made before it.
    /// </summary>
    internal sealed class NetworkStreamEnd : IInputStream, IOutputStream
    {
        private readonly Func<Stream> stream;

        internal NetworkStreamEnd(Func<Stream> stream)
        {
            this.stream = stream;
        }

        internal Stream Stream
        {
            get { return stream(); }
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            byte[] data = ((ByteBuffer)buffer).Data;
            return AsyncWork<uint, uint>.Run(async token =>
            {
                await Stream.WriteAsync(data, 0, data.Length, token);
                await Stream.FlushAsync(token);
                return (uint)data.Length;
            });
        }
    }

    public sealed class DataReader : IDisposable
    {
        private NetworkStreamEnd input;
        private byte[] loaded = new byte[0];
        private int position;

        public DataReader(IInputStream inputStream)
        {
            input = (NetworkStreamEnd)inputStream;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            DataReader reader = new DataReader(null);
            reader.loaded = ((ByteBuffer)buffer).Data;
            return reader;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// Partial: completes as soon as some bytes arrive; the result is 0 when the peer closed.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return AsyncInfo.Run(async token =>
            {
                byte[] buffer = new byte[count];
                int total = 0;
                int read;
                do
                {
                    read = await input.Stream.ReadAsync(buffer, total, (int)count - total, token);
                    total += read;
                }
                while (read > 0 && total < count && InputStreamOptions != InputStreamOptions.Partial);
                // Unread bytes of an earlier load are dropped here, while the Windows Runtime
                // DataReader keeps them and adds the new ones after them.
                loaded = new byte[total];
                Buffer.BlockCopy(buffer, 0, loaded, 0, total);
                position = 0;
                return (uint)total;
            });
        }

        public void ReadBytes(byte[] value)
        {
            Buffer.BlockCopy(loaded, position, value, 0, value.Length);
            position += value.Length;
        }

        public IInputStream DetachStream()
        {
            IInputStream stream = input;
            input = null;
            return stream;
        }

        /// <summary>
        /// The stream is only let go, never closed, whereas disposing a Windows Runtime DataReader
        /// closes its stream unless DetachStream was called first.
        /// </summary>
        public void Dispose()
        {
            input = null;
        }
    }

    public sealed class DataWriter
    {
        private readonly MemoryStream data = new MemoryStream();

        public void WriteBytes(byte[] value)
        {
            data.Write(value, 0, value.Length);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(data.ToArray());
            data.SetLength(0);
            return buffer;
        }
    }
}
