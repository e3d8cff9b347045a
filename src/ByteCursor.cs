/*
 * Walks a shared byte array through an offset, the way a pointer moves through a buffer, so text
 * such as mail headers can be scanned without copying it. Implicit conversions wrap a byte array
 * or the UTF-8 bytes of a string. Search methods return new cursors on the same array at the
 * match, or null when nothing matches. The ++ and -- operators move the cursor itself, while Skip,
 * + and Clone make new ones, so the scanners clone before stepping when the caller's cursor must
 * stay put. The line scanners treat CR, LF and CRLF each as one line break, and the comparers walk
 * two cursors side by side.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class ByteCursor
    {
        /// <summary>
        /// Shared, not copied: every cursor made by Skip, Clone or a Find method points at this
        /// same array, so a write through one is seen through all. It stays null after the default
        /// constructor until it is assigned.
        /// </summary>
        internal byte[] Bytes = null;
        /// <summary>
        /// Index of the current byte; it may equal Bytes.Length, which means the end, where
        /// CurrentByte and PeekByte return 0 instead of reading.
        /// </summary>
        internal int Offset;
        public ByteCursor()
        {

        }

        public byte[] Buffer
        {
            get
            {
                return Bytes;
            }
        }

        /// <summary>
        /// Wraps the array itself at offset 0, so writes through the cursor change the caller's
        /// array.
        /// </summary>
        public static implicit operator ByteCursor(byte[] buffer)
        {
            ByteCursor ptr = new ByteCursor();
            ptr.Bytes = buffer;
            return ptr;
        }

        /// <summary>
        /// Encodes the string to UTF-8, so a non-ASCII character takes several bytes and offsets
        /// count bytes, not characters.
        /// </summary>
        public static implicit operator ByteCursor(string buffer)
        {
            ByteCursor ptr = new ByteCursor();
            ptr.Bytes = Encoding.UTF8.GetBytes(buffer);
            return ptr;
        }

        /// <summary>
        /// IsAtEnd and HasMore are exact opposites, and an Offset past the end also counts as the
        /// end.
        /// </summary>
        public bool IsAtEnd
        {
            get
            {
                if (this.Offset >= this.Bytes.Length)
                    return true;

                return false;
            }
        }

        public bool HasMore
        {
            get
            {
                if (this.Offset >= this.Bytes.Length)
                    return false;

                return true;
            }
        }

        public int Position
        {
            get
            {
                return this.Offset;
            }
        }

        /// <summary>
        /// Returns 0 exactly at the end so that loops can compare one step past the last byte; a
        /// real 0 byte in the data reads the same.
        /// </summary>
        public byte CurrentByte
        {
            get
            {
                if (this.Offset == this.Bytes.Length)
                    return 0;

                return this.Bytes[this.Offset];
            }
        }

        public byte CurrentLowerByte
        {
            get
            {
                byte b;
                if (this.Offset == this.Bytes.Length)
                    return 0;

                b = this.Bytes[this.Offset];
                // Only ASCII A to Z (65 to 90) are folded, by adding 32; e.g. 'C' 67 becomes 'c'
                // 99, while the bytes of multi-byte UTF-8 sequences stay unchanged.
                if (b >= 65 && b <= 90)
                    b = (byte)(b + 32);

                return b;
            }
        }

        /// <summary>
        /// True for a cursor from the default constructor before Bytes is assigned.
        /// </summary>
        public bool IsNull()
        {
            if (Bytes == null)
                return true;

            return false;
        }

        public static bool operator >(ByteCursor p1, ByteCursor p2)
        {
            // Arrays are compared by reference, so both cursors must walk the very same array
            // object; a separate array with equal content still throws.
            if (!p1.Bytes.Equals(p2.Bytes))
                throw new ArgumentException();

            return (p1.Offset > p2.Offset);
        }

        public static bool operator >=(ByteCursor p1, ByteCursor p2)
        {
            if (!p1.Bytes.Equals(p2.Bytes))
                throw new ArgumentException();

            return (p1.Offset >= p2.Offset);
        }

        public static bool operator <(ByteCursor p1, ByteCursor p2)
        {
            if (!p1.Bytes.Equals(p2.Bytes))
                throw new ArgumentException();

            return (p1.Offset < p2.Offset);
        }

        public static bool operator <=(ByteCursor p1, ByteCursor p2)
        {
            if (!p1.Bytes.Equals(p2.Bytes))
                throw new ArgumentException();

            return (p1.Offset <= p2.Offset);
        }

        /// <summary>
        /// Clamps count to the bytes left and copies them without moving Offset; e.g. asking for 10
        /// with 4 left yields 4 bytes.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            byte[] r;
            if (count > (Bytes.Length - Offset))
                count = Bytes.Length - Offset;

            r = new byte[count];
            System.Buffer.BlockCopy(Bytes, Offset, r, 0, count);
            return r;
        }

        /// <summary>
        /// Copies everything from Offset to the end of the array; Offset is not moved.
        /// </summary>
        public byte[] ReadRemaining()
        {
            int count = Bytes.Length - Offset;
            byte[] r = new byte[count];

            System.Buffer.BlockCopy(Bytes, Offset, r, 0, count);
            return r;
        }

        /// <summary>
        /// Moves this cursor and returns it, so p++ on a cursor returned by a search changes that
        /// cursor rather than a copy.
        /// </summary>
        public static ByteCursor operator ++(ByteCursor ptr)
        {
            ptr.Offset++;
            return ptr;
        }

        public byte PeekByte()
        {
            if (this.Offset == this.Bytes.Length)
                return 0;

            return this.Bytes[this.Offset];
        }

        /// <summary>
        /// Reads index bytes ahead without moving; 0 is returned only when that position is exactly
        /// the end.
        /// </summary>
        public byte PeekByteAt(int index)
        {
            if (this.Offset + index == this.Bytes.Length)
                return 0;

            return this.Bytes[this.Offset + index];
        }

        /// <summary>
        /// Unlike ++, builds a new cursor through Skip and leaves the operand where it was.
        /// </summary>
        public static ByteCursor operator +(ByteCursor ptr, int offset)
        {
            return ptr.Skip(offset);
        }

        public static ByteCursor operator --(ByteCursor ptr)
        {
            ptr.Offset--;
            return ptr;
        }

        /// <summary>
        /// Plain difference of offsets, e.g. the length between a line start and its break; the
        /// arrays are not compared here.
        /// </summary>
        public static int operator -(ByteCursor p1, ByteCursor p2)
        {
            return p1.Offset - p2.Offset;
        }

        /// <summary>
        /// New cursor on the same array, count bytes away from this one; this cursor is unchanged.
        /// </summary>
        public ByteCursor Skip(int count)
        {
            ByteCursor ptr = new ByteCursor();
            ptr.Bytes = Bytes;
            ptr.Offset = Offset + count;
            return ptr;
        }

        /// <summary>
        /// Copies only the offset; both cursors still share one array.
        /// </summary>
        public ByteCursor Clone()
        {
            ByteCursor ptr = new ByteCursor();
            ptr.Bytes = Bytes;
            ptr.Offset = Offset;
            return ptr;
        }

        public int Remaining
        {
            get
            {
                return Bytes.Length - Offset;
            }
        }

        /// <summary>
        /// Convert.ToByte throws OverflowException for a char above 255, so only single-byte values
        /// can be searched this way.
        /// </summary>
        public ByteCursor FindChar(char value)
        {
            return this.FindByte(Convert.ToByte(value));
        }

        public ByteCursor FindCharLast(char value)
        {
            return this.FindByteLast(Convert.ToByte(value));
        }

        /// <summary>
        /// Scans from the array end back down to Offset, so the result is the last match at or
        /// after the current position, or null.
        /// </summary>
        public ByteCursor FindByteLast(byte value)
        {
            ByteCursor found = null;
            for (int i = Bytes.Length - 1; i >= Offset; i--)
            {
                if (Bytes[i] == value)
                {
                    found = new ByteCursor() { Offset = i, Bytes = Bytes };
                    break;
                }
            }
            return found;
        }

        public ByteCursor FindByte(byte value)
        {
            ByteCursor found = null;
            for (int i = Offset, c = Bytes.Length; i < c; i++)
            {
                if (Bytes[i] == value)
                {
                    found = new ByteCursor() { Offset = i, Bytes = Bytes };
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns a new cursor at the first position from Offset whose byte equals any of values,
        /// or null; the cursor searched from does not move.
        /// </summary>
        public ByteCursor FindFirstOfAny(byte[] values)
        {
            byte b;
            int i, j, c;
            int valueCount = values.Length;
            ByteCursor found = null;
            c = Bytes.Length;
            for (i = Offset; i < c; i++)
            {
                b = Bytes[i];
                for (j = 0; j < valueCount; j++)
                {
                    if (b == values[j])
                    {
                        found = new ByteCursor() { Offset = i, Bytes = Bytes };
                        return found;
                    }
                }
            }
            return found;
        }

        public ByteCursor FindFirstOfAny(string chars)
        {
            return this.FindFirstOfAny(Encoding.UTF8.GetBytes(chars));
        }

        // search for "\r\n" and then jump to the next position
        // (if "\r" == .... "\r" => jump one char
        // (if "\r" & "\n" == .... "\r" & "\n" => jump to next
        public ByteCursor SkipNewLine()
        {
            // A CR followed by LF is stepped over as one break, and a lone CR or LF alone. E.g. in
            // "ab\r\ncd" the break is found at 2 and the result points at 'c', offset 4; with no
            // break at all null is returned.
            ByteCursor t = FindFirstOfAny("\r\n");
            if (t == null)
                return null;

            if (t.CurrentByte == '\r')
            {
                t++;

                if (t.CurrentByte == '\n')
                {
                    t++;
                }
            }
            else
                t++;

            return t;
        }

        public ByteCursor FindNewLine()
        {
            return FindFirstOfAny("\r\n");
        }

        // search for an empty line and return its position
        public ByteCursor FindBlankLine()
        {
            // Works on a clone so this cursor keeps its place. The loop stops on a line whose
            // first byte is itself CR or LF, that is an empty line, and returns the cursor at its
            // start, or null when the text runs out first.
            ByteCursor ct = this.Clone();

            while (true)
            {
                ct = ct.FindNewLine();
                if (ct == null)
                    break;

                if (ct.CurrentByte == '\r')
                {
                    ct++;

                    if (ct.CurrentByte == '\n')
                    {
                        ct++;
                    }
                }
                else
                    ct++;

                if (ct.CurrentByte == '\r' || ct.CurrentByte == '\n')
                    break;
            }

            return ct;
        }

        // search for an empty line, and then jump
        // to the position behind it
        public ByteCursor SkipBlankLine()
        {
            ByteCursor ct = this.Clone();

            while (true)
            {
                ct = ct.FindNewLine();
                if (ct == null)
                    break;

                if (ct.CurrentByte == '\r')
                {
                    ct++;

                    if (ct.CurrentByte == '\n')
                    {
                        ct++;
                    }
                }
                else
                    ct++;

                // Having landed on an empty line, it steps over that line's own break too, so the
                // result is the first byte after the blank line; e.g. "A: b\r\n\r\nBody" gives
                // offset 8, the 'B'.
                if (ct.CurrentByte == '\r' || ct.CurrentByte == '\n')
                {
                    if (ct.CurrentByte == '\r')
                    {
                        ct++;

                        if (ct.CurrentByte == '\n')
                        {
                            ct++;
                        }
                    }
                    else
                        ct++;

                    break;
                }
            }

            return ct;
        }

        // search for the line break that is followed by an empty line
        public ByteCursor FindHeaderEnd()
        {
            ByteCursor ct = this.Clone();
            ByteCursor last = null;
            while (true)
            {
                ct = ct.FindNewLine();

                if (ct == null)
                    return null;

                // Remembers where each break begins, so on the same input the result is offset 4,
                // the break ending the last header line rather than the blank line; null when no
                // blank line follows.
                last = ct.Clone();

                if (ct.CurrentByte == '\r')
                {
                    ct++;

                    if (ct.CurrentByte == '\n')
                    {
                        ct++;
                    }
                }
                else
                    ct++;

                if (ct.CurrentByte == '\r' || ct.CurrentByte == '\n')
                {
                    break;
                }
            }

            return last;
        }

        public static int CompareString(ByteCursor first, string second)
        {
            return CompareCursors(first, Encoding.UTF8.GetBytes(second));
        }

        /// <summary>
        /// Returns 0 for equal content, -1 when first is longer or its first differing byte is
        /// greater, and 1 otherwise, the reverse sign of String.Compare. E.g. "abd" against "abc"
        /// stops at d and c, 100 - 99 &gt; 0, so -1.
        /// </summary>
        public static int CompareCursors(ByteCursor first, ByteCursor second)
        {
            byte t, u;
            int v;
            ByteCursor p1 = first.Clone();
            ByteCursor p2 = second.Clone();

            // Clones are stepped so the callers' cursors stay put; the loop stops at the first
            // mismatch or when first reaches its end.
            while (p1.CurrentByte == p2.CurrentByte && p1.HasMore)
            {
                p1++;
                p2++;
            }

            // Equal bytes with first at its end is the equal case, e.g. "ab" against "ab", where
            // both read 0 at offset 2.
            if (p1.CurrentByte == p2.CurrentByte && p1.IsAtEnd)
            {
                return 0;
            }

            // First still has bytes while second is used up, so first is the longer: "abc" against
            // "ab" gives -1.
            if (p1.HasMore && p2.IsAtEnd)
            {
                return -1;
            }

            if (p2.HasMore && p1.IsAtEnd)
            {
                return 1;
            }

            t = p1.CurrentByte;
            u = p2.CurrentByte;
            v = t - u;
            if (v > 0)
                return -1;

            return 1;
        }

        public static int CompareStringIgnoreCase(ByteCursor first, string second)
        {
            return CompareCursorsIgnoreCase(first, Encoding.UTF8.GetBytes(second));
        }

        // compare and ignore case
        public static int CompareCursorsIgnoreCase(ByteCursor first, ByteCursor second)
        {
            // Same walk and result signs as CompareCursors, but read through CurrentLowerByte, so
            // only ASCII letters match regardless of case.
            byte t, u;
            int v;
            ByteCursor p1 = first.Clone();
            ByteCursor p2 = second.Clone();

            while (p1.CurrentLowerByte == p2.CurrentLowerByte && p1.HasMore)
            {
                p1++;
                p2++;
            }

            if (p1.CurrentLowerByte == p2.CurrentLowerByte && p1.IsAtEnd)
            {
                return 0;
            }

            if (p1.HasMore && p2.IsAtEnd)
            {
                return -1;
            }

            if (p2.HasMore && p1.IsAtEnd)
            {
                return 1;
            }

            t = p1.CurrentLowerByte;
            u = p2.CurrentLowerByte;
            v = t - u;
            if (v > 0)
                return -1;

            return 1;
        }

        public static int CompareStringPrefix(ByteCursor first, string second, int count)
        {
            return CompareCursorPrefix(first, Encoding.UTF8.GetBytes(second), count);
        }

        public static int CompareCursorPrefix(ByteCursor first, ByteCursor second, int count)
        {
            byte t, u;
            int v;
            ByteCursor p1 = first.Clone();
            ByteCursor p2 = second.Clone();
            // compared counts the byte pair under the cursors, starting at 1, so the loop steps at
            // most count - 1 times and the final check looks at the count-th pair. E.g. "HELO x"
            // against "HELO" with count 4 stops with compared 4 on O and O and returns 0.
            int compared = 1;

            while (p1.CurrentByte == p2.CurrentByte && (p1.HasMore && compared < count))
            {
                p1++;
                p2++;
                compared++;
            }

            if (p1.CurrentByte == p2.CurrentByte && compared == count)
            {
                return 0;
            }

            // Both cursors running out together before count is reached still counts as a match,
            // e.g. "ab" against "ab" with count 5 ends with compared 3 and returns 0.
            if (p1.IsAtEnd && p2.IsAtEnd && compared > 1)
            {
                return 0;
            }

            if (p1.HasMore && p2.IsAtEnd)
            {
                return -1;
            }

            if (p2.HasMore && p1.IsAtEnd)
            {
                return 1;
            }

            t = p1.CurrentByte;
            u = p2.CurrentByte;
            v = t - u;

            if (v > 0)
                return -1;

            return 1;
        }

        public static int CompareStringPrefixIgnoreCase(ByteCursor first, string second, int count)
        {
            return CompareCursorPrefixIgnoreCase(first, Encoding.UTF8.GetBytes(second), count);
        }

        /// <summary>
        /// Tries each start position from the cursor onward, comparing as many bytes as the UTF-8
        /// pattern holds, and returns the first matching position, or null; a pattern cut off by
        /// the end of the data does not match.
        /// </summary>
        public static ByteCursor FindSubstring(ByteCursor cursor, string text)
        {
            ByteCursor pattern = Encoding.UTF8.GetBytes(text);
            ByteCursor candidate = cursor.Clone();
            while (!candidate.IsAtEnd)
            {
                if (ByteCursor.CompareCursorPrefix(candidate, pattern, pattern.Remaining) == 0)
                {
                    return candidate;
                }
                candidate++;
            }
            return null;
        }

        /// <summary>
        /// Same as CompareCursorPrefix but compares through CurrentLowerByte, so "content-type"
        /// matches "Content-Type".
        /// </summary>
        public static int CompareCursorPrefixIgnoreCase(ByteCursor first, ByteCursor second, int count)
        {
            byte t, u;
            int v;
            ByteCursor p1 = first.Clone();
            ByteCursor p2 = second.Clone();
            int compared = 1;

            while (p1.CurrentLowerByte == p2.CurrentLowerByte && (p1.HasMore && compared < count))
            {
                p1++;
                p2++;
                compared++;
            }

            if (p1.CurrentLowerByte == p2.CurrentLowerByte && compared == count)
            {
                return 0;
            }

            if (p1.IsAtEnd && p2.IsAtEnd && compared > 1)
            {
                return 0;
            }

            if (p1.HasMore && p2.IsAtEnd)
            {
                return -1;
            }

            if (p2.HasMore && p1.IsAtEnd)
            {
                return 1;
            }

            t = p1.CurrentLowerByte;
            u = p2.CurrentLowerByte;
            v = t - u;

            if (v > 0)
                return -1;

            return 1;

        }

        /// <summary>
        /// Decodes from Offset to the end of the array as UTF-8; the cursor does not move.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(Bytes, this.Offset, this.Remaining);
        }

        /// <summary>
        /// Writes into the shared array, so every cursor on it and the original byte array see the
        /// change.
        /// </summary>
        protected internal void SetCurrentByte(byte value)
        {
            this.Bytes[this.Offset] = value;
        }

        /// <summary>
        /// Clamps count to what is left and decodes without moving Offset.
        /// </summary>
        public string ReadString(int count)
        {
            if (this.Bytes.Length - this.Offset < count)
                count = this.Bytes.Length - this.Offset;
            return Encoding.UTF8.GetString(Bytes, this.Offset, count);
        }
    }
}
