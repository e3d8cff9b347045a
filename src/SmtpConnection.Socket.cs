/*
 * Runs the SMTP session's raw traffic over a Windows Runtime StreamSocket. ConnectSocketAsync
 * resets the per-session state and opens the socket. Outgoing commands and message bodies go
 * through WriteDataAsync, which cuts them into chunks for SendDataAsync. Replies are gathered by
 * ReadReplyAsync through ReadResponseAsync, which loops over ReadDataAsync. Each socket call is
 * limited by TimeoutSeconds and, when cancelToken is set, by that token as well; a timeout and a
 * user cancellation end in exceptions with different messages. Received text, and sent text that
 * is not message data, are added to smtpConversation and the log file.
 */
using System;

using System.Threading;
using System.Text;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace EASendMail
{
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading.Tasks;

    public sealed partial class SmtpConnection : ISmtpClient
    {
        public async Task ConnectSocketAsync(string host, int port)
        {
            // Any earlier socket is closed first, and the transcript, last command and
            // failed-recipient list are cleared, so each connection starts a fresh record.
            Close();
            smtpConversation.Remove(0, smtpConversation.Length);
            lastCommand = "";
            recipientsFailed.Clear();
            smtpConversation.Append("Resolving server ...\r\n");
            smtpConversation.Append(currentServer.ToConversationString());
            smtpConversation.Append("\r\n");
            await AppendLogFileAsync(smtpConversation.ToString());

            try
            {
                string text = "Create socket stream ...\r\n";
                smtpConversation.Append(text);
                await AppendLogFileAsync(text);
                socket = new StreamSocket();
            }
            catch (Exception ex)
            {
                string text = string.Format("{0}\r\n", ex.Message);
                smtpConversation.Append(text);
                throw ex;
            }

            CancellationTokenSource timeoutSource = new CancellationTokenSource();
            try
            {
                smtpConversation.Append("Start to connecting ... \r\n");
                await AppendLogFileAsync("Start to connecting ... \r\n");

                string text = string.Format("{0}, {1}\r\n", host, port);
                smtpConversation.Append(text);
                await AppendLogFileAsync(text);

                // TimeoutSeconds is in seconds and CancelAfter takes milliseconds; for example, 30
                // gives a 30000 ms limit on the connect attempt.
                timeoutSource.CancelAfter(TimeoutSeconds * 1000);
                HostName hostName = new HostName(host);
                // With no caller token, only the timeout can stop the connect; otherwise a linked
                // source fires on whichever of the two comes first.
                if (cancelToken == CancellationToken.None)
                {
                    await socket.ConnectAsync(hostName, string.Format("{0}", port)).AsTask(timeoutSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                    await socket.ConnectAsync(hostName, string.Format("{0}", port)).AsTask(linkedSource.Token);
                }

                smtpConversation.Append("Connected\r\n\r\n");
                await AppendLogFileAsync("Connected\r\n\r\n");
            }
            catch (TaskCanceledException)
            {
                // Checking which source fired tells a timeout apart from a user cancellation.
                // These two paths throw without writing to the transcript, unlike the general
                // catch below.
                if (timeoutSource.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }
            catch (Exception ex)
            {
                string text = string.Format("{0}\r\n", ex.Message);
                smtpConversation.Append(text);
                throw ex;
            }

            // The Connected event is raised only after the connect succeeded; the handler is
            // copied first so the null check and the call see the same delegate.
            EventHandler<StatusEventArgs> handler = Connected;
            if (handler != null)
            {
                StatusEventArgs args = new StatusEventArgs();
                args.Status = "Connected";
                handler(this, args);
            }
        }

        /// <summary>
        /// Reads until a complete SMTP reply arrives and returns its code together with the whole
        /// raw text. A line whose code is followed by '-' continues the reply, and the first line
        /// with a space there ends it. For example, "250-HELLO\r\n250 OK\r\n" skips the first line
        /// and returns Code "250".
        /// </summary>
        private async Task<SmtpReply> ReadReplyAsync()
        {
            SmtpReply reply = new SmtpReply();
            string pending = "";
            while (true)
            {
                string received = await ReadResponseAsync("\n");
                string response = string.Concat(pending, received);
                foreach (string part in response.Split("\n".ToCharArray()))
                {
                    string line = part.Trim("\r\n".ToCharArray());
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // The first '-' or space marks the end of the reply code. A non-empty line
                    // with neither is taken as a malformed reply, given code "500", and returned
                    // at once.
                    int index = line.IndexOfAny("- ".ToCharArray());
                    if (index == -1)
                    {
                        reply.Code = "500";
                        reply.Text = response;
                        return reply;
                    }

                    if (line[index] == ' ')
                    {
                        reply.Code = line.Substring(0, index);
                        // A line that starts with a space has an empty code, which is also mapped
                        // to "500".
                        if (reply.Code.Length == 0)
                        {
                            reply.Code = "500";
                        }
                        reply.Text = response;
                        return reply;
                    }
                }
                // No final line has been seen yet, so all text so far is kept. The next read is
                // appended to it, and the whole text is scanned again from the start.
                pending = response;
            }
        }

        /// <summary>
        /// Sends data in chunks of at most 8191 bytes through SendDataAsync. For 20000 bytes the
        /// chunks are 8191, 8191 and 3618.
        /// </summary>
        internal async Task WriteDataAsync(byte[] data)
        {
            int offset = 0;
            int remaining = data.Length;
            int chunkSize = 8191;
            int chunkLength = 0;
            while (remaining > 0)
            {
                if (remaining > chunkSize)
                {
                    chunkLength = chunkSize;
                }
                else
                {
                    chunkLength = remaining;
                }

                byte[] chunk;
                // While message data is being sent, the last chunk gets CRLF "." CRLF appended,
                // which is the SMTP end-of-data marker. Because the padded length is subtracted
                // from remaining, remaining drops below zero and the loop ends.
                if (isSendingData && remaining <= chunkLength)
                {
                    byte[] terminator = new byte[] { 13, 10, 46, 13, 10 };
                    chunk = new byte[chunkLength + 5];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkLength);
                    System.Buffer.BlockCopy(terminator, 0, chunk, chunkLength, terminator.Length);
                    await SendDataAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                    smtpConversation.Append("\r\n.\r\n");
                    await AppendLogFileAsync("\r\n.\r\n");
                }
                else
                {
                    chunk = new byte[chunkLength];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkLength);
                    await SendDataAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                }

                if (isSendingData)
                {
                    // Progress counts only payload bytes, not the terminator, and is capped at
                    // bytesTotal. SendingDataStream is raised once per chunk.
                    bytesSent = bytesSent + chunkLength;
                    if (bytesSent >= bytesTotal)
                    {
                        bytesSent = bytesTotal;
                    }

                    EventHandler<ProgressEventArgs> handler = SendingDataStream;
                    if (handler != null)
                    {
                        ProgressEventArgs args = new ProgressEventArgs();
                        args.Sent = bytesSent;
                        args.Total = bytesTotal;
                        handler(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// Holds a text and its connection; SendTextAsync encodes the text as UTF-8 and passes it
        /// to WriteDataAsync.
        /// </summary>
        private sealed class TextSendContext
        {
            public string Text;

            public SmtpConnection Connection;

            internal Task SendTextAsync(CancellationToken cancellationToken)
            {
                byte[] data = Encoding.UTF8.GetBytes(Text);
                return Connection.WriteDataAsync(data);
            }
        }

        /// <summary>
        /// Holds a byte array and its connection, and passes the bytes to WriteDataAsync unchanged.
        /// </summary>
        private sealed class BytesSendContext
        {
            public byte[] Data;

            public SmtpConnection Connection;

            internal Task SendBytesAsync(CancellationToken cancellationToken)
            {
                return Connection.WriteDataAsync(this.Data);
            }
        }

        /// <summary>
        /// Writes one buffer to the socket's output stream, with the same timeout and cancellation
        /// handling as the connect. Null or empty input sends nothing.
        /// </summary>
        internal async Task SendDataAsync(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);
            CancellationTokenSource timeoutSource = new CancellationTokenSource();
            uint written = 0;
            try
            {
                timeoutSource.CancelAfter(TimeoutSeconds * 1000);
                if (cancelToken == CancellationToken.None)
                {
                    written = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(timeoutSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                    written = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(linkedSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (timeoutSource.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }

            // A write that reports zero bytes written is treated as a connection closed by the
            // server.
            if (written == 0)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            // Only commands are added to the transcript and log; message body bytes are left out
            // while isSendingData is set.
            if (!isSendingData)
            {
                string text = Encoding.UTF8.GetString(data, 0, data.Length);
                smtpConversation.Append(text);
                await AppendLogFileAsync(text);
            }
        }

        /// <summary>
        /// Reads at most 8192 bytes. InputStreamOptions.Partial makes LoadAsync finish as soon as
        /// any data is available, instead of waiting for the full 8192.
        /// </summary>
        internal async Task<byte[]> ReadDataAsync()
        {
            DataReader reader = new DataReader(socket.InputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            uint count = 0;
            byte[] buffer = null;
            CancellationTokenSource timeoutSource = new CancellationTokenSource();
            try
            {
                timeoutSource.CancelAfter(TimeoutSeconds * 1000);
                if (cancelToken == CancellationToken.None)
                {
                    count = await reader.LoadAsync(8192u).AsTask(timeoutSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                    count = await reader.LoadAsync(8192u).AsTask(linkedSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (timeoutSource.Token.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }

            // Zero bytes loaded means the remote side closed the stream, so this is reported as a
            // forcibly closed connection.
            if (count == 0)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            buffer = new byte[count];
            reader.ReadBytes(buffer);
            // The stream is detached so that this short-lived reader does not close the socket's
            // input stream when it is released.
            reader.DetachStream();
            string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            smtpConversation.Append(text);
            await AppendLogFileAsync(text);
            return buffer;
        }

        /// <summary>
        /// Keeps reading until the received text ends with the terminator, then returns all of it.
        /// ReadReplyAsync passes "\n", so a read ends only at a line boundary.
        /// </summary>
        internal async Task<string> ReadResponseAsync(string terminator)
        {
            StringBuilder accumulated = new StringBuilder();
            while (true)
            {
                byte[] data = await ReadDataAsync();
                string text = Encoding.UTF8.GetString(data, 0, data.Length);
                accumulated.Append(text);
                // All text read so far is checked for the terminator, so a terminator that
                // arrives in a later read (even alone) ends the read.
                string all = accumulated.ToString();
                if (all.Length >= terminator.Length && string.Compare(all.Substring(all.Length - terminator.Length), terminator) == 0)
                {
                    return all;
                }
            }
        }
    }
}
