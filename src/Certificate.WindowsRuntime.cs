/*
 * Gives Certificate the same Windows Runtime form: agile marshalling, both threading models,
 * activation, and IStringable.
 */
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.UI.Xaml.Interop;

namespace EASendMail
{
    #pragma warning disable 419

    /// <summary>
    /// Defines a certificate for TLS/SSL authentication
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(117964807u)]
    [Activatable(117964807u)]
    public sealed partial class Certificate : EASendMail.ICertificate, Windows.Foundation.IStringable
    {
        /// <summary>
        /// Explicit, so only IStringable callers reach it.
        /// </summary>
        string Windows.Foundation.IStringable.ToString()
        {
            // Binds to the class's own ToString, not back to this member.
            return ToString();
        }
    }
}
