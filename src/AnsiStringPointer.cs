/*
 * A cursor over a ByteString that pairs a shared source with an integer offset, so parsing code
 * can step through bytes with ++, -- and + and compare positions the way C code compares pointers.
 * Comparison and subtraction operators require both pointers to share the same source object and
 * throw otherwise. The indexer works relative to the current offset. The true and false operators
 * let a pointer be tested directly in a condition to ask whether it still points inside the
 * source. Clone and + create new pointers over the same source, while ++ and -- move the pointer
 * in place.
 */
using System;

namespace EASendMail
{
    /// <summary>
    /// A movable position inside a byte string.
    /// </summary>
    internal sealed class AnsiStringPointer
    {
        /// <summary>
        /// The byte string is held by reference and is not copied, so writes through the indexer
        /// change it for every pointer and ByteString that holds the same instance.
        /// </summary>
        private ByteString source;
        private int offset;

        public AnsiStringPointer()
        {
            source = new ByteString();
            offset = 0;
        }

        /// <summary>
        /// A null value becomes an empty ByteString, so later members never see a null source.
        /// </summary>
        public AnsiStringPointer(ByteString value)
        {
            source = value == null ? new ByteString() : value;
            offset = 0;
        }

        public byte[] Data
        {
            get
            {
                return source.Bytes;
            }
        }

        public static implicit operator AnsiStringPointer(ByteString value)
        {
            return new AnsiStringPointer(value);
        }

        /// <summary>
        /// True only while the offset lies in [0, Length). For example, offset 3 on a 3-byte source
        /// is false. Paired with operator false, this makes `if (p)` and `while (p)` ask whether
        /// any bytes remain.
        /// </summary>
        public static bool operator true(AnsiStringPointer pointer)
        {
            if (pointer.source != null && pointer.offset >= 0)
            {
                return pointer.offset < pointer.source.Length;
            }
            return false;
        }

        public static bool operator false(AnsiStringPointer pointer)
        {
            if (pointer.source != null && pointer.offset >= 0)
            {
                return pointer.offset >= pointer.source.Length;
            }
            return true;
        }

        /// <summary>
        /// The index is added to the offset and not range-checked here, so p[-1] reads the byte
        /// before the current position. Reads outside the source throw from the underlying array.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                return source[offset + index];
            }
            set
            {
                source[offset + index] = value;
            }
        }

        /// <summary>
        /// Returns 0 instead of throwing when the offset is before the start or past the end, so a
        /// scanning loop can stop on a zero byte.
        /// </summary>
        public byte Current
        {
            get
            {
                if (offset < 0 || offset >= source.Length)
                {
                    return 0;
                }
                return source[offset];
            }
        }

        /// <summary>
        /// Only ASCII A–Z (65–90) are lowered, by adding 32. Every other byte, including non-ASCII,
        /// comes back unchanged, and an out-of-range offset gives 0.
        /// </summary>
        public byte CurrentLower
        {
            get
            {
                byte value = offset >= 0 && offset < source.Length ? source[offset] : (byte)0;
                if (value >= 65 && value <= 90)
                {
                    value = (byte)(value + 32);
                }
                return value;
            }
        }

        /// <summary>
        /// ByteString declares no Equals override, so this compares references. Two pointers over
        /// equal but separate byte strings are rejected here.
        /// </summary>
        private static void EnsureSameSource(AnsiStringPointer left, AnsiStringPointer right)
        {
            if (left == null || right == null || !left.source.Equals(right.source))
            {
                throw new AccessViolationException("Invalid AnsiStringPtr referenced!");
            }
        }

        public static bool operator >(AnsiStringPointer left, AnsiStringPointer right)
        {
            EnsureSameSource(left, right);
            return left.offset > right.offset;
        }

        public static bool operator <(AnsiStringPointer left, AnsiStringPointer right)
        {
            EnsureSameSource(left, right);
            return left.offset < right.offset;
        }

        public static bool operator >=(AnsiStringPointer left, AnsiStringPointer right)
        {
            EnsureSameSource(left, right);
            return left.offset >= right.offset;
        }

        public static bool operator <=(AnsiStringPointer left, AnsiStringPointer right)
        {
            EnsureSameSource(left, right);
            return left.offset <= right.offset;
        }

        /// <summary>
        /// Mutates and returns the same instance, so every alias of this pointer moves too. Use +
        /// or Clone for an independent position.
        /// </summary>
        public static AnsiStringPointer operator ++(AnsiStringPointer pointer)
        {
            pointer.offset++;
            return pointer;
        }

        public static AnsiStringPointer operator --(AnsiStringPointer pointer)
        {
            pointer.offset--;
            return pointer;
        }

        /// <summary>
        /// Leaves the operand unchanged and does no range check. For example, a pointer at 2 plus
        /// 10 on a 5-byte source gives offset 12, where Current yields 0 and the true operator
        /// yields false.
        /// </summary>
        public static AnsiStringPointer operator +(AnsiStringPointer pointer, int distance)
        {
            AnsiStringPointer result = pointer.Clone();
            result.offset = result.offset + distance;
            return result;
        }

        /// <summary>
        /// Distance in bytes between two positions on the same source; offsets 7 and 3 give 4.
        /// </summary>
        public static int operator -(AnsiStringPointer left, AnsiStringPointer right)
        {
            EnsureSameSource(left, right);
            return left.offset - right.offset;
        }

        public AnsiStringPointer Clone()
        {
            return new AnsiStringPointer { source = source, offset = offset };
        }

        /// <summary>
        /// Becomes negative once the offset has moved past the end.
        /// </summary>
        public int Remaining
        {
            get
            {
                return source.Length - offset;
            }
        }

        /// <summary>
        /// Copies the bytes from the offset to the end. GetBytes throws if the offset lies outside
        /// the source.
        /// </summary>
        public byte[] RemainingBytes()
        {
            return source.GetBytes(offset, Remaining);
        }

        public ByteString RemainingString()
        {
            return source.Substring(offset);
        }

        /// <summary>
        /// Returns count bytes from the current position as a new ByteString. Substring throws if
        /// they would run past the end.
        /// </summary>
        public ByteString Take(int count)
        {
            return source.Substring(offset, count);
        }
    }
}
