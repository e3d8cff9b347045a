/*
 * Adds two HTTP helpers to the connection. One reads a stream to its end into a byte array of
 * exactly the bytes read, with a separate timeout on each read and the connection's cancel token
 * also honored. The other posts the user name and password to a form-based web mail login page and
 * stores the response cookies in the shared cookies field. Login failures are written to
 * smtpConversation and then rethrown.
 */
using System;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace EASendMail
{    
    public sealed partial class SmtpConnection : ISmtpClient
    {       
        /// <summary>
        /// Reads until ReadAsync returns 0; minBuffSize only sizes the first buffer and is not a
        /// limit on how much is read.
        /// </summary>
        internal async Task<byte[]> ReadStreamAsync(Stream stream, int minBuffSize)
        {
            int buffsize = 8192;
            if (minBuffSize <= 0)
            {
                // A non-positive hint gives an initial buffer of 16384 + 8192 + 1 = 24577 bytes.
                minBuffSize = buffsize * 2;
            }

            int bytes_read = 0;
            int buffMaxSize = minBuffSize + buffsize;

            byte[] buff = new byte[buffMaxSize + 1];
            int contentLen = 0;

            while (true)
            {
                // A new timeout source for each read makes TimeoutSeconds a limit on each single
                // read, not on the whole stream.
                CancellationTokenSource cancelSource = new CancellationTokenSource();
                try
                {
                    cancelSource.CancelAfter(TimeoutSeconds * 1000);

                    if (cancelToken == CancellationToken.None)
                    {
                        bytes_read = await stream.ReadAsync(buff, contentLen, buffsize, cancelSource.Token);
                    }
                    else
                    {
                        CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(this.cancelToken, cancelSource.Token);
                        bytes_read = await stream.ReadAsync(buff, contentLen, buffsize, linkedCTS.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // If the timeout source fired, this is reported as a timeout; otherwise the
                    // cancellation came from cancelToken.
                    if (cancelSource.IsCancellationRequested)
                        throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                    else
                        throw new Exception("Operation was cancelled!");
                }

                if (bytes_read > 0)
                {
                    contentLen += bytes_read;
                    // Grows the buffer while at least buffsize bytes are still free, so the next
                    // read of up to buffsize always fits. With the default size of 24576, reaching
                    // 16384 bytes grows it to 24576 * 2 + 8192 = 57344.
                    if (buffMaxSize <= (buffsize + contentLen))
                    {
                        // expand buffer, close to 1M, increase 2 times,
						// if large than 1M, increase 1M

						if (buffMaxSize < 1024 * 1024)
						{
							buffMaxSize = buffMaxSize * 2 + buffsize;
						}
						else
						{
							buffMaxSize = buffMaxSize + 1024 * 1024 + buffsize;
						}                 

                        byte[] newbuff = new byte[buffMaxSize];
                        // Only the filled part is copied across.
                        Buffer.BlockCopy(buff, 0, newbuff, 0, contentLen);
                        buff = newbuff;
                    }

                    cancelSource = null;
                    continue;

                }
                else
                {
                    // A read of zero bytes means the end of the stream; an empty stream returns an
                    // empty array.
                    byte[] returnBuff = new byte[contentLen];
                    Buffer.BlockCopy(buff, 0, returnBuff, 0, contentLen);
                    return returnBuff;
                }
            }
        }

        internal async Task FormLoginAsync(ServerConfig server, string webMailUrl)
        {
            try
            {
                // try FBA OWA 
                String fbaUrl = webMailUrl.Substring(0, webMailUrl.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
                String alias = currentServer.Alias;
                if (alias.Length == 0)
                {
                    alias = currentServer.User;
                }

                int i = alias.IndexOf("\\");
                if (i != -1)
                {
                    alias = alias.Substring(i + 1);
                }
                String destination = webMailUrl.Substring(0, webMailUrl.IndexOf("/", 8)) + "/exchange/" + alias;                
                HttpWebRequest request = WebRequest.Create(fbaUrl) as HttpWebRequest;
                request.Timeout = TimeoutSeconds * 1000;
                // The credentials come from the server argument, while the alias comes from
                // currentServer.
                string user = server.User;
                string pass = server.Password;

                request.Method = "POST";
                // A cookie container must be set, or the response cookies are not collected into
                // oResponse.Cookies.
                request.CookieContainer = new CookieContainer();
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] formContent = Encoding.UTF8.GetBytes(String.Format("destination={0}" +
                    "&username={1}&password={2}", Uri.EscapeDataString(destination ?? string.Empty),
                    Uri.EscapeDataString(user ?? string.Empty), Uri.EscapeDataString(pass ?? string.Empty)));
                smtpConversation.Append("Try Form-Based Authentication\r\n");

                await this.AppendLogFileAsync("Try Form-Based Authentication\r\n");

                Stream stream = await request.GetRequestStreamAsync();
                await stream.WriteAsync(formContent, 0, formContent.Length);
                var response = await request.GetResponseAsync();
                stream.Dispose();
                HttpWebResponse oResponse = (HttpWebResponse)response;

                // Fewer than two cookies in the response is treated as a failed login.
                if (oResponse.Cookies.Count < 2)
                {
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }
                cookies = oResponse.Cookies;
            }
            catch (Exception fe)
            {
                // The full exception text is logged to the conversation before the exception is
                // rethrown to the caller.
                string sLog = fe.ToString();
                sLog += "\r\n";
                smtpConversation.Append(sLog);
                throw fe;
            }
        }
    }
}
