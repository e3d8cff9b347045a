#nullable disable
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EASendMail {
    public sealed partial class SmtpConnection : ISmtpClient
    {
        /// <summary>
        /// Returns the UTF-8 decoded body of the MOVE response. Any failure along the way,
        /// including a timeout or cancellation during a chunk write, is appended to the
        /// conversation transcript and then rethrown to the caller.
        /// </summary>
        internal async Task<string> PutAndSubmitAsync(string url, string userName, string password, byte[] data, string destination)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // The same limit in milliseconds governs the request and, below, each chunk write;
                // a TimeoutSeconds of 30 gives 30000.
                request.Timeout = TimeoutSeconds * 1000;
                string host = url.Substring(0, url.IndexOf("/", 8));
                // Cookies are copied into a new container for this request rather than shared, and
                // the PROPPATCH and MOVE below repeat the same copy.
                if (cookies != null)
                {
                    request.CookieContainer = new CookieContainer();
                    foreach (Cookie cookie in cookies)
                    {
                        request.CookieContainer.Add(new Uri(host), cookie);
                    }
                }

                string loginName = userName;
                string domain = "";
                int pos = loginName.IndexOf("\\");
                if (pos != -1)
                {
                    domain = loginName.Substring(0, pos);
                    loginName = loginName.Substring(pos + 1);
                }

                // The three-argument NetworkCredential is used only when a domain was present; the
                // same choice is repeated for every later request because each HttpWebRequest
                // carries its own credentials.
                if (domain.Length == 0)
                {
                    request.Credentials = new NetworkCredential(loginName, password);
                }
                else
                {
                    request.Credentials = new NetworkCredential(loginName, password, domain);
                }

                request.Method = "PUT";
                request.ContentType = "message/rfc822";
                smtpConversation.Append("Ready to PUT data\r\n");
                await AppendLogFileAsync("Ready to PUT data\r\n");

                // Obtaining the request stream opens the connection, so Connected fires only after
                // it succeeds; Authorized is raised right after it with no separate step of its
                // own.
                Stream requestStream = await request.GetRequestStreamAsync();

                EventHandler<StatusEventArgs> statusHandler = Connected;
                if (statusHandler != null)
                {
                    statusHandler(this, new StatusEventArgs { Status = "Connected" });
                }

                // offset counts bytes already written and remaining the bytes still to write;
                // chunkSize caps each write at 8191 bytes.
                int offset = 0;
                int remaining = data.Length - offset;
                int chunkSize = 8191;
                int chunkLength = 0;

                statusHandler = Authorized;
                if (statusHandler != null)
                {
                    statusHandler(this, new StatusEventArgs { Status = "Authorized" });
                }

                // For 20000 bytes the loop writes 8191, 8191 and 3618 bytes, and SendingDataStream
                // reports Sent as 8191, 16382 and 20000 against a Total of 20000. Empty data skips
                // the loop and PUTs an empty body.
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

                    // A fresh timeout source per chunk makes the limit apply to each write rather
                    // than to the whole upload. When a caller token is set, it is linked with the
                    // timeout so either one stops the write.
                    CancellationTokenSource timeoutSource = new CancellationTokenSource();
                    try
                    {
                        timeoutSource.CancelAfter(TimeoutSeconds * 1000);
                        if (cancelToken == CancellationToken.None)
                        {
                            await requestStream.WriteAsync(data, offset, chunkLength, timeoutSource.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                            await requestStream.WriteAsync(data, offset, chunkLength, linkedSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Checking the timeout source tells the two causes apart: if it fired, a
                        // timeout error is thrown; otherwise the cancellation came from
                        // cancelToken.
                        if (timeoutSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new Exception("Operation was cancelled!");
                    }

                    offset += chunkLength;
                    remaining -= chunkLength;

                    EventHandler<ProgressEventArgs> progressHandler = SendingDataStream;
                    if (progressHandler != null)
                    {
                        progressHandler(this, new ProgressEventArgs { Sent = offset, Total = data.Length });
                    }
                }

                smtpConversation.Append("End to PUT data\r\n");
                await AppendLogFileAsync("End to PUT data\r\n");

                // The response is requested only after all chunks are written. The request stream
                // is then closed and the variable reused to read the response body, which is
                // logged as UTF-8 text.
                WebResponse response = await request.GetResponseAsync();
                requestStream.Dispose();
                requestStream = response.GetResponseStream();
                byte[] bytes = await ReadStreamAsync(requestStream, 0);
                string responseText = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                smtpConversation.Append(responseText);
                await AppendLogFileAsync(responseText);

                int start = 0;
                int end = 0;
                string bcc = "";
                HttpWebRequest patchRequest = null;
                // The PROPPATCH runs only when TryGetHeader finds a Bcc header in the message
                // bytes and returns its value in bcc; start and end are not used further here.
                if (Base64Helper.TryGetHeader(data, "Bcc", ref bcc, ref start, ref end))
                {
                    // The header value is escaped as XML text before it goes into the XML.
                    string xml = string.Concat("<?xml version=\"1.0\" encoding=\"UTF-8\"?><d:propertyupdate xmlns:d=\"DAV:\" xmlns:header=\"urn:schemas:mailheader:\" ><d:set><d:prop><header:bcc>", System.Security.SecurityElement.Escape(bcc), "</header:bcc></d:prop></d:set></d:propertyupdate>");
                    byte[] bccPayload = Encoding.UTF8.GetBytes(xml);
                    smtpConversation.Append("Add Bcc\r\n");
                    await AppendLogFileAsync("Add Bcc\r\n");

                    // A new request object is built because each HttpWebRequest serves a single
                    // request. It targets the same URL so the property lands on the resource just
                    // uploaded.
                    patchRequest = WebRequest.Create(url) as HttpWebRequest;
                    patchRequest.Timeout = TimeoutSeconds * 1000;
                    if (domain.Length == 0)
                    {
                        patchRequest.Credentials = new NetworkCredential(loginName, password);
                    }
                    else
                    {
                        patchRequest.Credentials = new NetworkCredential(loginName, password, domain);
                    }

                    if (cookies != null)
                    {
                        patchRequest.CookieContainer = new CookieContainer();
                        foreach (Cookie cookie in cookies)
                        {
                            patchRequest.CookieContainer.Add(new Uri(host), cookie);
                        }
                    }

                    patchRequest.Method = "PROPPATCH";
                    patchRequest.ContentType = "text/xml";
                    // The PUT response stream is closed before the PROPPATCH body is written. That
                    // body uses the same chunking, timeout and cancellation rules as the upload,
                    // but raises no progress events.
                    requestStream.Dispose();
                    requestStream = await patchRequest.GetRequestStreamAsync();

                    offset = 0;
                    remaining = bccPayload.Length - offset;
                    chunkSize = 8191;
                    chunkLength = 0;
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

                        CancellationTokenSource timeoutSource = new CancellationTokenSource();
                        try
                        {
                            timeoutSource.CancelAfter(TimeoutSeconds * 1000);
                            if (cancelToken == CancellationToken.None)
                            {
                                await requestStream.WriteAsync(bccPayload, offset, chunkLength, timeoutSource.Token);
                            }
                            else
                            {
                                CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                                await requestStream.WriteAsync(bccPayload, offset, chunkLength, linkedSource.Token);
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

                        offset += chunkLength;
                        remaining -= chunkLength;
                    }

                    // The PROPPATCH response body is read and discarded; only the start and end
                    // markers of this step go to the transcript.
                    response = await patchRequest.GetResponseAsync();
                    requestStream.Dispose();
                    requestStream = response.GetResponseStream();
                    bytes = await ReadStreamAsync(requestStream, 0);
                    smtpConversation.Append("End to Add Bcc\r\n");
                    await AppendLogFileAsync("End to Add Bcc\r\n");
                    bccPayload = null;
                }

                // The MOVE runs whether or not the Bcc step did and sends no body; the Destination
                // header names where the server moves the resource.
                patchRequest = WebRequest.Create(url) as HttpWebRequest;
                patchRequest.Timeout = TimeoutSeconds * 1000;
                if (domain.Length == 0)
                {
                    patchRequest.Credentials = new NetworkCredential(loginName, password);
                }
                else
                {
                    patchRequest.Credentials = new NetworkCredential(loginName, password, domain);
                }

                if (cookies != null)
                {
                    patchRequest.CookieContainer = new CookieContainer();
                    foreach (Cookie cookie in cookies)
                    {
                        patchRequest.CookieContainer.Add(new Uri(host), cookie);
                    }
                }

                patchRequest.Method = "MOVE";
                patchRequest.Headers["Destination"] = destination;
                smtpConversation.Append("Ready to MOVE\r\n");
                await AppendLogFileAsync("Ready to MOVE\r\n");

                // The MOVE response text is logged and also becomes the return value.
                response = await patchRequest.GetResponseAsync();
                smtpConversation.Append("End to Move\r\n");
                await AppendLogFileAsync("End to Move\r\n");

                requestStream = response.GetResponseStream();
                bytes = await ReadStreamAsync(requestStream, 0);
                responseText = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                smtpConversation.Append(responseText);
                await AppendLogFileAsync(responseText);
                return responseText;
            }
            catch (Exception ex)
            {
                // The full exception text goes into the transcript before the exception
                // propagates.
                smtpConversation.Append(ex.ToString());
                throw ex;
            }
        }
    }
}
