using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.UI.Xaml.Interop;

namespace EASendMail
{
    #pragma warning disable 419

    /// <summary>
    /// A list object to store email address objects.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(117964807u)]
    [Activatable(117964807u)]
    [Activatable(typeof(IAddressCollectionFactory), 117964807u)]
    public sealed class AddressCollection : Windows.Foundation.Collections.IVector<EASendMail.MailAddress2>, Windows.Foundation.Collections.IIterable<EASendMail.MailAddress2>, Windows.UI.Xaml.Interop.IBindableIterable, EASendMail.IAddressCollection, Windows.Foundation.IStringable
    {
        /// <summary>
        /// Gets a iterator object in the list
        /// </summary>
        /// <returns></returns> 
        public Windows.Foundation.Collections.IIterator<EASendMail.MailAddress2> First()
        {
            return new AddressIterator(this);
        }

        /// <summary>
        /// Gets a iterator object in the list
        /// </summary>
        /// <returns></returns>
        Windows.UI.Xaml.Interop.IBindableIterator Windows.UI.Xaml.Interop.IBindableIterable.First()
        {
            return new AddressIterator(this);
        }

        /// <summary>
        /// Remove last object in the list
        /// </summary>
        public void RemoveAtEnd()
        {
            items.RemoveAt(items.Count - 1);
        }

        /// <summary>
        /// Returns the index object in the list
        /// </summary>
        /// <param name="value">Address object</param>
        /// <param name="index">index of the specified address object</param>
        /// <returns></returns> 
        public bool IndexOf([In] EASendMail.MailAddress2 value, out uint index)
        {
            return IndexOf(items, value, out index);
        }

        /// <summary>
        /// Add an Address to the Collection
        /// </summary>
        /// <param name="value">The Address which you want to add</param>
        public void Append([In] EASendMail.MailAddress2 value)
        {
            items.Add(value);
        }

        /// <summary>
        /// Insert an Address object to the Collection
        /// </summary>
        /// <param name="index">Insert position</param>
        /// <param name="value">Address object</param>
        public void InsertAt([In] uint index, [In] EASendMail.MailAddress2 value)
        {
            items.Insert((int)index, value);
        }

        /// <summary>
        /// Clear all Addresses in the Collection
        /// </summary>
        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Get Address object from the content list
        /// </summary>
        /// <param name="index">Index of the address object</param>
        /// <returns></returns> 
        public EASendMail.MailAddress2 GetAt([In] uint index)
        {
            return items[(int)index];
        }

        /// <summary>
        /// Replace an old Address object with a new Address object
        /// </summary>
        /// <param name="index">The old address index</param>
        /// <param name="value">The new address object</param>
        public void SetAt([In] uint index, [In] EASendMail.MailAddress2 value)
        {
            items[(int)index] = value;
        }

        /// <summary>
        /// Remove the Address object from the index
        /// </summary>
        /// <param name="index">Index number of the removed Address</param> 
        public void RemoveAt([In] uint index)
        {
            items.RemoveAt((int)index);
        }

        /// <summary>
        /// Gets the Address objects starting from the index
        /// </summary>
        /// <param name="startIndex">Start index.</param> 
        /// <param name="items">The array of the items.</param>
        /// <returns></returns>
        public uint GetMany([In] uint startIndex, [Out] [WriteOnlyArray()] EASendMail.MailAddress2[] items)
        {
            return GetMany(this.items, startIndex, items);
        }

        /// <summary>
        /// Gets the number of Address objects in the Collection
        /// </summary>
        /// <returns></returns>
        public uint Size
        {
            get
            {
                return (uint)items.Count;
            }
        }

        /// <summary>
        /// Gets the current view of the collection. When enumerating a collection, an exception will be thrown if the collection is modified.
        /// </summary>
        /// <returns>IVectorView<MailAddress></returns>        
        public Windows.Foundation.Collections.IVectorView<EASendMail.MailAddress2> GetView()
        {
            return new AddressView(items.ToArray());
        }

        /// <summary>
        /// Clear and add the address objects to the collection
        /// </summary>
        /// <param name="items">MailAddress[]</param>
        /// <returns></returns> 
        public void ReplaceAll([In] EASendMail.MailAddress2[] items)
        {
            this.items.Clear();
            this.items.AddRange(items);
        }

        /// <summary>
        /// Add an Address object to the Collection. 
        /// </summary>
        /// <param name="addresses">Fill a standard email address format, seperate multiple address by semicolon.
        /// Email address format:
        /// 1. an address alone
        /// 2. a display name followed by the address in angle brackets
        /// 3. a quoted display name followed by the address in angle brackets</param>             
        public void Add([In] string addresses)
        {
            Parse(addresses, true);
        }

        /// <summary>
        /// Returns the string value of email addresses in the collection
        /// </summary>
        /// <returns></returns> 
        [global::Windows.Foundation.Metadata.Overload("ToString1")]
        public sealed override string ToString()
        {
            return ToString(0, items.Count);
        }

        /// <summary>
        /// Returns the string value of email addresses in the collection
        /// </summary>
        /// <param name="startIndex">Start index</param>
        /// <param name="endIndex">End index</param>
        /// <returns></returns>
        [global::Windows.Foundation.Metadata.Overload("ToString2")]
        public string ToString([In] int startIndex, [In] int endIndex)
        {
            return string.Join(", ", items.Skip(startIndex).Take(endIndex - startIndex).Select(address => address.ToString()));
        }

        string Windows.Foundation.IStringable.ToString()
        {
            return ToString();
        }

        /// <summary>
        /// Construct a AddressCollection object.
        /// </summary>     
        public AddressCollection()
        {
        }

        /// <summary>
        /// Construct a AddressCollection object and initialize it using an email address string.
        /// </summary>     
        /// <param name="addresses">Fill a standard email address format, seperate multiple address by semicolon.
        /// Email address format:
        /// 1. an address alone
        /// 2. a display name followed by the address in angle brackets
        /// 3. a quoted display name followed by the address in angle brackets</param> 
        public AddressCollection([In] string addresses)
            : this(addresses, true)
        {
        }
            private readonly System.Collections.Generic.List<MailAddress2> items = new System.Collections.Generic.List<MailAddress2>();

        private static readonly byte[] Separators = { (byte)',', (byte)';' };

        /// <summary>
        /// Construct a AddressCollection object from a list separated by commas or semicolons; a
        /// quoted display name keeps its commas, and with skipBlank empty entries are left out.
        /// </summary>
        public AddressCollection(string addresses, bool skipBlank)
        {
            Parse(addresses, skipBlank);
        }

        private void Parse(string addresses, bool skipBlank)
        {
            foreach (ByteString entry in new ByteString(addresses, System.Text.Encoding.UTF8).SplitByBytesIgnoringQuoted(Separators, skipBlank))
            {
                items.Add(new MailAddress2(entry.Trim().ToString()));
            }
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public MailAddress2 this[int index]
        {
            get
            {
                return items[index];
            }
        }

        public void Add(MailAddress2 address)
        {
            items.Add(address);
        }

        public void AddRange(AddressCollection addresses)
        {
            items.AddRange(addresses.items);
        }

        /// <summary>
        /// The addresses as a header value, each encoded as MailAddress2.ToEncodedString and joined
        /// with ", ".
        /// </summary>
        public string ToEncodedString(TransferEncoding encodingType, string charset)
        {
            return string.Join(", ", items.Select(address => address.ToEncodedString(encodingType, charset)));
        }

        private static bool IndexOf(System.Collections.Generic.IList<MailAddress2> list, MailAddress2 value, out uint index)
        {
            for (index = 0; index < list.Count; index++)
            {
                if (string.Compare(list[(int)index].Address, value.Address, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            index = 0;
            return false;
        }

        private static uint GetMany(System.Collections.Generic.IList<MailAddress2> list, uint startIndex, MailAddress2[] items)
        {
            uint count = 0;
            for (int i = (int)startIndex; i < list.Count && count < items.Length; i++)
            {
                items[count++] = list[i];
            }
            return count;
        }

        /// <summary>
        /// Walks a collection from its first address.
        /// </summary>
        private sealed class AddressIterator : IIterator<MailAddress2>, IBindableIterator
        {
            private readonly AddressCollection owner;
            private int index;

            public AddressIterator(AddressCollection owner)
            {
                this.owner = owner;
            }

            public MailAddress2 Current
            {
                get
                {
                    return owner.items[index];
                }
            }

            object IBindableIterator.Current
            {
                get
                {
                    return Current;
                }
            }

            public bool HasCurrent
            {
                get
                {
                    return index < owner.items.Count;
                }
            }

            public bool MoveNext()
            {
                index++;
                return HasCurrent;
            }
        }

        /// <summary>
        /// A read-only copy of the addresses at the time GetView was called.
        /// </summary>
        private sealed class AddressView : IVectorView<MailAddress2>
        {
            private readonly MailAddress2[] items;

            public AddressView(MailAddress2[] items)
            {
                this.items = items;
            }

            public uint Size
            {
                get
                {
                    return (uint)items.Length;
                }
            }

            public MailAddress2 GetAt(uint index)
            {
                return items[index];
            }

            public bool IndexOf(MailAddress2 value, out uint index)
            {
                return AddressCollection.IndexOf(items, value, out index);
            }

            public uint GetMany(uint startIndex, MailAddress2[] items)
            {
                return AddressCollection.GetMany(this.items, startIndex, items);
            }

            public IIterator<MailAddress2> First()
            {
                AddressCollection copy = new AddressCollection();
                copy.ReplaceAll(items);
                return copy.First();
            }
        }
    }
}
