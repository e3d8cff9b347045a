/*
 * Wraps a list of MIME parts and passes every IList operation straight to it. Two lookups are
 * added: ExistSource and ExistAttachment return the index of the first part whose Source or Name
 * matches case-insensitively, or -1.
 */
using System;
using System.Collections.Generic;

namespace EASendMail
{
	public sealed class MimePartCollection2 : IList<IMimePartPtr>, System.Collections.Generic.ICollection<IMimePartPtr>, System.Collections.Generic.IEnumerable<IMimePartPtr>, System.Collections.IEnumerable, IMimePartCollection
	{
		private List<IMimePartPtr> parts = new List<IMimePartPtr>();

		public MimePartCollection2()
		{
		}
		public IEnumerator<IMimePartPtr> GetEnumerator()
		{
			return parts.GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public int Count
		{
			get { return parts.Count; }
		}

		public void Add(IMimePartPtr item)
		{
			parts.Add(item);
		}

		public void Insert(int index, IMimePartPtr item)
		{
			parts.Insert(index, item);
		}

		public bool Remove(IMimePartPtr item)
		{
			return parts.Remove(item);
		}

		public void RemoveAt(int index)
		{
			parts.RemoveAt(index);
		}

		public void Clear()
		{
			parts.Clear();
		}

		public bool Contains(IMimePartPtr item)
		{
			return parts.Contains(item);
		}

		public void CopyTo(IMimePartPtr[] array, int index)
		{
			parts.CopyTo(array, index);
		}

		public int IndexOf(IMimePartPtr item)
		{
			return parts.IndexOf(item);
		}

		public IMimePartPtr this[int index]
		{
			get
			{
				return parts[index];
			}
			set
			{
				parts[index] = value;
			}
		}

		/// <summary>
		/// The explicit interface indexer forwards to the public one, so both go through the same
		/// list.
		/// </summary>
		IMimePartPtr System.Collections.Generic.IList<IMimePartPtr>.this[int index]
		{
			get
			{
				return this[index];
			}
			set
			{
				this[index] = value;
			}
		}

		public int ExistSource(string source)
		{
			int index = -1;
			int i = 0;
			int c = parts.Count;

			// An empty source returns -1 at once, so parts whose Source is empty are never
			// matched.
			if (source.Length == 0)
			{
				return index;
			}

			for (i = 0; i < c; i++)
			{
				IMimePartPtr mimepart = parts[i];
				// The loop stops at the first match, so with duplicates the lowest index is
				// returned.
				if (String.Compare(source, mimepart.Source, StringComparison.OrdinalIgnoreCase) == 0)
				{
					index = i;
					break;
				}
			}
			return index;

		}

		public int ExistAttachment(string fileName)
		{
			int index = -1;
			int i = 0;
			int c = parts.Count;
			// There is no empty-name check, so an empty fileName matches the first part whose Name
			// is empty.
			for (i = 0; i < c; i++)
			{
				IMimePartPtr mimepart = parts[i];
				if (String.Compare(fileName, mimepart.Name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					index = i;
					break;
				}
			}
			return index;
		}
	}
}
