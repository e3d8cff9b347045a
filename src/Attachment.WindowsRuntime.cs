/*
 * Gives Attachment its Windows Runtime form: agile marshalling, both threading models, activation,
 * and an IStringable ToString that returns the class's own ToString.
 */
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
    public sealed partial class Attachment : IMimePartPtr, EASendMail.IAttachment, Windows.Foundation.IStringable
    {
        /// <summary>
        /// Explicit, so only callers that go through IStringable reach this member.
        /// </summary>
        string Windows.Foundation.IStringable.ToString()
        {
            // An explicit member can't be called by its simple name, so this call binds to the
            // class's ToString and does not recurse.
            return ToString();
        }
    }
}
