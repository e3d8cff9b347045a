/*
 * Sends mail either over this SMTP connection or through another transport picked by the server
 * config's protocol. Three entry routines take raw message bytes, a built message, or a recipient
 * test. Each checks the server, hands off to the EWS, Gmail API or WebDav helpers where it handles
 * them, and otherwise runs handshake, send and quit in that order. Every failure stores its
 * message in lastError before being rethrown, and the built-message path also appends it to a log
 * file when one is named. Two helpers run the AUTH XOAUTH2 and AUTH LOGIN exchanges and raise
 * SmtpProtocolException carrying the conversation, a copy of the current server and lastCommand.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace EASendMail
{
    public sealed partial class SmtpConnection : ISmtpClient
    {
        private async Task AuthXOAuth2Async(string subject, string accessToken)
        {
            string text = string.Format("user={0}", subject);
            string separator = Convert.ToChar(1).ToString();
            text = string.Concat(new string[] { text, separator, "auth=Bearer ", accessToken, separator, separator });
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The token is left out of lastCommand, so a failure does not carry it as FailedCommand.
            lastCommand = "AUTH XOAUTH2\r\n";
            await WriteLineAsync(string.Format("AUTH XOAUTH2 {0}\r\n", Convert.ToBase64String(bytes)));

            SmtpReply reply = await ReadReplyAsync();
            // Only the first digit of the reply code is checked, so any 2xx such as 235 counts as
            // success; Code must be non-empty for this index.
            if (reply.Code[0] == '2')
            {
                return;
            }

            // A 3xx challenge carries the error; the empty answer gets the final reply.
            if (reply.Code[0] == '3')
            {
                await WriteLineAsync("\r\n");
                reply = await ReadReplyAsync();
            }
            // Every non-2xx outcome ends here: a 4xx or 5xx is reported from the first reply, a
            // 3xx from the reply that follows the empty line.
            throw new SmtpProtocolException(reply.Code, reply.Text)
            {
                Conversation = smtpConversation.ToString(),
                Session = currentServer.Copy(),
                FailedCommand = lastCommand
            };
        }

        /// <summary>
        /// Runs AUTH LOGIN in three round trips: command, user name, password. After each one the
        /// reply must start with 2 or 3; for example 334 continues, and 535 throws. The method
        /// returns normally once the password reply passes that test.
        /// </summary>
        private async Task AuthLoginAsync(string userName, string password)
        {
            lastCommand = "AUTH LOGIN\r\n";
            await WriteLineAsync(lastCommand);

            SmtpReply reply = await ReadReplyAsync();
            if (reply.Code[0] != '3' && reply.Code[0] != '2')
            {
                throw new SmtpProtocolException(reply.Code, reply.Text)
                {
                    Conversation = smtpConversation.ToString(),
                    Session = currentServer.Copy(),
                    FailedCommand = lastCommand
                };
            }

            // Both values are encoded up front as UTF-8 and then Base64, so "ab" is sent as
            // "YWI=".
            byte[] userBytes = Encoding.UTF8.GetBytes(userName);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            // lastCommand is not changed here, so a rejected user name is also reported with "AUTH
            // LOGIN" as FailedCommand.
            await WriteLineAsync(string.Format("{0}\r\n", Convert.ToBase64String(userBytes)));

            reply = await ReadReplyAsync();
            if (reply.Code[0] != '3' && reply.Code[0] != '2')
            {
                throw new SmtpProtocolException(reply.Code, reply.Text)
                {
                    Conversation = smtpConversation.ToString(),
                    Session = currentServer.Copy(),
                    FailedCommand = lastCommand
                };
            }

            // The password line is not kept in lastCommand, so a failure reported after this
            // point carries "AUTH LOGIN" as FailedCommand, not the password.
            await WriteLineAsync(string.Format("{0}\r\n", Convert.ToBase64String(passwordBytes)));

            reply = await ReadReplyAsync();
            if (reply.Code[0] != '3' && reply.Code[0] != '2')
            {
                throw new SmtpProtocolException(reply.Code, reply.Text)
                {
                    Conversation = smtpConversation.ToString(),
                    Session = currentServer.Copy(),
                    FailedCommand = lastCommand
                };
            }
        }

        /// <summary>
        /// Sends an already encoded message. A null sender or null recipient list is filled in from
        /// the message's own headers before the SMTP exchange.
        /// </summary>
        private async Task SendMessageDataAsync(ServerConfig server, byte[] content, MailAddress2 from, AddressCollection recipients)
        {
            try
            {
                // The host name is tested before Validate, so a config with an empty Server fails
                // here with a plain exception.
                if (server == null || server.Server.Length == 0)
                {
                    throw new Exception("No server specified!");
                }

                SendProtocol protocol = SendProtocol.SMTP;
                if (server != null)
                {
                    protocol = server.Protocol;
                    server.Validate();
                }

                // Non-SMTP protocols receive the raw bytes and return at once, skipping header
                // parsing and the SMTP handshake.
                if (protocol == SendProtocol.ExchangeEWS)
                {
                    await SendEwsMessageAsync(server, content);
                    return;
                }

                if (protocol == SendProtocol.GmailApi)
                {
                    await PostEwsMessageAsync(server, content);
                    return;
                }

                if (protocol == SendProtocol.ExchangeWebDav)
                {
                    await UploadMessageAsync(server, content);
                    return;
                }

                // offset and length are filled by TryGetHeader; length is later used to step past
                // a matched header.
                ByteCursor cursor = content;
                string text = "";
                int offset = 0;
                int length = 0;
                // The From header is read only when the caller gave no sender.
                if (from == null && Base64Helper.TryGetHeader(cursor, "From", ref text, ref offset, ref length))
                {
                    from = new MailAddress2(text);
                }

                // Recipients are collected from the To headers, then Cc, then Bcc, each header
                // kind in a separate pass. Repeated headers are joined with commas: two To lines
                // "a" and "b" give "a,b," before parsing.
                if (recipients == null)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    // Each pass works on a clone, so every scan starts at the message start and
                    // cursor itself is not moved.
                    ByteCursor position = cursor.Clone();
                    while (Base64Helper.TryGetHeader(position, "To", ref text, ref offset, ref length))
                    {
                        // Advancing by the matched length makes the next call find the following
                        // occurrence; offset and length are reset before that call.
                        position += length;
                        offset = 0;
                        length = 0;
                        stringBuilder.Append(text);
                        stringBuilder.Append(",");
                    }
                    recipients = new AddressCollection(stringBuilder.ToString(), true);

                    // The builder is emptied so Cc text is not parsed together with the To text
                    // already added.
                    stringBuilder.Remove(0, stringBuilder.Length);
                    position = cursor.Clone();
                    while (Base64Helper.TryGetHeader(position, "Cc", ref text, ref offset, ref length))
                    {
                        position += length;
                        offset = 0;
                        length = 0;
                        stringBuilder.Append(text);
                        stringBuilder.Append(",");
                    }
                    AddressCollection addressCollection = new AddressCollection(stringBuilder.ToString(), true);
                    for (int i = 0; i < addressCollection.Count; i++)
                    {
                        recipients.Add(addressCollection[i]);
                    }

                    stringBuilder.Remove(0, stringBuilder.Length);
                    position = cursor.Clone();
                    while (Base64Helper.TryGetHeader(position, "Bcc", ref text, ref offset, ref length))
                    {
                        position += length;
                        offset = 0;
                        length = 0;
                        stringBuilder.Append(text);
                        stringBuilder.Append(",");
                    }
                    addressCollection = new AddressCollection(stringBuilder.ToString(), true);
                    for (int i = 0; i < addressCollection.Count; i++)
                    {
                        recipients.Add(addressCollection[i]);
                    }
                }

                // The handshake must come first on the connection, and quit closes the session
                // only after the data is sent.
                await HandshakeAsync(server);
                await SendRawDataAsync(content, from, recipients);
                await QuitInternalAsync();
            }
            catch (Exception exception)
            {
                // lastError keeps the message for callers that read it after the exception.
                lastError = exception.Message;
                throw exception;
            }
        }

        /// <summary>
        /// Builds the encoded message for the chosen protocol and sends it. If a log file name is
        /// set, a failure is first passed to AppendLogFileAsync and then rethrown.
        /// </summary>
        private async Task SendMailInternalAsync(ServerConfig server, SmtpMailMessage message)
        {
            // The exception is held so the log write can be awaited outside the catch block before
            // it is rethrown.
            Exception pendingException = null;
            try
            {
                // For the non-SMTP protocols, the content is encoded for the target before it is
                // handed off, and the SMTP server-name check is skipped.
                if (server != null)
                {
                    server.Validate();
                    if (server.Protocol == SendProtocol.ExchangeEWS)
                    {
                        await SendEwsMessageAsync(server, message.u_EncodedContent(SendProtocol.ExchangeEWS));
                        return;
                    }

                    if (server.Protocol == SendProtocol.GmailApi)
                    {
                        await PostEwsMessageAsync(server, message.u_EncodedContent(SendProtocol.ExchangeEWS));
                        return;
                    }

                    if (server.Protocol == SendProtocol.ExchangeWebDav)
                    {
                        await UploadMessageAsync(server, message.u_EncodedContent(SendProtocol.ExchangeWebDav));
                        return;
                    }
                }

                // A null server reaches this point, so both null and an empty host give the same
                // error, which is also written into the conversation text.
                if (server == null || server.Server.Length == 0)
                {
                    smtpConversation.Append("No SMTP server specified!");
                    throw new Exception("No SMTP server specified!");
                }

                // A copy is used so the message's DeliveryNotification does not change the
                // caller's ServerConfig.
                ServerConfig config = server.Copy();
                config.DeliveryNotification = message.DeliveryNotification;
                await HandshakeAsync(config);
                await SendMailMessageAsync(message);
                await QuitInternalAsync();
            }
            catch (Exception exception)
            {
                lastError = exception.Message;
                // With no log file name, null or empty, the exception is rethrown immediately and
                // nothing is logged.
                if (logFileName == null)
                {
                    throw exception;
                }
                if (logFileName.Length == 0)
                {
                    throw exception;
                }
                pendingException = exception;
            }

            // This point is reached with a pending exception only when a log name is set; the
            // message is appended first, then the exception is thrown.
            if (pendingException != null)
            {
                await AppendLogFileAsync(pendingException.Message);
                throw pendingException;
            }
        }

        /// <summary>
        /// Checks recipients by running the handshake and the envelope exchange with null content,
        /// then quitting.
        /// </summary>
        private async Task TestRecipientsInternalAsync(ServerConfig server, SmtpMailMessage message)
        {
            try
            {
                SendProtocol protocol = SendProtocol.SMTP;
                if (server != null)
                {
                    protocol = server.Protocol;
                }

                // EWS and WebDav are rejected here with the reason added to the conversation;
                // other protocols continue to the SMTP path.
                if (protocol == SendProtocol.ExchangeEWS)
                {
                    smtpConversation.Append("Exchange Web Service does not support this method!");
                    throw new Exception("Exchange Web Service does not support this method!");
                }

                if (protocol == SendProtocol.ExchangeWebDav)
                {
                    smtpConversation.Append("Exchange WebDav does not support this method!");
                    throw new Exception("Exchange WebDav does not support this method!");
                }

                if (server == null || server.Server.Length == 0)
                {
                    smtpConversation.Append("No SMTP server specified!");
                    throw new Exception("No SMTP server specified!");
                }

                await HandshakeAsync(server);
                // The return path is used as the envelope sender unless its address is empty, in
                // which case From is used.
                await SendRawDataAsync(null, message.ReturnPath.Address.Length == 0 ? message.From : message.ReturnPath, message.Recipients);
                await QuitInternalAsync();
            }
            catch (Exception exception)
            {
                // As in the other entry routines, the message is stored before rethrowing, with no
                // log file step here.
                lastError = exception.Message;
                throw exception;
            }
        }
    }
}
