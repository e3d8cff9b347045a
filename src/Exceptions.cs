/*
 * Defines the two exceptions used by the SMTP connection. One reports a cancelled operation with a
 * fixed message. The other carries a failed server reply: its code, its text (returned as
 * Message), the command that failed, the server settings in use and the conversation transcript.
 */
using System;

namespace EASendMail
{
    /// <summary>
    /// Exception raised when an operation was cancelled.
    /// </summary>
    internal sealed class CancelledOperationException
       : Exception
    {
        public CancelledOperationException(
            )
        {
        }
        /// <summary>
        /// The message is fixed, because the constructor takes no arguments.
        /// </summary>
        public override string Message
        {
            get
            {
                return "Operation was cancelled!";
            }
        }
    }
    internal sealed class SmtpProtocolException
        : Exception
    {
        public SmtpProtocolException(string errorCode, string detail)
        {
            this.errorCode = errorCode;
            this.detail = detail;
        }

        public string ErrorCode
        {
            get { return errorCode; } set { errorCode = value; }
        }

        public override string Message
        {
            get { return detail; }
        }

        public string Detail
        {
            get { return detail; } set { detail = value; }
        }
        public string FailedCommand
        {
            get { return failedCommand; } set { failedCommand = value; }
        }
        public ServerConfig Session
        {
            get { return session; } set { session = value; }
        }
        private ServerConfig session;
        /// <summary>
        /// The string fields start empty, so their getters return "" rather than null until they
        /// are assigned.
        /// </summary>
        private string errorCode = "";
        private string detail = "";
        private string failedCommand = "";
        private string conversation = "";
        public string Conversation
        {
            get { return conversation; } set { conversation = value; }
        }
    }
}
