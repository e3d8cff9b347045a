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
    public sealed class AddressCollection : Windows.Foundation.Collections.IVector<EASendMail.MailAddress>, Windows.Foundation.Collections.IIterable<EASendMail.MailAddress>, Windows.UI.Xaml.Interop.IBindableIterable, EASendMail.IAddressCollection, Windows.Foundation.IStringable
    {
        /// <summary>
        /// Gets a iterator object in the list
        /// </summary>
        /// <returns></returns> 
        public extern Windows.Foundation.Collections.IIterator<EASendMail.MailAddress> First();

        /// <summary>
        /// Gets a iterator object in the list
        /// </summary>
        /// <returns></returns>
        extern Windows.UI.Xaml.Interop.IBindableIterator Windows.UI.Xaml.Interop.IBindableIterable.First();

        /// <summary>
        /// Remove last object in the list
        /// </summary>
        public extern void RemoveAtEnd();

        /// <summary>
        /// Returns the index object in the list
        /// </summary>
        /// <param name="value">Address object</param>
        /// <param name="index">index of the specified address object</param>
        /// <returns></returns> 
        public extern bool IndexOf([In] EASendMail.MailAddress value, out uint index);

        /// <summary>
        /// Add an Address to the Collection
        /// </summary>
        /// <param name="value">The Address which you want to add</param>
        public extern void Append([In] EASendMail.MailAddress value);

        /// <summary>
        /// Insert an Address object to the Collection
        /// </summary>
        /// <param name="index">Insert position</param>
        /// <param name="value">Address object</param>
        public extern void InsertAt([In] uint index, [In] EASendMail.MailAddress value);

        /// <summary>
        /// Clear all Addresses in the Collection
        /// </summary>
        public extern void Clear();

        /// <summary>
        /// Get Address object from the content list
        /// </summary>
        /// <param name="index">Index of the address object</param>
        /// <returns></returns> 
        public extern EASendMail.MailAddress GetAt([In] uint index);

        /// <summary>
        /// Replace an old Address object with a new Address object
        /// </summary>
        /// <param name="index">The old address index</param>
        /// <param name="value">The new address object</param>
        public extern void SetAt([In] uint index, [In] EASendMail.MailAddress value);

        /// <summary>
        /// Remove the Address object from the index
        /// </summary>
        /// <param name="index">Index number of the removed Address</param> 
        public extern void RemoveAt([In] uint index);

        /// <summary>
        /// Gets the Address objects starting from the index
        /// </summary>
        /// <param name="startIndex">Start index.</param> 
        /// <param name="items">The array of the items.</param>
        /// <returns></returns>
        public extern uint GetMany([In] uint startIndex, [Out] [WriteOnlyArray()] EASendMail.MailAddress[] items);

        /// <summary>
        /// Gets the number of Address objects in the Collection
        /// </summary>
        /// <returns></returns>
        public extern uint Size
        {
            get;
        }

        /// <summary>
        /// Gets the current view of the collection. When enumerating a collection, an exception will be thrown if the collection is modified.
        /// </summary>
        /// <returns>IVectorView<MailAddress></returns>        
        public extern Windows.Foundation.Collections.IVectorView<EASendMail.MailAddress> GetView();

        /// <summary>
        /// Clear and add the address objects to the collection
        /// </summary>
        /// <param name="items">MailAddress[]</param>
        /// <returns></returns> 
        public extern void ReplaceAll([In] EASendMail.MailAddress[] items);

        /// <summary>
        /// Add an Address object to the Collection. 
        /// </summary>
        /// <param name="addresses">Fill a standard email address format, seperate multiple address by semicolon.
        /// Email address format:
        /// 1. an address alone
        /// 2. a display name followed by the address in angle brackets
        /// 3. a quoted display name followed by the address in angle brackets</param>             
        public extern void Add([In] string addresses);

        /// <summary>
        /// Returns the string value of email addresses in the collection
        /// </summary>
        /// <returns></returns> 
        [global::Windows.Foundation.Metadata.Overload("ToString1")]
        public sealed override extern string ToString();

        /// <summary>
        /// Returns the string value of email addresses in the collection
        /// </summary>
        /// <param name="startIndex">Start index</param>
        /// <param name="endIndex">End index</param>
        /// <returns></returns>
        [global::Windows.Foundation.Metadata.Overload("ToString2")]
        public extern string ToString([In] int startIndex, [In] int endIndex);

        extern string Windows.Foundation.IStringable.ToString();

        /// <summary>
        /// Construct a AddressCollection object.
        /// </summary>     
        public extern AddressCollection();

        /// <summary>
        /// Construct a AddressCollection object and initialize it using an email address string.
        /// </summary>     
        /// <param name="addresses">Fill a standard email address format, seperate multiple address by semicolon.
        /// Email address format:
        /// 1. an address alone
        /// 2. a display name followed by the address in angle brackets
        /// 3. a quoted display name followed by the address in angle brackets</param> 
        public extern AddressCollection([In] string addresses);
    }
}
