/*
 * Opens an SMTP session on a new socket and reads the server's pipelined replies to a MAIL FROM /
 * RCPT TO / DATA batch. HandshakeAsync stores the server settings in currentServer, resets the
 * per-connection flags and connects. Depending on the connection type, it then runs
 * ReadGreetingAsync, OpenSessionAsync and any TLS upgrade in the order that mode needs.
 * ReadPipelinedRepliesAsync buffers lines until every command has a reply, then matches replies to
 * commands by position. Rejected recipients go into recipientsFailed, and failures are raised as
 * SmtpProtocolException carrying the conversation transcript and the session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;

namespace EASendMail
{
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(117964807u)]
    [Windows.Foundation.Metadata.Activatable(117964807u)]
    public sealed partial class SmtpConnection : ISmtpClient
    {
        /// <summary>
        /// Runs the connect-and-greet sequence for one server. Any exception, including the
        /// protocol checks at the top, passes through the outer catch, which stores its message in
        /// lastError before rethrowing it.
        /// </summary>
        private async Task HandshakeAsync(ServerConfig server)
        {
            try
            {
                // A null server falls back to plain SMTP for the protocol check.
                SendProtocol protocol = SendProtocol.SMTP;
                if (server != null)
                {
                    protocol = server.Protocol;
                }

                // Only socket-based SMTP is handled here, so these two protocols are refused
                // before any connection is attempted.
                if (protocol == SendProtocol.ExchangeEWS)
                {
                    throw new Exception("Exchange Web Service does not support this method!");
                }

                if (protocol == SendProtocol.ExchangeWebDav)
                {
                    throw new Exception("Exchange WebDav does not support this method!");
                }

                // Every later step reads currentServer rather than server, and exceptions attach
                // copies of it as their Session.
                currentServer = server.Copy();
                // These flags are reset so no state from an earlier connection carries over;
                // sslConnection stays false until an upgrade actually completes.
                isSendingData = false;
                sslConnection = false;
                supportsStartTls = false;

                await ConnectSocketAsync(currentServer.Server, currentServer.Port);

                ConnectionType connectType = currentServer.ConnectType;
                // A normal connection never upgrades: it reads the greeting and opens the session
                // in the clear.
                if (connectType == ConnectionType.ConnectNormal)
                {
                    await ReadGreetingAsync();
                    await OpenSessionAsync(currentServer, true);
                    return;
                }

                if (connectType == ConnectionType.ConnectSSLAuto)
                {
                    // The port picks the mode: 25 or 587 use STARTTLS and any other port uses
                    // implicit TLS, so 465 gives ConnectDirectSSL.
                    connectType = currentServer.Port == 25 || currentServer.Port == 587 ? ConnectionType.ConnectSTARTTLS : ConnectionType.ConnectDirectSSL;
                }

                if (connectType == ConnectionType.ConnectDirectSSL)
                {
                    // The handler is copied to a local first, so it cannot become null between the
                    // check and the call.
                    var delegateSecuring = Securing;
                    if (delegateSecuring != null)
                    {
                        delegateSecuring(this, new StatusEventArgs() { Status = "Securing ..." });
                    }

                    // This source supplies only the timeout; the caller's cancelToken is combined
                    // with it below.
                    CancellationTokenSource cts = new CancellationTokenSource();
                    try
                    {
                        // TimeoutSeconds is converted to milliseconds, so 30 becomes 30000.
                        cts.CancelAfter(TimeoutSeconds * 1000);
                        // With no caller token, only the timeout can stop the upgrade; otherwise a
                        // linked token lets either the timeout or the caller cancel it.
                        if (cancelToken == CancellationToken.None)
                        {
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(currentServer.Server)).AsTask(cts.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cts.Token);
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(currentServer.Server)).AsTask(linkedSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // The timeout source tells the two causes apart: if it fired, the failure
                        // is reported as a timeout, and otherwise the caller cancelled. If both
                        // fired, it is reported as a timeout.
                        if (cts.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        else
                        {
                            throw new Exception("Operation was cancelled!");
                        }
                    }

                    sslConnection = true;

                    // With implicit TLS the server sends its greeting only after the handshake, so
                    // the greeting is read over the secured stream.
                    await ReadGreetingAsync();

                    await OpenSessionAsync(currentServer, true);
                }
                // Start TLS
                else if (connectType == ConnectionType.ConnectSTARTTLS || connectType == ConnectionType.ConnectTryTLS)
                {
                    // STARTTLS starts in the clear: the greeting and the first session are both
                    // read before any upgrade.
                    await ReadGreetingAsync();

                    // EHLO is forced because STARTTLS support is listed only in the EHLO extension
                    // reply, and supportsStartTls is tested after the session opens.
                    currentServer.EHLO = true;

                    // The reply text is kept so the TryTLS fallback can pass it to SignInAsync
                    // without asking again.
                    string response = await OpenSessionAsync(currentServer, false);

                    // Only TryTLS tolerates a missing STARTTLS. In ConnectSTARTTLS mode the
                    // command is sent anyway, and a refusal surfaces as the exception below.
                    if (!supportsStartTls && connectType == ConnectionType.ConnectTryTLS)
                    {
                        // TryTLS and no STARTTLS advertised: sign in on the plain connection
                        await SignInAsync(currentServer, true, response);
                    }
                    else
                    {
                        string code = "";
                        string text = "";
                        await WriteLineAsync("STARTTLS\r\n");
                        SmtpReply reply = await ReadReplyAsync();
                        code = reply.Code;
                        text = reply.Text;
                        // Anything other than a 2xx reply to STARTTLS ends the handshake, since
                        // upgrading the socket would fail without the server's agreement.
                        if (code[0] != '2')
                        {
                            throw new SmtpProtocolException(code, text)
                            {
                                Conversation = smtpConversation.ToString(),
                                Session = currentServer.Copy(),
                                FailedCommand = lastCommand
                            };
                        }
                        var delegateSecuring = Securing;
                        if (delegateSecuring != null)
                        {
                            delegateSecuring(this, new StatusEventArgs() { Status = "Securing ..." });
                        }

                        // The timeout and cancellation handling is the same as in the implicit TLS
                        // branch.
                        CancellationTokenSource cts = new CancellationTokenSource();
                        try
                        {
                            cts.CancelAfter(TimeoutSeconds * 1000);
                            if (cancelToken == CancellationToken.None)
                            {
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(currentServer.Server)).AsTask(cts.Token);
                            }
                            else
                            {
                                CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cts.Token);
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(currentServer.Server)).AsTask(linkedSource.Token);
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            if (cts.IsCancellationRequested)
                            {
                                throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                            }
                            else
                            {
                                throw new Exception("Operation was cancelled!");
                            }
                        }

                        sslConnection = true;
                        // SMTP over TLS requires the session to be opened again after the upgrade,
                        // because the server discards what it knew from before TLS.
                        await OpenSessionAsync(currentServer, true);
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Expects reply lines in command order, MAIL FROM, then one per recipient, then DATA, so
        /// it waits for recipients.Count + 2 lines in total.
        /// </summary>
        private async Task ReadPipelinedRepliesAsync(AddressCollection recipients, MailAddress2 from)
        {
            string sLineRead = "";
            char[] cSpacer = { '\n' };

            string[] aStrLines;

            bool firstLine = true;

            while (true)
            {
                // Each read is appended to the buffer and the whole buffer is split again, so
                // aStrLines always holds every line received so far, with empty lines dropped.
                string sLine = await ReadResponseAsync("\n");
                sLineRead += sLine;
                aStrLines = sLineRead.Split(cSpacer, StringSplitOptions.RemoveEmptyEntries);

                // The first line is checked as soon as it arrives, so a rejected MAIL FROM is
                // reported without waiting for the remaining replies.
                if (firstLine)
                {
                    firstLine = false;

                    if (aStrLines[0][0] != '2')
                    {
                        // The reply code is the text before the first space; a missing space or a
                        // leading space falls back to 500. The message is the whole buffer read so
                        // far.
                        int pos = aStrLines[0].IndexOf(" ");
                        string errorCode = "";
                        string errorMsg = "";
                        if (pos == -1)
                        {
                            errorCode = "500";
                        }
                        else
                        {
                            errorCode = aStrLines[0].Substring(0, pos);
                        }

                        if (errorCode.Length == 0)
                        {
                            errorCode = "500";
                        }

                        errorMsg = sLineRead;
                        throw new SmtpProtocolException(errorCode, errorMsg)
                        {
                            Conversation = smtpConversation.ToString(),
                            Session = currentServer.Copy(),
                            FailedCommand = lastCommand
                        };
                    }
                }

                // Reads go on until enough lines exist; for 3 recipients that is 5 lines.
                if (aStrLines.Length < recipients.Count + 2)
                {
                    continue;
                }

                int dataIndex = recipients.Count + 1;

                // Check MAIL command result
                for (int i = 0; i < aStrLines.Length; i++)
                {
                    string sPart = aStrLines[i];
                    // Every line must have a code followed by a space; one that does not is
                    // treated as a 500 failure of the whole batch.
                    int pos = sPart.IndexOf(" ");
                    string errorCode = "";
                    string errorMsg = "";
                    if (pos == -1)
                    {
                        errorCode = "500";
                        errorMsg = sLineRead;
                        throw new SmtpProtocolException(errorCode, errorMsg)
                        {
                            Conversation = smtpConversation.ToString(),
                            Session = currentServer.Copy(),
                            FailedCommand = lastCommand
                        };
                    }

                    errorCode = sPart.Substring(0, pos);
                    if (errorCode.Length == 0)
                    {
                        errorCode = "500";
                        errorMsg = sLineRead;
                        throw new SmtpProtocolException(errorCode, errorMsg)
                        {
                            Conversation = smtpConversation.ToString(),
                            Session = currentServer.Copy(),
                            FailedCommand = lastCommand
                        };
                    }

                    errorMsg = sPart;

                    if (i == 0)
                    {
                        // MAIL FROM: command return result
                        if (errorCode[0] != '2')
                        {
                            throw new SmtpProtocolException(errorCode, errorMsg)
                            {
                                Conversation = smtpConversation.ToString(),
                                Session = currentServer.Copy(),
                                FailedCommand = "MAIL FROM: <" + from.Address + ">\r\n"
                            };
                        }
                    }
                    else
                    {
                        // DATA must get a 3xx reply, which means go ahead and send the message
                        // body. On success the loop breaks, so any lines after the DATA reply are
                        // ignored.
                        if (i == dataIndex)
                        {
                            // DATA command return result
                            if (errorCode[0] == '3')
                            {
                                break;
                            }

                            throw new SmtpProtocolException(errorCode, errorMsg)
                            {
                                Conversation = smtpConversation.ToString(),
                                Session = currentServer.Copy(),
                                FailedCommand = "DATA"
                            };
                        }

                        // RCPT command return result
                        if (errorCode[0] != '2')
                        {
                            MailAddress2 badRcpt = recipients[i - 1];
                            MailAddress2 badRcptWithError = badRcpt.Copy();

                            SmtpProtocolException rcptError = new SmtpProtocolException(errorCode, errorMsg);
                            rcptError.Conversation = smtpConversation.ToString();
                            rcptError.Session = currentServer.Copy();
                            rcptError.FailedCommand = lastCommand;
                            // The exception is kept on the copy's Tag, so each entry in
                            // recipientsFailed carries its own failure details.
                            badRcptWithError.Tag = rcptError;

                            recipientsFailed.Add(badRcptWithError);

                            // A handler gets the final say: it starts from rcptToErrorContinue and
                            // may change SendNext. Returning false aborts the send with this
                            // recipient's error.
                            if (RcptToError != null)
                            {
                                bool sendNext = rcptToErrorContinue;
                                SendResult args = new SendResult();

                                args.put_Error(errorMsg);
                                args.put_Rcpt(badRcpt.Address);

                                args.put_SendNext(sendNext);
                                RcptToError(this, args);
                                sendNext = args.get_SendNext();

                                if (!sendNext)
                                {
                                    throw rcptError;
                                }
                            }
                            else
                            {
                                // With no handler attached, rcptToErrorContinue alone decides
                                // whether one rejected recipient stops the send.
                                if (!rcptToErrorContinue)
                                {
                                    throw rcptError;
                                }
                            }
                        }
                    }
                }

                // Reached only after all expected lines have been checked, so the caller can go on
                // to send the message body.
                return;
            }
        }

        /// <summary>
        /// Reads one reply and accepts only a 2xx code, as the server's greeting must be. It is
        /// called once per connection, or after the handshake when implicit TLS is used.
        /// </summary>
        private async Task ReadGreetingAsync()
        {
            string code = "";
            string text = "";
            SmtpReply reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            if (code[0] != '2')
            {
                throw new SmtpProtocolException(code, text)
                {
                    Conversation = smtpConversation.ToString(),
                    Session = currentServer.Copy(),
                    FailedCommand = lastCommand
                };
            }
        }
    }
}
