/*
 * Keeps mail header fields as an ordered list of HeaderItem2 entries behind IList, so headers keep
 * the order they were added in. Lookups by name compare keys with OrdinalIgnoreCase and take only
 * the first match; RemoveKey and GetValueOfKey go through SearchKey, and the ReplaceHeader
 * overloads use the same loop. ToString renders the list as header text, skipping empty values
 * unless an item is marked to be shown anyway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EASendMail
{

    public sealed class HeaderCollection2 : System.Collections.Generic.IList<HeaderItem2>, IHeaderCollection
    {
        /// <summary>
        /// Duplicate keys are allowed; every key-based member acts only on the first one in list
        /// order.
        /// </summary>
        private List<HeaderItem2> items = new List<HeaderItem2>();
        public HeaderCollection2()
        {
        }

        /// <summary>
        /// Parses "Key: value" through the HeaderItem2 constructor, which throws when there is no
        /// colon.
        /// </summary>
        public void Add(string keyvalue)
        {
            items.Add(new HeaderItem2(keyvalue));
        }

        public void Add(string headerKey, string headerValue)
        {
            items.Add(new HeaderItem2(headerKey, headerValue));
        }

        /// <summary>
        /// DefaultOverloadAttribute marks which one-argument Add overload Windows Runtime
        /// projections use when they cannot tell the overloads apart by type.
        /// </summary>
        [Windows.Foundation.Metadata.DefaultOverloadAttribute]
        public void Add(HeaderItem2 item)
        {
            items.Add(item);
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public void Clear()
        {
            items.Clear();
        }

        public HeaderItem2 this[int index]
        {
            get
            {
                return items[index];
            }

            set
            {
                items[index] = value;
            }
        }

        public System.Collections.Generic.IEnumerator<HeaderItem2> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Insert(int index, HeaderItem2 item)
        {
            this.items.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public bool Remove(HeaderItem2 item)
        {
            return this.items.Remove(item);
        }

        public bool Contains(HeaderItem2 item)
        {
            return this.items.Contains(item);
        }

        public void CopyTo(HeaderItem2[] array, int arrayIndex)
        {
            this.items.CopyTo(array, arrayIndex);
        }

        public int IndexOf(HeaderItem2 item)
        {
            return items.IndexOf(item);
        }

        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();
            int i = 0;
            int c = items.Count;
            for (i = 0; i < c; i++)
            {
                HeaderItem2 item = items[i];
                if (item.HeaderValue.Length > 0 || item.ShowAnyway) // only output the header item if the value is non-empty
                {
                    ret.Append(item.ToString());
                    // Each written header is followed by the line terminator from Base64Helper.LineBreak.
                    ret.Append(Base64Helper.LineBreak);
                }
            }
            return ret.ToString();
        }

        /// <summary>
        /// startIndex is included and endIndex excluded, e.g. (1, 3) renders items 1 and 2; the
        /// range is not clamped, so an index outside the list throws from the list indexer.
        /// </summary>
        public string ToString(int startIndex, int endIndex)
        {
            StringBuilder ret = new StringBuilder();
            for (int i = startIndex; i < endIndex; i++)
            {
                HeaderItem2 item = items[i];
                if (item.HeaderValue.Length > 0 || item.ShowAnyway) // only output the header item if the value is non-empty
                {
                    ret.Append(item.ToString());
                    ret.Append(Base64Helper.LineBreak);
                }
            }
            return ret.ToString();
        }

        /// <summary>
        /// Each item is copied through HeaderItem2.Copy, so changing a value in the copy leaves
        /// this collection alone.
        /// </summary>
        public HeaderCollection2 Copy()
        {
            int i = 0;
            int c = items.Count;

            HeaderCollection2 ret = new HeaderCollection2();

            for (i = 0; i < c; i++)
            {
                HeaderItem2 item = items[i];
                ret.Add(item.Copy());
            }

            return ret;
        }

        /// <summary>
        /// Updates only the value of the first item whose key matches, ignoring case; the stored
        /// key's spelling is kept, and nothing is added when no key matches.
        /// </summary>
        [Windows.Foundation.Metadata.DefaultOverloadAttribute]
        public void ReplaceHeader(HeaderItem2 item)
        {
            int i = 0;
            int c = items.Count;
            for (i = 0; i < c; i++)
            {
                HeaderItem2 hi = items[i];
                if (string.Compare(item.HeaderKey, hi.HeaderKey, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    hi.HeaderValue = item.HeaderValue;
                    break;
                }
            }
        }

        public void ReplaceHeader(string headerKey, string headerValue)
        {
            int i = 0;
            int c = items.Count;
            for (i = 0; i < c; i++)
            {
                HeaderItem2 hi = items[i];
                if (string.Compare(hi.HeaderKey, headerKey, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    hi.HeaderValue = headerValue;
                    break;
                }
            }
        }

        /// <summary>
        /// The "Key: value" string is parsed first, so a string without a colon throws even when
        /// nothing would be replaced.
        /// </summary>
        public void ReplaceHeader(string keyvalue)
        {
            HeaderItem2 item = new HeaderItem2(keyvalue);
            int i = 0;
            int c = items.Count;
            for (i = 0; i < c; i++)
            {
                HeaderItem2 hi = items[i];
                if (string.Compare(item.HeaderKey, hi.HeaderKey, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    hi.HeaderValue = item.HeaderValue;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first item whose key equals headerKey under OrdinalIgnoreCase,
        /// or -1.
        /// </summary>
        public int SearchKey(string headerKey)
        {
            int r = -1;
            int i = 0;
            int c = items.Count;
            for (i = 0; i < c; i++)
            {
                HeaderItem2 hi = items[i];
                if (string.Compare(hi.HeaderKey, headerKey, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    r = i;
                    break;
                }
            }
            return r;
        }

        public void RemoveKey(string headerKey)
        {
            int i = SearchKey(headerKey);
            if (i != -1)
                items.RemoveAt(i);
        }

        /// <summary>
        /// A missing key and a present key with an empty value both return an empty string.
        /// </summary>
        public string GetValueOfKey(string headerKey)
        {
            string ret = "";
            int i = SearchKey(headerKey);
            if (i != -1)
            {
                HeaderItem2 item = items[i];
                ret = item.HeaderValue;
            }
            return ret;
        }
    }
}
