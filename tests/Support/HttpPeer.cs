/*
 * Runs a throwaway HTTP server on a free loopback port that records each request and answers it
 * through a caller-supplied handler. The constructor picks the port, starts the HttpListener and
 * launches Serve in the background. Serve handles one request at a time: it reads the whole body,
 * appends an HttpPeerRequest to Requests under a lock, asks the handler for an HttpPeerResponse,
 * and writes and closes that response. Dispose closes the listener, which makes the pending accept
 * throw and ends Serve.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MailLibrary.Tests
{
    /// <summary>
    /// One HTTP request as the peer received it.
    /// </summary>
    internal sealed class HttpPeerRequest
    {
        public string Method;
        public string Path;
        /// <summary>
        /// This is the listener's own header collection for the request, so lookups by name ignore
        /// case.
        /// </summary>
        public NameValueCollection Headers;
        public byte[] Body;

        /// <summary>
        /// The body is decoded again on every read, and Serve always sets Body, so a request with
        /// no body gives an empty string.
        /// </summary>
        public string BodyText
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    /// <summary>
    /// The answer to a request; a null answer leaves the request unanswered until the peer is
    /// disposed.
    /// </summary>
    internal sealed class HttpPeerResponse
    {
        /// <summary>
        /// A bare new HttpPeerResponse() is a 200 text/plain answer with an empty body, no cookies
        /// and no challenge.
        /// </summary>
        public int Status = 200;
        public string ContentType = "text/plain";
        public byte[] Body = new byte[0];
        public List<Cookie> Cookies = new List<Cookie>();
        /// <summary>
        /// When set, this is sent as the WWW-Authenticate header; null sends none.
        /// </summary>
        public string Authenticate;

        /// <summary>
        /// This helper defaults to text/xml, unlike the text/plain default of the fields.
        /// </summary>
        public static HttpPeerResponse Text(string body, int status = 200, string contentType = "text/xml")
        {
            return new HttpPeerResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(body) };
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that records every request and answers with the handler.
    /// </summary>
    internal sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpPeerRequest, HttpPeerResponse> handler;
        public readonly List<HttpPeerRequest> Requests = new List<HttpPeerRequest>();

        public HttpPeer(Func<HttpPeerRequest, HttpPeerResponse> handler)
        {
            this.handler = handler;
            // Binding to port 0 lets the OS choose a free port, and the probe is stopped again so
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash, and Url keeps it, so tests append paths
            // such as "exchange/user" directly.
            Url = string.Format("http://127.0.0.1:{0}/", Port);
            listener.Prefixes.Add(Url);
            listener.Start();
            // The serving loop is not awaited, so its exceptions go unobserved.
            Task.Run(Serve);
        }

        public int Port { get; private set; }

        /// <summary>
        /// http://127.0.0.1:port/
        /// </summary>
        public string Url { get; private set; }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, this call throws, and the catch ends the
                    // loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                MemoryStream body = new MemoryStream();
                // The full body is read before the handler runs, so the handler and the recorded
                // request always see the complete body.
                await context.Request.InputStream.CopyToAsync(body);
                HttpPeerRequest request = new HttpPeerRequest
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.PathAndQuery,
                    Headers = context.Request.Headers,
                    Body = body.ToArray(),
                };
                // Tests read Requests from other threads while this loop adds to it, so access
                // goes through this lock.
                lock (Requests)
                {
                    Requests.Add(request);
                }
                // The handler runs inside the loop, so a slow handler holds up every later
                // request.
                HttpPeerResponse response = handler(request);
                if (response == null)
                {
                    // The response is neither written nor closed, so the client waits until
                    // Dispose closes the listener.
                    continue;
                }
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                if (response.Authenticate != null)
                {
                    context.Response.AddHeader("WWW-Authenticate", response.Authenticate);
                }
                foreach (Cookie cookie in response.Cookies)
                {
                    context.Response.AppendCookie(cookie);
                }
                // The length is set before writing, so the response is not chunked. An empty body
                // gives Content-Length 0.
                context.Response.ContentLength64 = response.Body.Length;
                await context.Response.OutputStream.WriteAsync(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
