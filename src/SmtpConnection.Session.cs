/*
 * Drives an SMTP session over a socket field of the class: ConnectAsync and the write helpers wrap
 * async work in WinRT IAsyncAction objects via AsyncInfo.Run, while private helpers send a command
 * line, await a reply and check its code. BeginSessionAsync and EndSessionAsync bracket a session
 * by setting or clearing the shared cancelToken and then sending RSET or QUIT. Most commands are
 * stored in lastCommand before sending, so a rejected reply throws SmtpProtocolException carrying
 * that command, the smtpConversation text and a copy of currentServer. AUTH PLAIN and CRAM-MD5
 * logins, a UTF-8 log appender and socket teardown complete the set.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;

namespace EASendMail
{
    public sealed partial class SmtpConnection : ISmtpClient
    {
        /// <summary>
        /// The closure carries this connection and the settings into its ConnectAsync, which
        /// AsyncInfo.Run calls with the cancellation token of the returned IAsyncAction.
        /// </summary>
        public Windows.Foundation.IAsyncAction ConnectAsync(ServerConfig server)
        {
            CancellationClosure closure = new CancellationClosure();
            closure.Owner = this;
            closure.Settings = server;
            return AsyncInfo.Run(closure.ConnectAsync);
        }

        /// <summary>
        /// Reads and writes TimeoutSeconds directly with no range check, so zero or negative values
        /// pass through unchanged.
        /// </summary>
        public int Timeout
        {
            get
            {
                return TimeoutSeconds;
            }

            set
            {
                TimeoutSeconds = value;
            }
        }

        /// <summary>
        /// Holds one parsed server reply; both fields start as empty strings rather than null.
        /// </summary>
        private class SmtpReply
        {
            public string Code = "";
            public string Text = "";
        }

        /// <summary>
        /// No line ending is added here; every caller in this file passes text that already ends in
        /// CRLF.
        /// </summary>
        private Windows.Foundation.IAsyncAction WriteLineAsync(string text)
        {
            TextSendContext context = new TextSendContext();
            context.Text = text;
            context.Connection = this;
            return AsyncInfo.Run(context.SendTextAsync);
        }

        /// <summary>
        /// Same pattern as WriteLineAsync, but for raw bytes handed to SendBytesAsync.
        /// </summary>
        private Windows.Foundation.IAsyncAction WriteBytesAsync(byte[] data)
        {
            BytesSendContext context = new BytesSendContext();
            context.Connection = this;
            context.Data = data;
            return AsyncInfo.Run(context.SendBytesAsync);
        }

        /// <summary>
        /// Logging is best effort: an unset name returns at once, and any exception is swallowed,
        /// including the one Substring throws when the path has no slash or backslash and index is
        /// -1.
        /// </summary>
        private async System.Threading.Tasks.Task AppendLogFileAsync(string text)
        {
            if (logFileName == null || logFileName.Length == 0)
                return;

            try
            {
                string path = ResolvePackagePath(logFileName);
                // The last separator of either kind splits the path, so C:\logs\smtp.txt gives
                // folder C:\logs and file smtp.txt.
                int index = path.LastIndexOfAny("\\/".ToCharArray());
                string folderPath = path.Substring(0, index);
                string fileName = path.Substring(index + 1);
                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                // OpenIfExists keeps earlier content, so each call appends to one growing file.
                StorageFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(file, text, Windows.Storage.Streams.UnicodeEncoding.Utf8);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends RSET and demands a 2xx reply; any failure, protocol or transport, has its message
        /// stored in lastError before it is rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task ResetInternalAsync()
        {
            try
            {
                lastCommand = "RSET\r\n";
                await WriteLineAsync(lastCommand);
                string code = "";
                string text = "";
                SmtpReply reply = await ReadReplyAsync();
                code = reply.Code;
                text = reply.Text;
                // Only the first digit is tested, so any 2xx code counts as success.
                if (code[0] != '2')
                    throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                throw ex;
            }
        }

        private async System.Threading.Tasks.Task QuitInternalAsync()
        {
            // Copying the event to a local lets the null check and the call see the same delegate.
            EventHandler<StatusEventArgs> handler = Disconnecting;
            if (handler != null)
            {
                StatusEventArgs args = new StatusEventArgs();
                args.Status = "Disconnecting ...";
                handler(this, args);
            }

            lastCommand = "Quit\r\n";
            // QUIT errors are ignored so Close still runs whatever the server answers; SMTP verbs
            // are case-insensitive, so the mixed-case spelling is valid.
            try
            {
                await WriteLineAsync(lastCommand);
                await ReadReplyAsync();
            }
            catch (Exception)
            {
            }

            Close();
        }

        private async System.Threading.Tasks.Task AuthPlainAsync(string userName, string password, object extra1, object extra2)
        {
            lastCommand = "AUTH PLAIN\r\n";
            await WriteLineAsync(lastCommand);
            string code = "";
            string text = "";
            SmtpReply reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            // Either a 3xx continue or a 2xx reply lets the login proceed.
            if (code[0] != '3' && code[0] != '2')
                throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };
            byte[] user = System.Text.Encoding.UTF8.GetBytes(userName);
            byte[] pass = System.Text.Encoding.UTF8.GetBytes(password);
            // The buffer is NUL, user, NUL, password, with an empty authorization identity; the
            // zero bytes come from array initialization, so user "a" and password "b" give bytes
            // 00 61 00 62, encoded as AGEAYg==.
            var credentials = new byte[user.Length + pass.Length + 2];
            System.Buffer.BlockCopy(user, 0, credentials, 1, user.Length);
            System.Buffer.BlockCopy(pass, 0, credentials, 1 + user.Length + 1, pass.Length);
            string encoded = Convert.ToBase64String(credentials);
            // The credentials line is not kept in lastCommand, so a failure carries "AUTH PLAIN"
            // as FailedCommand, not the password.
            await WriteLineAsync(string.Format("{0}\r\n", encoded));
            reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            if (code[0] != '3' && code[0] != '2')
                throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };
        }

        private async System.Threading.Tasks.Task AuthCramMd5Async(string userName, string password, object extra)
        {
            lastCommand = "AUTH CRAM-MD5\r\n";
            await WriteLineAsync(lastCommand);
            string code = "";
            string text = "";
            SmtpReply reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            if (code[0] != '3' && code[0] != '2')
            {
                throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };
            }

            // The challenge follows the first space of the reply text; a reply with no space is
            // rejected with the same exception.
            int index = text.IndexOf(' ');
            if (index == -1)
                throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };

            // Spaces and line breaks are trimmed before decoding; invalid base64 makes Convert
            // throw FormatException.
            byte[] challenge = Convert.FromBase64String(text.Substring(index + 1).Trim(" \r\n".ToCharArray()));
            byte[] key = System.Text.Encoding.UTF8.GetBytes(password);
            // ComputeHmacMd5 fills this 16-byte buffer from the challenge, with the password bytes
            // as key; each byte then becomes two lowercase hex digits, giving 32 characters.
            var digest = new byte[16];
            this.ComputeHmacMd5(challenge, key, digest);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < digest.Length; i++)
            {
                sb.Append(digest[i].ToString("x2"));
            }

            // The response is the user name, a space and the hex digest, base64 encoded; unlike
            // the AUTH PLAIN credentials it is kept in lastCommand, so a failure reports it as
            // FailedCommand.
            string response = string.Format("{0} {1}", userName, sb.ToString());
            byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(response);
            lastCommand = string.Format("{0}\r\n", Convert.ToBase64String(responseBytes));
            await WriteLineAsync(lastCommand);
            reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            if (code[0] != '3' && code[0] != '2')
                throw new SmtpProtocolException(code, text) { Conversation = smtpConversation.ToString(), Session = currentServer.Copy(), FailedCommand = lastCommand };
        }

        /// <summary>
        /// Disposes the socket and nulls the field, so a second call does nothing; disposal errors
        /// are swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.socket != null)
                {
                    this.socket.Dispose();
                    this.socket = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same teardown as Close.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (this.socket != null)
                {
                    this.socket.Dispose();
                    this.socket = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears lastError and stores the caller's token in the shared cancelToken before RSET is
        /// sent.
        /// </summary>
        private System.Threading.Tasks.Task BeginSessionAsync(System.Threading.CancellationToken cancellationToken)
        {
            lastError = "";
            cancelToken = cancellationToken;
            return this.ResetInternalAsync();
        }

        /// <summary>
        /// The shared token is reset to None before QUIT is sent; QuitInternalAsync then closes the
        /// socket.
        /// </summary>
        private System.Threading.Tasks.Task EndSessionAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancelToken = System.Threading.CancellationToken.None;
            return this.QuitInternalAsync();
        }
    }
}
