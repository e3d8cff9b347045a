/*
 * Plays an SMTP server on loopback for tests. Accept takes each connection, keeps it in clients
 * and runs Serve for it on its own task. Serve logs each received line in Lines, asks Reply first
 * and falls back to Answer, and acts on STARTTLS, DATA and QUIT. Lines and Data share the lock on
 * Lines. The configurable fields are read while a connection runs, so they should be set before
 * the client connects. Both DirectTls and an accepted STARTTLS wrap the stream in an SslStream
 * that uses a self-signed certificate shared by every peer in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace MailLibrary.Tests
{
    /// <summary>
    /// A scripted SMTP server on 127.0.0.1. It records each line the client sends (Lines) and the
    /// message of each DATA (Data), and answers like a plain server unless Reply gives an answer
    /// for the line ("<data>" stands for the end of a message): "" stays silent, "<close>" closes
    /// the connection. A null Greeting is never sent. STARTTLS (or DirectTls) switches to TLS with
    /// a certificate made here, noted as "<tls>" in Lines.
    /// </summary>
    internal sealed class SmtpPeer : IDisposable
    {
        /// <summary>
        /// The Lazy creates the certificate once per process on first use, valid from a day before
        /// creation to a day after.
        /// </summary>
        private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(() =>
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    // Re-imported as PFX so that the private key is usable on Linux.
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        });

        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Besides client lines, this list receives a "&lt;tls&gt;" marker each time a handshake
        /// completes.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Each entry is one message body with CRLF line ends. Only a lone "." ends the body, so
        /// dot-stuffed lines are kept as sent.
        /// </summary>
        public readonly List<string> Data = new List<string>();
        public string Greeting = "220 peer ready";
        /// <summary>
        /// These follow "peer" in the EHLO answer, after STARTTLS while no connection is secured.
        /// </summary>
        public string[] Capabilities = { "PIPELINING", "DSN", "AUTH LOGIN PLAIN CRAM-MD5 XOAUTH2" };
        /// <summary>
        /// Returning null falls back to the built-in Answer; the argument is the line as received,
        /// not upper-cased.
        /// </summary>
        public Func<string, string> Reply = line => null;
        public bool DirectTls;
        /// <summary>
        /// This flag belongs to the peer, not to a connection, and is never reset: after any
        /// handshake, EHLO on every connection stops offering STARTTLS.
        /// </summary>
        private bool secured;
        public bool SplitLineEnds;

        /// <summary>
        /// With the default port 0 the OS chooses a port, and Port reports the one chosen.
        /// </summary>
        public SmtpPeer(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public int Port { get; private set; }

        /// <summary>
        /// Lines are joined with "\n" so that a test can match the whole conversation as one
        /// string.
        /// </summary>
        public string Sent
        {
            get { lock (Lines) { return string.Join("\n", Lines); } }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                // Each connection is served on its own task and is not awaited, so several clients
                // can talk at once.
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                // With DirectTls the handshake comes before the greeting, as in implicit TLS.
                if (DirectTls)
                {
                    stream = await Secure(stream);
                }
                if (Greeting != null)
                {
                    await Write(stream, Greeting);
                }
                string line;
                while ((line = await ReadLine(stream)) != null)
                {
                    lock (Lines)
                    {
                        Lines.Add(line);
                    }
                    // Matching uses an upper-cased copy, while Reply and Lines get the original
                    // line.
                    string command = line.ToUpperInvariant();
                    string answer = Reply(line) ?? Answer(command);
                    // "<close>" writes nothing and leaves the loop, and the client is closed
                    // below.
                    if (answer == "<close>")
                    {
                        break;
                    }
                    if (answer.Length > 0)
                    {
                        await Write(stream, answer);
                    }
                    // The switch to TLS happens only when the answer starts with 220, so a Reply
                    // that refuses STARTTLS keeps the session in plain text.
                    if (command == "STARTTLS" && answer.StartsWith("220"))
                    {
                        stream = await Secure(stream);
                    }
                    else if (command == "DATA" && answer.Substring(answer.LastIndexOf('\n') + 1).StartsWith("354"))
                    {
                        // The message is read only when the last line of the answer starts with
                        // 354; the part after the last LF is checked, so a Reply of "250 ok\r\n354
                        // go" still counts.
                        StringBuilder data = new StringBuilder();
                        // A client that closes mid-message ends the read with null, and the
                        // partial body is still recorded.
                        while ((line = await ReadLine(stream)) != null && line != ".")
                        {
                            data.Append(line).Append("\r\n");
                        }
                        lock (Lines)
                        {
                            Data.Add(data.ToString());
                        }
                        // The answer after a message comes from Reply("<data>"), or "250 queued"
                        // by default.
                        await Write(stream, Reply("<data>") ?? "250 queued");
                    }
                    else if (command == "QUIT")
                    {
                        // The 221 answer has already been written above, so the connection closes
                        // only after the client has it.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // The client is closed on every way out, including TLS or I/O failures swallowed by
            // the empty catch.
            client.Close();
        }

        private string Answer(string command)
        {
            if (command.StartsWith("EHLO"))
            {
                // With default settings and no TLS yet, the lines are peer, STARTTLS, PIPELINING,
                // DSN, then AUTH…; the map below prefixes all but the last with "250-" and the
                // last with "250 ".
                string[] lines = (secured ? Capabilities : Capabilities.Prepend("STARTTLS")).Prepend("peer").ToArray();
                return string.Join("\r\n", lines.Select((l, i) => (i < lines.Length - 1 ? "250-" : "250 ") + l));
            }
            if (command == "DATA")
            {
                return "354 go ahead";
            }
            if (command == "STARTTLS")
            {
                return "220 go ahead";
            }
            // Any other command, including MAIL, RCPT, RSET, AUTH and HELO, gets "250 ok".
            return command == "QUIT" ? "221 bye" : "250 ok";
        }

        private async Task<Stream> Secure(Stream stream)
        {
            SslStream ssl = new SslStream(stream, false);
            // The handshake allows TLS 1.2 only, asks for no client certificate and checks no
            // revocation.
            await ssl.AuthenticateAsServerAsync(certificate.Value, false, SslProtocols.Tls12, false);
            secured = true;
            lock (Lines)
            {
                Lines.Add("<tls>");
            }
            return ssl;
        }

        /// <summary>
        /// With SplitLineEnds, the final LF goes out on its own after a pause.
        /// </summary>
        private async Task Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\r\n");
            // For "250 ok" the bytes are "250 ok\r\n" (8 bytes), so with SplitLineEnds 7 go out
            // first and the final LF follows after 50 ms.
            int split = SplitLineEnds ? bytes.Length - 1 : bytes.Length;
            await stream.WriteAsync(bytes, 0, split);
            await stream.FlushAsync();
            if (split < bytes.Length)
            {
                await Task.Delay(50);
                await stream.WriteAsync(bytes, split, 1);
            }
        }

        /// <summary>
        /// One line without its CRLF; null when the client closed.
        /// </summary>
        private static async Task<string> ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            byte[] one = new byte[1];
            // Reading one byte at a time leaves nothing after the LF buffered, so the TLS
            // handshake bytes that follow STARTTLS stay in the stream for SslStream.
            while (await stream.ReadAsync(one, 0, 1) == 1)
            {
                if (one[0] == '\n')
                {
                    // A bare LF also ends a line, and only trailing CRs are trimmed.
                    return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                }
                line.WriteByte(one[0]);
            }
            // When the stream ends, any partial line without an LF is dropped.
            return null;
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept throw and ends Accept. Closing the
            // clients makes their reads fail or end, which ends each Serve.
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
            }
        }
    }
}
