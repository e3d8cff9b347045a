/*
 * Sends a message or a SOAP request to a server by HTTP POST instead of through an SMTP dialogue.
 * PostEwsMessageAsync resets the shared conversation state and logs the server settings. It then
 * passes the raw message bytes to PostMimeMessageAsync, using the server's Password as a bearer
 * token. PostMimeMessageAsync and PostSoapRequestAsync follow the same path: build the request,
 * open the request stream, raise Connected and Authorized, write the body in timed chunks with
 * progress events, and read the whole reply as UTF-8 text. Every step is appended to
 * smtpConversation and to the log file, so that text is shared by all calls on one connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace EASendMail
{
    public sealed partial class SmtpConnection : ISmtpClient
    {
        public async Task PostEwsMessageAsync(ServerConfig server, byte[] data)
        {
            // currentServer holds the value returned by server.Copy(); its Server value is the URL
            // that is posted to and its Password becomes the bearer token.
            currentServer = server.Copy();
            string url = currentServer.Server;
            // Clears the conversation log, last command and failed-recipient list so this call's log
            // starts empty instead of carrying over the previous send.
            smtpConversation.Remove(0, smtpConversation.Length);
            lastCommand = "";
            recipientsFailed.Clear();
            smtpConversation.Append("Resolving server ...\r\n");
            smtpConversation.Append(currentServer.ToConversationString());
            smtpConversation.Append("\r\n");
            // The log file gets the whole conversation text built so far, which is the reset
            // marker plus the server description.
            await AppendLogFileAsync(smtpConversation.ToString());

            smtpConversation.Append("Prepare PostData\r\n");
            await AppendLogFileAsync("Prepare PostData\r\n");
            // The disconnecting event below fires only if this await completes without throwing.
            await PostMimeMessageAsync(url, currentServer.Password, data);
            // Calls your delegate
            var eventHandler = Disconnecting;
            if (null != eventHandler)
            {
                eventHandler(this, new StatusEventArgs() { Status = "Disconnecting ..." });
            }
        }

        /// <summary>
        /// Returns the response body decoded as UTF-8, or throws; the timeout applies both to the
        /// request itself and to each chunk written to the request stream.
        /// </summary>
        public async Task<string> PostMimeMessageAsync(string url, string accesstoken, byte[] postdata)
        {
            string responseString = null;
            HttpWebRequest req = System.Net.WebRequest.Create(url) as HttpWebRequest;
            // TimeoutSeconds is converted to milliseconds, so 30 seconds becomes 30000.
            req.Timeout = TimeoutSeconds * 1000;
            // The token is placed after "Bearer " exactly as given, with no encoding or check.
            req.Headers["Authorization"] = String.Format("Bearer {0}", accesstoken);
            req.Method = "POST";
            // The body is sent as a complete MIME message, not as form or JSON data.
            req.ContentType = "message/rfc822";
            try
            {
                smtpConversation.Append("Ready to post data\r\n");
                await AppendLogFileAsync("Ready to post data\r\n");

                // Connected and Authorized are raised back to back as soon as the request stream
                // opens, before any reply from the server has been read.
                Stream st = await req.GetRequestStreamAsync();
                // Calls your delegate
                EventHandler<StatusEventArgs> eventHandler = Connected;
                if (null != eventHandler)
                {
                    eventHandler(this, new StatusEventArgs() { Status = "Connected" });
                }

                eventHandler = Authorized;
                if (null != eventHandler)
                {
                    eventHandler(this, new StatusEventArgs() { Status = "Authorized" });
                }

                // Prepare the offsets and block size.
                var offset = 0;
                var bytesLeftToBeWritten = postdata.Length - offset;
                // Chunks are at most 0x1FFF, which is 8191 bytes. A 20000-byte body is written as
                // 8191, 8191 and 3618 bytes, and progress reports Sent as 8191, 16382 and 20000
                // with Total 20000. An empty body skips the loop and raises no progress event.
                var blockSizeForEachWrite = 0x1FFF;
                int toWrite;

                // Write in chunks until we've written everything we planned to.
                while (bytesLeftToBeWritten > 0)
                {
                    // If the amount left to be written is larger than block
                    // size then limit the write.
                    if (bytesLeftToBeWritten > blockSizeForEachWrite)
                    {
                        toWrite = blockSizeForEachWrite;
                    }
                    else
                    {
                        toWrite = bytesLeftToBeWritten;
                    }

                    // A new timeout source is created for each chunk, so the limit applies to
                    // every single write rather than to the whole body.
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    try
                    {
                        cancellationTokenSource.CancelAfter(TimeoutSeconds * 1000);
                        // When the caller has supplied cancelToken, the two tokens are linked so
                        // that either the caller's cancel or the per-chunk timeout stops the
                        // write.
                        if (cancelToken == CancellationToken.None)
                        {
                            await st.WriteAsync(postdata, offset, toWrite, cancellationTokenSource.Token);
                        }
                        else
                        {
                            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cancellationTokenSource.Token);
                            await st.WriteAsync(postdata, offset, toWrite, linkedCts.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // If the per-chunk source has fired, the cancel is reported as a
                        // connection timeout; otherwise it came from cancelToken and is reported
                        // as a user cancel. Either exception goes to the generic catch below.
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");                           
                        }
                        else
                        {
                            throw new Exception("Operation was cancelled!");
                        }
                    }

                    offset += toWrite;
                    bytesLeftToBeWritten -= toWrite;

                    // Calls your delegate
                    EventHandler<ProgressEventArgs> progressHandler = SendingDataStream;
                    if (null != progressHandler)
                    {
                        progressHandler(this, new ProgressEventArgs() { Sent = offset, Total = postdata.Length });
                    }
                }

                smtpConversation.Append("End to post data\r\n");
                await AppendLogFileAsync("End to post data\r\n");

                smtpConversation.Append("Ready to get data\r\n");
                await AppendLogFileAsync("Ready to get data\r\n");

                // The response is only requested after the whole body is written; an HTTP error
                // status makes this call throw a WebException, which is handled below.
                var resp = await req.GetResponseAsync();
                smtpConversation.Append("End to get data\r\n");
                await AppendLogFileAsync("End to get data\r\n");

                // The request stream is closed only after the response arrives, and the variable
                // is then reused for the response stream.
                st.Dispose();

                st = resp.GetResponseStream();
                // The bytes read from the response stream are decoded as UTF-8, then logged and
                // returned to the caller.
                byte[] receivebuffer = await ReadStreamAsync(st, 0);
                responseString = Encoding.UTF8.GetString(receivebuffer, 0, receivebuffer.Length);
                smtpConversation.Append(responseString);
                await AppendLogFileAsync(responseString);
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with an HTTP error status. A non-empty
                // body becomes an SmtpProtocolException named by the status code, such as
                // "Unauthorized", with the body as its text.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse resp = (HttpWebResponse)ex.Response;
                    Stream st = resp.GetResponseStream();
                    // The body is read before empty error bodies are skipped, since the response
                    // stream need not report its length.
                    if (st != null)
                    {
                        StreamReader sr = new StreamReader(st, Encoding.UTF8);
                        string content = sr.ReadToEnd();
                        st.Dispose();
                        if (content.Length > 0)
                        {
                            throw new SmtpProtocolException(resp.StatusCode.ToString(), content);
                        }
                    }
                }

                // Other WebExceptions, and protocol errors with a missing or empty body, are
                // rethrown here and do not reach the generic catch, so they are not added to the
                // conversation text.
                throw ex;
            }
            catch (System.Exception ex)
            {
                // Failures that are not WebExceptions, including the timeout and cancel exceptions
                // above, are added to the conversation text but not to the log file before being
                // rethrown.
                smtpConversation.Append(ex.ToString());
                throw ex;
            }

            return responseString;
        }

        /// <summary>
        /// Posts a SOAP body as text/xml and returns the reply as UTF-8 text. Apart from
        /// authentication, the header, the content type and the error handling, it follows the same
        /// steps as PostMimeMessageAsync.
        /// </summary>
        async Task<string> PostSoapRequestAsync(string url, AuthType authType, string accesstoken, string user,
            string anchorMailbox, byte[] postdata)
        {
            string responseString = null;
            HttpWebRequest req = System.Net.WebRequest.Create(url) as HttpWebRequest;
            req.Timeout = TimeoutSeconds * 1000;
            // XOAUTH2 sends accesstoken as a bearer header; any other AuthType uses it as the
            // password in a NetworkCredential.
            if (authType == AuthType.XOAUTH2)
            {
                req.Headers["Authorization"] = String.Format("Bearer {0}", accesstoken);
            }
            else
            {
                string userName = user;
                string password = accesstoken;
                string domain = "";
                int pos = userName.IndexOf("\\");
                if (pos != -1)
                {
                    domain = userName.Substring(0, pos);
                    userName = userName.Substring(pos + 1);
                }

                if (domain.Length == 0)
                {
                    req.Credentials = new NetworkCredential(userName, password);
                }
                else
                {
                    req.Credentials = new NetworkCredential(userName, password, domain);
                }
            }

            // anchorMailbox must not be null; an empty string leaves the X-AnchorMailbox header
            // out.
            if (anchorMailbox.Length > 0)
            {
                req.Headers["X-AnchorMailbox"] = anchorMailbox;
            }
            req.Method = "POST";
            req.ContentType = "text/xml";
            try
            {
                smtpConversation.Append("Ready to post data\r\n");
                await AppendLogFileAsync("Ready to post data\r\n");

                // As in PostMimeMessageAsync, Connected and Authorized fire once the request
                // stream opens, not after a server reply.
                Stream st = await req.GetRequestStreamAsync();
                // Calls your delegate
                EventHandler<StatusEventArgs> eventHandler = Connected;
                if (null != eventHandler)
                {
                    eventHandler(this, new StatusEventArgs() { Status = "Connected" });
                }

                eventHandler = Authorized;
                if (null != eventHandler)
                {
                    eventHandler(this, new StatusEventArgs() { Status = "Authorized" });
                }

                // Prepare the offsets and block size.
                var offset = 0;
                var bytesLeftToBeWritten = postdata.Length - offset;
                // Same 8191-byte chunking as PostMimeMessageAsync, with progress reported after
                // each chunk.
                var blockSizeForEachWrite = 0x1FFF;
                int toWrite;

                // Write in chunks until we've written everything we planned to.
                while (bytesLeftToBeWritten > 0)
                {
                    // If the amount left to be written is larger than block
                    // size then limit the write.
                    if (bytesLeftToBeWritten > blockSizeForEachWrite)
                    {
                        toWrite = blockSizeForEachWrite;
                    }
                    else
                    {
                        toWrite = bytesLeftToBeWritten;
                    }

                    // A fresh per-chunk timeout is linked with cancelToken when the caller set
                    // one, so either can stop the write.
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    try
                    {
                        cancellationTokenSource.CancelAfter(TimeoutSeconds * 1000);
                        if (cancelToken == CancellationToken.None)
                        {
                            await st.WriteAsync(postdata, offset, toWrite, cancellationTokenSource.Token);
                        }
                        else
                        {
                            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cancellationTokenSource.Token);
                            await st.WriteAsync(postdata, offset, toWrite, linkedCts.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // A fired timeout source means a timeout; otherwise the cancel came from
                        // the caller's token.
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        else
                        {
                            throw new Exception("Operation was cancelled!");
                        }
                    }

                    offset += toWrite;
                    bytesLeftToBeWritten -= toWrite;

                    // Calls your delegate
                    EventHandler<ProgressEventArgs> progressHandler = SendingDataStream;
                    if (null != progressHandler)
                    {
                        progressHandler(this, new ProgressEventArgs() { Sent = offset, Total = postdata.Length });
                    }
                }

                smtpConversation.Append("End to post data\r\n");
                await AppendLogFileAsync("End to post data\r\n");

                smtpConversation.Append("Ready to get data\r\n");
                await AppendLogFileAsync("Ready to get data\r\n");

                // An HTTP error status throws a WebException here; there is no special branch for
                // it in this method.
                var resp = await req.GetResponseAsync();
                smtpConversation.Append("End to get data\r\n");
                await AppendLogFileAsync("End to get data\r\n");

                st.Dispose();

                st = resp.GetResponseStream();
                // The full reply is read, decoded as UTF-8, logged and returned.
                byte[] receivebuffer = await ReadStreamAsync(st, 0);
                responseString = Encoding.UTF8.GetString(receivebuffer, 0, receivebuffer.Length);
                smtpConversation.Append(responseString);
                await AppendLogFileAsync(responseString);
            }
            catch (System.Exception ex)
            {
                // Every failure, including HTTP error statuses, is added to the conversation text
                // before being rethrown unchanged, so the caller still sees the WebException
                // rather than an SmtpProtocolException.
                smtpConversation.Append(ex.ToString());
                throw ex;
            }

            return responseString;
        }
    }
}
