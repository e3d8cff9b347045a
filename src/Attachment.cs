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
    /// Used for maintaining details about attachments to an email message
    /// </summary>     
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(117964807u)]
    [Activatable(117964807u)]
    public sealed class Attachment : IMimePartPtr, EASendMail.IAttachment, Windows.Foundation.IStringable
    {
        /// <summary>
        /// Saves the attachment data to the specified destination file
        /// </summary>
        /// <param name="fileName">Destination file name of the attachment to save</param>
        /// <param name="bOverwrite">Whether to overwrite the same file</param>
        /// <returns>Returns IAsyncAction object to tracking your asynchronous method</returns>
        public extern Windows.Foundation.IAsyncAction SaveAsAsync([In] string fileName, [In] bool bOverwrite);

        /// <summary>
        /// Load attachment from specified file path asynchronously
        /// </summary>
        /// <param name="fileName">attached file path</param>
        /// <returns>Returns Iasync object to tracking your asynchronous method</returns>        
        public extern Windows.Foundation.IAsyncAction LoadAsync([In] string fileName);

        /// <summary>
        /// Load attachment from specified file path
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="content">File content</param> 
        public extern void Load([In] string fileName, [In] [ReadOnlyArray()] byte[] content);

        /// <summary>
        /// Returns the string value of the attachment
        /// </summary>
        /// <returns></returns>
        public sealed override extern string ToString();

        extern string Windows.Foundation.IStringable.ToString();

        /// <summary>
        /// Construct an Attachment object
        /// </summary>      
        public extern Attachment();
    }
}
