/*
 * Wraps a byte array with string-style operations (split, trim, search, compare, substring) on raw
 * bytes, with implicit conversion from string (UTF-8) and byte[]. Whitespace and case handling are
 * ASCII-only: bytes 9–13 and 32 are whitespace, and only A–Z fold to lower case. The byte[]
 * constructor stores the caller's array without copying it, and ReplaceByte and the indexer write
 * into that array, so such changes are visible wherever it is shared. Substring, the ranged
 * constructor and + always allocate new arrays, while the trim helpers return this itself when
 * nothing is removed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// An immutable-length sequence of bytes with string-like helpers.
    /// </summary>
    internal sealed class ByteString
    {
        private const int TrimStartMode = 0;
        private const int TrimEndMode = 1;
        private const int TrimBothMode = 2;

        /// <summary>
        /// Never null: every constructor path and Clear leave at least an empty array, so Length
        /// and the loops need no null checks.
        /// </summary>
        private byte[] bytes = new byte[0];

        public static readonly ByteString Empty = new ByteString();
        public static readonly ByteString CrLf = new ByteString(new byte[] { 13, 10 });

        public ByteString()
        {
        }

        public ByteString(string text, Encoding encoding)
            : this(text != null ? encoding.GetBytes(text) : new byte[0])
        {
        }

        /// <summary>
        /// Keeps a reference to data without copying. Null or empty input gets a fresh empty array
        /// instead.
        /// </summary>
        public ByteString(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                bytes = new byte[0];
                return;
            }
            bytes = data;
        }

        /// <summary>
        /// Copies count bytes starting at offset. Null data or a zero count yields an empty string,
        /// and bad ranges throw from BlockCopy.
        /// </summary>
        public ByteString(byte[] data, int offset, int count)
        {
            if (data == null || count == 0)
            {
                bytes = new byte[0];
                return;
            }
            bytes = new byte[count];
            Buffer.BlockCopy(data, offset, bytes, 0, count);
        }

        public void Clear()
        {
            bytes = new byte[0];
        }

        /// <summary>
        /// Changes bytes in place and returns this for chaining, so every holder of the same array
        /// sees the change.
        /// </summary>
        public ByteString ReplaceByte(byte oldValue, byte newValue)
        {
            for (int index = 0; index < bytes.Length; index++)
            {
                if (bytes[index] == oldValue)
                {
                    bytes[index] = newValue;
                }
            }
            return this;
        }

        public ByteString[] SplitByByte(byte separator, bool skipBlank)
        {
            return Split(new byte[] { separator }, skipBlank);
        }

        public ByteString[] SplitByBytes(byte[] separators, bool skipBlank)
        {
            return Split(separators, skipBlank);
        }

        /// <summary>
        /// Byte 34 is the double quote, used as both the opening and the closing quote.
        /// </summary>
        public ByteString[] SplitByByteIgnoringQuoted(byte separator, bool skipBlank)
        {
            return SplitIgnoringQuoted(new byte[] { separator }, 34, 34, skipBlank);
        }

        public ByteString[] SplitByBytesIgnoringQuoted(byte[] separators, bool skipBlank)
        {
            return SplitIgnoringQuoted(separators, 34, 34, skipBlank);
        }

        private static bool ContainsByte(byte[] values, byte value)
        {
            for (int index = 0; index < values.Length; index++)
            {
                if (values[index] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each separator closes a part, so "a,,b" gives "a", "", "b", or only "a" and "b" with
        /// skipBlank. A trailing separator adds no final empty part, because the tail is taken only
        /// when start &lt; Length.
        /// </summary>
        private ByteString[] Split(byte[] separators, bool skipBlank)
        {
            List<ByteString> parts = new List<ByteString>();
            int start = 0;
            int position = 0;
            while (position < Length)
            {
                byte value = this[position];
                position++;
                if (ContainsByte(separators, value))
                {
                    // The position has already moved past the separator, hence the -1 in the
                    // length.
                    ByteString part = Substring(start, position - start - 1);
                    if (!IsBlank(part) || !skipBlank)
                    {
                        parts.Add(part);
                    }
                    start = position;
                }
            }
            if (start < Length)
            {
                ByteString tail = Substring(start);
                if (!IsBlank(tail) || !skipBlank)
                {
                    parts.Add(tail);
                }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Separators between double quotes do not split, and the quote bytes stay in the parts; 'a
        /// "b,c", d' gives 'a "b,c"' and ' d'. An unclosed quote keeps the rest of the input in one
        /// part.
        /// </summary>
        private ByteString[] SplitIgnoringQuoted(byte[] separators, byte openQuote, byte closeQuote, bool skipBlank)
        {
            List<ByteString> parts = new List<ByteString>();
            int start = 0;
            int position = 0;
            bool inQuotes = false;
            while (position < Length)
            {
                byte value = this[position];
                position++;
                if (!inQuotes && ContainsByte(separators, value))
                {
                    ByteString part = Substring(start, position - start - 1);
                    if (!IsBlank(part) || !skipBlank)
                    {
                        parts.Add(part);
                    }
                    start = position;
                }
                else if (!inQuotes && value == openQuote)
                {
                    inQuotes = true;
                }
                else if (inQuotes && value == closeQuote)
                {
                    inQuotes = false;
                }
            }
            if (start < Length)
            {
                ByteString tail = Substring(start);
                if (!IsBlank(tail) || !skipBlank)
                {
                    parts.Add(tail);
                }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Finds an inclusive [start, end] span. For "  ab " this gives start 2 and end 3, so the
        /// result is "ab". For all-whitespace input, end stops at start - 1, which Range turns into
        /// an empty result.
        /// </summary>
        private ByteString TrimWhiteSpace(int mode)
        {
            int end = Length - 1;
            int start = 0;
            if (mode != TrimEndMode)
            {
                while (start < Length && IsWhiteSpace(this[start]))
                {
                    start++;
                }
            }
            if (mode != TrimStartMode)
            {
                end = Length - 1;
                while (end >= start && IsWhiteSpace(this[end]))
                {
                    end--;
                }
            }
            return Range(start, end);
        }

        private ByteString TrimBytes(byte[] trimBytes, int mode)
        {
            int end = Length - 1;
            int start = 0;
            if (mode != TrimEndMode)
            {
                while (start < Length && ContainsByte(trimBytes, this[start]))
                {
                    start++;
                }
            }
            if (mode != TrimStartMode)
            {
                end = Length - 1;
                while (end >= start && ContainsByte(trimBytes, this[end]))
                {
                    end--;
                }
            }
            return Range(start, end);
        }

        /// <summary>
        /// The end is inclusive, so the count is end - start + 1. When the count equals Length,
        /// this instance itself is returned, not a copy.
        /// </summary>
        private ByteString Range(int start, int end)
        {
            int count = end - start + 1;
            if (count == Length)
            {
                return this;
            }
            if (count == 0)
            {
                return new ByteString();
            }
            return Substring(start, count);
        }

        public ByteString TrimStart()
        {
            return TrimWhiteSpace(TrimStartMode);
        }

        public ByteString TrimStart(ByteString trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimStartMode);
            }
            return TrimBytes(trimChars.GetBytes(), TrimStartMode);
        }

        public ByteString TrimStart(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimStartMode);
            }
            return TrimBytes(trimChars, TrimStartMode);
        }

        public ByteString TrimEnd()
        {
            return TrimWhiteSpace(TrimEndMode);
        }

        public ByteString TrimEnd(ByteString trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimEndMode);
            }
            return TrimBytes(trimChars.GetBytes(), TrimEndMode);
        }

        public ByteString TrimEnd(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimEndMode);
            }
            return TrimBytes(trimChars, TrimEndMode);
        }

        /// <summary>
        /// Removes one pair of surrounding double quotes. A lone '"' of length 1 is returned
        /// unchanged, and '""' becomes empty.
        /// </summary>
        public ByteString Unquote()
        {
            if (Length > 1 && this[0] == 34 && this[Length - 1] == 34)
            {
                return Range(1, Length - 2);
            }
            return this;
        }

        public ByteString Trim()
        {
            return TrimWhiteSpace(TrimBothMode);
        }

        public ByteString Trim(ByteString trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimBothMode);
            }
            return TrimBytes(trimChars.GetBytes(), TrimBothMode);
        }

        public ByteString Trim(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
            {
                return TrimWhiteSpace(TrimBothMode);
            }
            return TrimBytes(trimChars, TrimBothMode);
        }

        public static bool IsNullOrEmpty(ByteString value)
        {
            return value == null || value.Length == 0;
        }

        public static bool IsNewLine(ByteString value)
        {
            if (value == null)
            {
                return false;
            }
            if (value.Length == 1 && value[0] == 10)
            {
                return true;
            }
            if (value.Length == 2 && value[0] == 13 && value[1] == 10)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null and empty both count as blank, as does any run of ASCII whitespace.
        /// </summary>
        public static bool IsBlank(ByteString value)
        {
            if (value == null)
            {
                return true;
            }
            for (int index = 0; index < value.Length; index++)
            {
                if (!IsWhiteSpace(value[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bytes 9 through 13 are tab, LF, VT, FF and CR; 32 is space.
        /// </summary>
        private static bool IsWhiteSpace(byte value)
        {
            return value == 32 || (value >= 9 && value <= 13);
        }

        public static ByteString Concat(ByteString first, ByteString second)
        {
            return first + second;
        }

        public static ByteString Concat(ByteString first, byte[] second)
        {
            // A null second array throws on second.Length, unlike the + operator, which treats
            // null as empty.
            return first + new ByteString(second, 0, second.Length);
        }

        public static ByteString Concat(ByteString first, byte[] second, int offset, int count)
        {
            return first + new ByteString(second, offset, count);
        }

        public static implicit operator ByteString(string value)
        {
            return new ByteString(value, Encoding.UTF8);
        }

        public static implicit operator ByteString(byte[] value)
        {
            return new ByteString(value);
        }

        /// <summary>
        /// Null operands are treated as empty, and the result always gets a new combined array.
        /// </summary>
        public static ByteString operator +(ByteString first, ByteString second)
        {
            first = first ?? Empty;
            second = second ?? Empty;
            byte[] combined = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first.bytes, 0, combined, 0, first.Length);
            Buffer.BlockCopy(second.bytes, 0, combined, first.Length, second.Length);
            return new ByteString { bytes = combined };
        }

        public byte this[int index]
        {
            get
            {
                return bytes[index];
            }
            set
            {
                bytes[index] = value;
            }
        }

        public int Length
        {
            get
            {
                return bytes.Length;
            }
        }

        public int IndexOfAny(byte[] values)
        {
            return IndexOfAnyRange(values, 0, Length);
        }

        public int IndexOfAny(byte[] values, int startIndex)
        {
            return IndexOfAnyRange(values, startIndex, Length - startIndex);
        }

        /// <summary>
        /// An empty values array returns -1 before any range checks. Otherwise the range
        /// [startIndex, startIndex + count) must fit inside the string, or
        /// ArgumentOutOfRangeException is thrown.
        /// </summary>
        public int IndexOfAnyRange(byte[] values, int startIndex, int count)
        {
            if (values == null)
            {
                throw new ArgumentNullException();
            }
            if (values.Length == 0)
            {
                return -1;
            }
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }
            int end = startIndex + count;
            for (int index = startIndex; index < end; index++)
            {
                if (ContainsByte(values, this[index]))
                {
                    return index;
                }
            }
            return -1;
        }

        public int IndexOf(ByteString value)
        {
            return IndexOfSubsequence(value, 0, Length, false);
        }

        public int IndexOf(ByteString value, bool ignoreCase)
        {
            return IndexOfSubsequence(value, 0, Length, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex)
        {
            return IndexOfSubsequence(value, startIndex, Length - startIndex, false);
        }

        public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
        {
            return IndexOfSubsequence(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex, int count)
        {
            return IndexOfSubsequence(value, startIndex, count, false);
        }

        /// <summary>
        /// An empty string returns 0 for an empty value and -1 otherwise, before the remaining
        /// range checks. Each candidate start compares value.Length bytes, and CompareRange reports
        /// a mismatch when this string runs out first. Searching "abc" in "xab" therefore fails at
        /// index 1 even though "ab" matches.
        /// </summary>
        public int IndexOfSubsequence(ByteString value, int startIndex, int count, bool ignoreCase)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (Length == 0)
            {
                return value.Length == 0 ? 0 : -1;
            }
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }
            int end = startIndex + count;
            if (value.Length == 0 && end < Length)
            {
                return startIndex;
            }
            for (int index = startIndex; index < end; index++)
            {
                if (CompareRange(this, index, value, 0, value.Length, ignoreCase) == 0)
                {
                    return index;
                }
            }
            return -1;
        }

        public int IndexOfByte(byte value)
        {
            return IndexOfByteRange(value, 0, Length, false);
        }

        public int IndexOfByte(byte value, bool ignoreCase)
        {
            return IndexOfByteRange(value, 0, Length, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex)
        {
            return IndexOfByteRange(value, startIndex, Length - startIndex, false);
        }

        public int IndexOfByte(byte value, int startIndex, bool ignoreCase)
        {
            return IndexOfByteRange(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex, int count)
        {
            return IndexOfByteRange(value, startIndex, count, false);
        }

        /// <summary>
        /// Out-of-range arguments throw. With ignoreCase, only ASCII letters match across case.
        /// </summary>
        public int IndexOfByteRange(byte value, int startIndex, int count, bool ignoreCase)
        {
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }
            int end = startIndex + count;
            for (int index = startIndex; index < end; index++)
            {
                if (CompareBytes(this[index], value, ignoreCase) == 0)
                {
                    return index;
                }
            }
            return -1;
        }

        public static int Compare(ByteString first, ByteString second)
        {
            return Compare(first, second, false);
        }

        /// <summary>
        /// Orders strings by unsigned byte values. When one is a prefix of the other, the shorter
        /// sorts first, so "ab" &lt; "abc". The same reference compares equal at once, and null
        /// sorts before any non-null value.
        /// </summary>
        public static int Compare(ByteString first, ByteString second, bool ignoreCase)
        {
            if (first == second)
            {
                return 0;
            }
            if (first == null)
            {
                return second == null ? 0 : -1;
            }
            if (second == null)
            {
                return 1;
            }
            int remainingFirst = first.Length;
            int remainingSecond = second.Length;
            int limit = remainingFirst > remainingSecond ? remainingFirst : remainingSecond;
            for (int index = 0; index < limit && remainingFirst > 0 && remainingSecond > 0; index++, remainingFirst--, remainingSecond--)
            {
                int result = CompareBytes(first[index], second[index], ignoreCase);
                if (result != 0)
                {
                    return result;
                }
            }
            if (remainingFirst == remainingSecond)
            {
                return 0;
            }
            return remainingFirst < remainingSecond ? -1 : 1;
        }

        public static int CompareRange(ByteString first, int firstIndex, ByteString second, int secondIndex, int length)
        {
            return CompareRange(first, firstIndex, second, secondIndex, length, false);
        }

        /// <summary>
        /// Compares up to length bytes from each index, clamped to what each string holds. The
        /// result is equal only if both supplied the same number of bytes. A null operand with
        /// length &gt; 0 throws, and the same instance at the same index returns 0 before any
        /// checks.
        /// </summary>
        public static int CompareRange(ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase)
        {
            if (first == second && firstIndex == secondIndex)
            {
                return 0;
            }
            if ((first == null || second == null) && length > 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (first == null)
            {
                return second == null ? 0 : -1;
            }
            if (second == null)
            {
                return 1;
            }
            if (firstIndex > first.Length || secondIndex > second.Length || firstIndex < 0 || secondIndex < 0 || length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            int remainingFirst = length;
            int remainingSecond = length;
            if (first.Length - firstIndex < remainingFirst)
            {
                remainingFirst = first.Length - firstIndex;
            }
            if (second.Length - secondIndex < remainingSecond)
            {
                remainingSecond = second.Length - secondIndex;
            }
            for (int index = 0; index < length && remainingFirst > 0 && remainingSecond > 0; index++, remainingFirst--, remainingSecond--)
            {
                int result = CompareBytes(first[index + firstIndex], second[index + secondIndex], ignoreCase);
                if (result != 0)
                {
                    return result;
                }
            }
            if (remainingFirst == remainingSecond)
            {
                return 0;
            }
            return remainingFirst < remainingSecond ? -1 : 1;
        }

        /// <summary>
        /// Case folding adds 32 to A–Z only. The result is -1, 0 or 1 by unsigned byte order.
        /// </summary>
        private static int CompareBytes(byte first, byte second, bool ignoreCase)
        {
            if (ignoreCase)
            {
                if (first >= 65 && first <= 90)
                {
                    first = (byte)(first + 32);
                }
                if (second >= 65 && second <= 90)
                {
                    second = (byte)(second + 32);
                }
            }
            if (first == second)
            {
                return 0;
            }
            return first < second ? -1 : 1;
        }

        public ByteString Substring(int startIndex)
        {
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// A count of 0 returns a new empty string. Any other valid range returns a copy, so
        /// changes to the result do not affect this string.
        /// </summary>
        public ByteString Substring(int startIndex, int count)
        {
            if (startIndex < 0 || startIndex > Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (count == 0)
            {
                return new ByteString();
            }
            return new ByteString(bytes, startIndex, count);
        }

        /// <summary>
        /// Returns the internal array itself, so writes to it change this ByteString.
        /// </summary>
        public byte[] GetBytes()
        {
            return bytes;
        }

        /// <summary>
        /// Returns a copy of the requested range. Out-of-range starts throw as "startIndex",
        /// negative lengths as "length".
        /// </summary>
        public byte[] GetBytes(int startIndex, int length)
        {
            if (startIndex < 0 || startIndex > Length || startIndex > Length - length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            byte[] result = new byte[length];
            Buffer.BlockCopy(bytes, startIndex, result, 0, length);
            return result;
        }

        public byte[] Bytes
        {
            get
            {
                return bytes;
            }
        }

        /// <summary>
        /// Decodes as UTF-8. Invalid byte sequences are replaced by the decoder rather than causing
        /// a throw.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(bytes, 0, bytes.Length);
        }
    }
}
