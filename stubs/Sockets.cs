// Stand-in for Windows.Networking and Windows.Networking.Sockets: a StreamSocket is a TcpClient;
// UpgradeToSslAsync runs a real TLS handshake (SslStream, as a client for the given host name)
// on the open connection. It does not check the server's certificate chain.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Authentication;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        internal string RawName { get; private set; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        Tls12 = 5,
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private Stream stream;

        public StreamSocket()
        {
            InputStream = new NetworkStreamEnd(() => stream);
            OutputStream = (IOutputStream)InputStream;
        }

        public IInputStream InputStream { get; private set; }

        public IOutputStream OutputStream { get; private set; }

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(async token =>
            {
                // remoteServiceName must be a port number here, since int.Parse throws
                // FormatException for a service name, which the Windows Runtime socket would
                // resolve.
                await client.ConnectAsync(remoteHostName.RawName, int.Parse(remoteServiceName), token);
                stream = client.GetStream();
            });
        }

        /// <summary>
        /// protectionLevel is ignored: the handshake always asks for TLS 1.2.
        /// </summary>
        public IAsyncAction UpgradeToSslAsync(SocketProtectionLevel protectionLevel, HostName validationHostName)
        {
            return AsyncInfo.Run(async token =>
            {
                SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                SslClientAuthenticationOptions options = new SslClientAuthenticationOptions();
                options.TargetHost = validationHostName.RawName;
                options.EnabledSslProtocols = SslProtocols.Tls12;
                await ssl.AuthenticateAsClientAsync(options, token);
                stream = ssl;
            });
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
            }
            client.Dispose();
        }
    }
}
