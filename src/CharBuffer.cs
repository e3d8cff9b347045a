/*
 * Holds editable text in a StringBuilder and lets callers treat it as characters or as bytes. Byte
 * methods map each byte to the char with the same code and back, so 65 becomes 'A'. Slice and Tail
 * return new buffers holding copies of a range.
 */
using System;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// 	StringBuilder enhancement
	/// </summary>
	internal class CharBuffer
	{
		/// <summary>
		/// Every method reads or edits this one builder, and subclasses can reach it too.
		/// </summary>
		protected StringBuilder buffer = new StringBuilder();

		/// <summary>
		/// 	Construct with empty buffer
		/// </summary>
		public CharBuffer()
		{
		}

		public int IndexOfChar(char value)
		{
			// Stays -1 when nothing matches, including on an empty buffer; otherwise the loop
			// keeps the first match.
			int result = -1;
			int length = this.buffer.Length;
			for (int i = 0; i < length; i++)
			{
				if (value == this.buffer[i])
				{
					result = i;
					break;
				}
			}
			return result;
		}

		public int IndexOfByte(byte value)
		{
			return this.IndexOfChar(Convert.ToChar(value));
		}

		public int LastIndexOfChar(char value)
		{
			int result = -1;
			// Scans backwards from the end, so the first hit is the last occurrence.
			for (int i = this.buffer.Length - 1; i >= 0; i--)
			{
				if (value == this.buffer[i])
				{
					result = i;
					break;
				}
			}
			return result;
		}

		public int LastIndexOfByte(byte value)
		{
			return this.LastIndexOfChar(Convert.ToChar(value));
		}

		public int GetLength()
		{
			return this.buffer.Length;
		}

		public void Clear()
		{
			this.buffer.Remove(0, this.buffer.Length);
		}

		public void RemoveRange(int start, int length)
		{
			this.buffer.Remove(start, length);
		}

		public void InsertString(int index, string value)
		{
			this.buffer.Insert(index, value);
		}

		public void InsertChar(int index, char value)
		{
			this.buffer.Insert(index, value);
		}

		public void InsertByte(int index, byte value)
		{
			this.buffer.Insert(index, Convert.ToChar(value));
		}

		public void ReserveCapacity(int capacity)
		{
			this.buffer.EnsureCapacity(capacity);
		}

		public CharBuffer Slice(int start, int length)
		{
			CharBuffer charBuffer = new CharBuffer();
			// The new buffer gets a copy of the text, so later edits to either buffer do not
			// affect the other.
			charBuffer.Append(this.GetText(start, length));
			return charBuffer;
		}

		public CharBuffer Tail(int start)
		{
			CharBuffer charBuffer = new CharBuffer();
			charBuffer.Append(this.GetTextFrom(start));
			return charBuffer;
		}

		public string GetText(int start, int length)
		{
			return this.buffer.ToString(start, length);
		}

		public string GetTextFrom(int start)
		{
			// The length is the rest of the buffer, so a start equal to Length gives an empty
			// string.
			return this.buffer.ToString(start, this.buffer.Length - start);
		}

		public void Append(string value)
		{
			this.buffer.Append(value);
		}

		public void AppendSubstring(string value, int start, int length)
		{
			this.buffer.Append(value.Substring(start, length));
		}

		public void AppendChar(char value)
		{
			this.buffer.Append(value);
		}

		public void AppendByte(byte value)
		{
			this.buffer.Append(Convert.ToChar(value));
		}

		public char CharAt(int index)
		{
			return this.buffer[index];
		}

		public byte ByteAt(int index)
		{
			// Convert.ToByte throws OverflowException for a char above 255, so this only suits
			// text built from bytes.
			return Convert.ToByte(this.buffer[index]);
		}

		public override string ToString()
		{
			return this.buffer.ToString();
		}
	}
}
