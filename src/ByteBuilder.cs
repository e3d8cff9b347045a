using System;
using System.Linq;
using System.Text;

namespace EASendMail
{
    internal sealed class ByteBuilder
    {
        private int length;
        internal byte[] Bytes = new byte[0];
        public ByteBuilder()
        {
            // create a very little buffer, not mean 
            // the max size of buffer is 256 bytes
            // the buffer is automatic grow when needed
            // the speed is faster than pre-allocate 
            // very big memory at very beginning
            length = 0; //end pointer
            Bytes = new byte[NextCapacity()];
        }

        public ByteBuilder(int capacity)
        {
            length = 0; //end pointer
            Bytes = new byte[capacity];
        }

        public ByteBuilder(byte[] data)
        {
            if (data == null)
            {
                Invalidate();
                return;
            }

            length = data.Length; //end pointer
            Bytes = new byte[Math.Max(NextCapacity(), length)];
            Buffer.BlockCopy(data, 0, Bytes, 0, length);
        }

        public ByteBuilder(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                Invalidate();
                return;
            }

            length = count; //end pointer

            // very little buffer
            Bytes = new byte[Math.Max(NextCapacity(), length)];
            Buffer.BlockCopy(data, offset, Bytes, 0, length);
        }

        // not really dispose the memory
        // only 
        // a. reset the pointer to zero
        // b. shrink to very little buffer 
        // c. avoid re-allocate immedatiely
        ~ByteBuilder()
        {
            Invalidate();
        }

        // remove all trailing bytes that appear in chars.
        public void TrimEnd(string chars)
        {
            if (chars.Length == 0)
                return;

            int trimmed = 0;
            byte[] trimBytes = Encoding.UTF8.GetBytes(chars);
            for (int i = length - 1; i >= 0; i--)
            {
                bool found = false;
                for (int j = 0; j < trimBytes.Length; j++)
                {
                    if (Bytes[i] == trimBytes[j])
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    break;

                trimmed++;
            }

            length = length - trimmed;
        }

        public void AppendString(string text)
        {
            AppendBytes(Encoding.UTF8.GetBytes(text));
        }

        public void Clear()
        {
            // length = pointer of data end
            length = 0;
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(Bytes, 0, result, 0, length);
            return result;
        }

        // we call reserve before append
        // there are't not enough buffer size, 
        // the total space will be doubled until 10M bytes.
        // and then increase 10M bytes once time
        // the strategy is same as .NET

        private void Reserve(int count)
        {
            if (Bytes.Length - length > count)
                return;

            byte[] src = Bytes;
            int oldcb = length;
            int newcb = Bytes.Length + count;

            if (newcb < 10485760)
                newcb = newcb * 2;
            else
                newcb = newcb + 10485760;

            Bytes = new byte[newcb];
            Buffer.BlockCopy(src, 0, Bytes, 0, oldcb);
        }

        public void AppendBytes(byte[] data)
        {
            AppendRange(data, 0, data.Length);
        }

        public void AppendCursor(ByteCursor cursor)
        {
            AppendRange(cursor.Bytes, cursor.Offset, cursor.Bytes.Length - cursor.Offset);
        }

        public void AppendCursorCount(ByteCursor cursor, int count)
        {
            AppendRange(cursor.Bytes, cursor.Offset, count);
        }

        public void AppendByte(byte value)
        {
            byte[] b = new byte[1];
            b[0] = value;
            AppendBytes(b);
        }

        public void AppendRange(byte[] data, int offset, int count)
        {
            // grow the buffer when needed
            Reserve(count);
            Buffer.BlockCopy(data, offset, Bytes, length, count);
            length = length + count;
        }

        public void AppendBuilder(ByteBuilder builder)
        {
            AppendRange(builder.Bytes, 0, builder.Length);
        }

        public void Invalidate()
        {
            // keep a small buffer so Bytes is never null
            length = 0; //end pointer
            Bytes = new byte[2];
        }

        private int NextCapacity()
        {
            if (Bytes.Length == 0)
                return 256; //256 bytes

            if (Bytes.Length > 10485760)
                return Bytes.Length + 10485760;

            return Bytes.Length * 2;
        }

        public int Length
        {
            get
            {
                return length;
            }
        }

        public int IndexOfString(string text)
        {
            return IndexOfBytes(Encoding.UTF8.GetBytes(text));
        }

        public int IndexOfByte(byte value)
        {
            for (int i = 0; i < length; i++)
            {
                if (Bytes[i] == value)
                    return i;
            }
            return -1;
        }

        public int IndexOfChar(char value)
        {
            return this.IndexOfByte((byte)value);
        }

        public int IndexOfBytes(byte[] pattern)
        {

            int i, j;
            if (pattern == null)
                return -1;

            if (pattern.Length == 0)
                return -1;

            if (length < pattern.Length)
                return -1;
            // a very basic super linear time string search algorithm
            for (j = 0; j < length; j++)
            {
                for (i = j; i < length && i - j < pattern.Length; i++)
                {
                    if (Bytes[i] != pattern[i - j])
                        break;
                }
                if (i - j == pattern.Length)
                {
                    return j;
                }
            }

            return -1;
        }

        public int LastIndexOfString(string text)
        {
            return LastIndexOfBytes(Encoding.UTF8.GetBytes(text));
        }

        //search in backward direction.
        public int LastIndexOfBytes(byte[] pattern)
        {
            int i, j, n;
            if (pattern == null)
                return -1;

            if (pattern.Length == 0)
                return -1;

            n = 0;
            for (j = length - 1; j >= 0; j--)
            {
                for (i = j, n = 0; i < length && n < pattern.Length; i++, n++)
                {
                    if (Bytes[i] != pattern[n])
                        break;
                }
                if (n == pattern.Length)
                {
                    return j;
                }
            }

            return -1;
        }

        public int LastIndexOfChar(char value)
        {
            return this.LastIndexOfByte((byte)value);
        }

        public int LastIndexOfByte(byte value)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                if (Bytes[i] == value)
                    return i;
            }
            return -1;
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(Bytes, 0, length);
        }
    }
}
