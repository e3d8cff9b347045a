/*
 * Holds three values for one send result: an error text, a recipient and a send-next flag. Each
 * value has a paired get_ and put_ method that reads or writes a private field directly, with no
 * checks. Nothing is computed, so callers may set and read the values in any order.
 */
using System.Net.Sockets;
using System.Net.Security;


namespace EASendMail
{
    [global::System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(117964807U)]
    [Windows.Foundation.Metadata.ActivatableAttribute(117964807U)]
    public sealed class SendResult : ISendResult
    {
        [global::System.Runtime.CompilerServices.SpecialName]
        public string get_Error()
        {
            return this.error;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void put_Error(string value)
        {
            this.error = value;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public string get_Rcpt()
        {
            return this.recipient;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void put_Rcpt(string value)
        {
            this.recipient = value;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public bool get_SendNext()
        {
            return this.sendNext;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void put_SendNext(bool value)
        {
            this.sendNext = value;
        }

        /// <summary>
        /// Fields start as null, null and false, so the getters return those until a put_ method
        /// assigns them.
        /// </summary>
        private string error;

        private string recipient;

        private bool sendNext;
    }
}
