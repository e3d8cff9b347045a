/*
 * Sets up the state, events and helpers of an SMTP client class written for the Windows Runtime,
 * where every public send or session call is a thin wrapper that runs an internal Task-based
 * method through AsyncInfo.Run and returns it as an IAsyncAction. Connection and session flags,
 * the conversation log and the rejected-recipient list live in fields that the partial class's
 * other methods share. The helpers turn app-relative and ms-appx or ms-appdata paths into
 * file-system paths and compute HMAC-MD5 with the Windows cryptography API. They also build a byte
 * payload that puts X- control headers ahead of the encoded message, and build an Exchange Web
 * Services SOAP header that can carry an impersonation block.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.ApplicationModel;
using EASendMail;

namespace EASendMail
{ 
    /// <summary>
    /// Send email via SMTP protocol
    /// </summary>
    public sealed partial class SmtpConnection : ISmtpClient
    {

        private Windows.Networking.Sockets.StreamSocket socket;

        private int TimeoutSeconds = 60;
        
        private const int ReadBufferSize = 8191;

        private int bytesSent;
        private int bytesTotal;
        private int messageIdIndex;
        
        /// <summary>
        /// Entries accumulate here, and SmtpConversation hands out a new string copy of the whole
        /// buffer each time it is read.
        /// </summary>
        private System.Text.StringBuilder smtpConversation = new System.Text.StringBuilder();

        private string logFileName = "";

        private string lastError = "";

        private bool sslConnection = false;

        private bool saveCopy = true;

        private bool isSendingData;
        /// <summary>
        /// Starts false and is changed only through RcptToErrorContinue.
        /// </summary>
        private bool rcptToErrorContinue;

        private ServerConfig currentServer;
        private object tag;
        private bool supportsPipelining;
        private bool supportsDsn;
        private bool supportsStartTls;
        private System.Net.CookieCollection cookies;
        private string lastCommand = "";
        /// <summary>
        /// Created once with the object, and RecipientsFailed returns this same instance rather
        /// than a copy, so callers see any later changes to it.
        /// </summary>
        private AddressCollection recipientsFailed = new AddressCollection();
        /// <summary>
        /// Holds CancellationToken.None unless another part of the class assigns a real token, and
        /// None can never signal cancellation.
        /// </summary>
        private System.Threading.CancellationToken cancelToken = System.Threading.CancellationToken.None;

        /// <summary>
        /// Connected
        /// </summary>
        public event EventHandler<StatusEventArgs> Connected;

        /// <summary>
        /// Disconnecting
        /// </summary>
        public event EventHandler<StatusEventArgs> Disconnecting;

        /// <summary>
        /// Securing
        /// </summary>
        public event EventHandler<StatusEventArgs> Securing;

        /// <summary>
        /// Authorized
        /// </summary>
        public event EventHandler<StatusEventArgs> Authorized;

        /// <summary>
        /// SendingDataStream
        /// </summary>
        public event EventHandler<ProgressEventArgs> SendingDataStream;

        /// <summary>
        /// RcptToError
        /// </summary>
        public event EventHandler<SendResult> RcptToError;
        

        /// <summary>
        /// SmtpConnection constructor
        /// </summary>
        public SmtpConnection()
        {
        }

        /// <summary>
        /// Is SSL connection or not
        /// </summary>
        public bool IsSSLConnection
        {
            get
            {
                return sslConnection;
            }
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread, so Close must not rely on the caller's
        /// thread or on other managed objects that may already have been finalized.
        /// </summary>
        ~SmtpConnection()
        {
            Close();
        }

        /// <summary>
        /// Last Error Message
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                return lastError;
            }
        }

        /// <summary>
        /// Conversation between client and SMTP server
        /// </summary>
        public string SmtpConversation
        {
            get
            {
                // Builds a new string on every read, so a large log costs a full copy each time.
                return smtpConversation.ToString();
            }
        }

        /// <summary>
        /// Log SMTP conversation into a text file
        /// </summary>
        public string LogFileName
        {
            get
            {
                return logFileName;
            }
            set
            {
                logFileName = value;
            }
        }
        

        /// <summary>
        /// Save Copy Option
        /// </summary>
        public bool SaveCopy
        {
            get
            {
                return saveCopy;
            }
            set
            {
                saveCopy = value;
            }
        }


        /// <summary>
        /// Maps a file reference to a local path in one of four ways. A bare name goes under the
        /// package install folder. A relative path containing a slash becomes an ms-appx URI and
        /// goes under the install folder. An ms-appdata local, temp or roaming URI goes under that
        /// app-data folder. Anything else, such as "C:\x" or a path with a colon, comes back
        /// unchanged. The prefixes are matched case-sensitively.
        /// </summary>
        internal string ResolvePackagePath(string file)
        {
            string path = file;
            // With no slash or backslash the input is a plain file name and returns here, so
            // "cert.pfx" becomes "<install>\cert.pfx". An empty string also lands here and yields
            // the install folder plus a trailing backslash.
            if (path.IndexOfAny("\\/".ToCharArray()) == -1)
            {
                path = Windows.ApplicationModel.Package.Current.InstalledLocation.Path
                    + "\\" + path;

                path = path.Replace("/", "\\");
                return path;
            }
            else if (path.IndexOf(":") == -1 && path.Length > 0)
            {
                if (path[0] == '/')
                {
                    path = "ms-appx://" + path;
                }
                else
                {
                    path = "ms-appx:///" + path;
                }
            }

            if (String.Compare(path, 0, "ms-appx:/", 0, "ms-appx:/".Length) == 0)
            {
                path = path.Substring("ms-appx:/".Length);

                int i = 0;
                for ( i = 0; i < path.Length; i++)
                {
                    if (path[i] != '\\' && path[i] != '/')
                    {
                        break;
                    }
                }

                if ( i > 0 )
                {
                    path = path.Substring(i);
                }

                path = Windows.ApplicationModel.Package.Current.InstalledLocation.Path
                    + "\\" + path;

                path = path.Replace("/", "\\");
            }
   
            // A path resolved by the ms-appx block is already absolute at this point, so none of
            // these app-data prefixes can match it.
            if (String.Compare(path, 0, "ms-appdata:///local/", 0, "ms-appdata:///local/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///local/".Length);

                path = Windows.Storage.ApplicationData.Current.LocalFolder.Path
                    + "\\" + path;

                path = path.Replace("/", "\\");
            }
            else if (String.Compare(path, 0, "ms-appdata:///temp/", 0, "ms-appdata:///temp/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///temp/".Length);

                path = Windows.Storage.ApplicationData.Current.TemporaryFolder.Path
                    + "\\" + path;

                path = path.Replace("/", "\\");
            }
            else if (String.Compare(path, 0, "ms-appdata:///roaming/", 0, "ms-appdata:///roaming/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///roaming/".Length);

                path = Windows.Storage.ApplicationData.Current.RoamingFolder.Path
                    + "\\" + path;

                path = path.Replace("/", "\\");
            }

            return path;
        }

        /// <summary>
        /// User defined object
        /// </summary>
        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        /// <summary>
        /// Recipients rejected by the SMTP server
        /// </summary>
        public AddressCollection RecipientsFailed
        {
            get
            {
                return recipientsFailed;
            }
        }

        /// <summary>
        /// Continue sending when a recipient is rejected
        /// </summary>
        public bool RcptToErrorContinue
        {
            get
            {
                return rcptToErrorContinue;
            }
            set
            {
                rcptToErrorContinue = value;
            }
        }

        /// <summary>
        /// Current SMTP server
        /// </summary>
        public ServerConfig CurrentSmtpServer
        {
            get
            {
                return currentServer;
            }
        }

        /// <summary>
        /// AsyncInfo.Run hands BeginSessionAsync a CancellationToken and wraps the resulting Task
        /// as an IAsyncAction, the form that public Windows Runtime component members must return
        /// in place of Task.
        /// </summary>
        public IAsyncAction ResetAsync()
        {
            return AsyncInfo.Run(BeginSessionAsync);
        }

        public IAsyncAction QuitAsync()
        {
            return AsyncInfo.Run(EndSessionAsync);
        }

        /// <summary>
        /// Computes HMAC-MD5 of data under the key secret and writes the result into digest. digest
        /// must be at most 16 bytes long, because exactly digest.Length bytes are copied out of the
        /// 16-byte MD5 result.
        /// </summary>
        private void ComputeHmacMd5(byte[] data, byte[] secret, byte[] digest)
        {
            byte[] k_ipad = new byte[64];
            byte[] k_opad = new byte[64];
            // Works on a copy of the secret, so the caller's array is never modified.
            byte[] key = new byte[secret.Length];

            System.Buffer.BlockCopy(secret, 0, key, 0, secret.Length);

            int keylen = secret.Length;

            HashAlgorithmProvider objMd5 
                = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

            CryptographicHash objHash
                = objMd5.CreateHash();

            // A key longer than the 64-byte MD5 block is first replaced by its own 16-byte MD5
            // digest. GetValueAndReset leaves objHash empty again, so the inner hash below starts
            // clean.
            if (keylen > 64)
            {
                objHash.Append(CryptographicBuffer.CreateFromByteArray(secret)); 
                CryptographicBuffer.CopyToByteArray(
                    objHash.GetValueAndReset(), out key);
                keylen = 16;
            }

            // Only keylen bytes are copied, and the rest of each 64-byte pad stays zero, which
            // pads the key out to the block size. A 10-byte key, for example, leaves 54 zero
            // bytes.
            System.Buffer.BlockCopy(key, 0, k_ipad, 0, keylen);
            System.Buffer.BlockCopy(key, 0, k_opad, 0, keylen);

            // XOR with 0x36 and 0x5c over all 64 bytes produces the standard HMAC inner and outer
            // padded keys, and the zero padding becomes 0x36 and 0x5c bytes.
            for (int i = 0; i < 64; i++)
            {
                k_ipad[i] ^= 0x36;
                k_opad[i] ^= 0x5c;
            }

            // This is the inner hash, MD5(k_ipad + data). GetValueAndReset clears objHash, so the
            // same object can be reused for the outer hash.
            objHash.Append(CryptographicBuffer.CreateFromByteArray(k_ipad));
            objHash.Append(CryptographicBuffer.CreateFromByteArray(data));

            byte[] innerDigest;
            CryptographicBuffer.CopyToByteArray(
                objHash.GetValueAndReset(),  out innerDigest);

            // The outer hash is MD5(k_opad + innerDigest), and its 16-byte result is the full
            // HMAC-MD5.
            objHash.Append(CryptographicBuffer.CreateFromByteArray(k_opad));
            objHash.Append(CryptographicBuffer.CreateFromByteArray(innerDigest));

            byte[] outerDigest;
            CryptographicBuffer.CopyToByteArray(
                objHash.GetValueAndReset(), out outerDigest);
            System.Buffer.BlockCopy(outerDigest, 0, digest, 0, digest.Length);
        }

        /// <summary>
        /// The cancellation token from AsyncInfo.Run is bound to "_" and never used, so cancelling
        /// the returned action does not pass a token into SendMessageDataAsync through this call.
        /// The same holds for the wrappers below.
        /// </summary>
        public IAsyncAction SendRawMailAsync(ServerConfig server, [ReadOnlyArray()] byte[] mail,
            MailAddress2 from, AddressCollection recipients)
        {
            return AsyncInfo.Run(async _ =>
            {
                await SendMessageDataAsync(server, mail, from, recipients);
            });
        }

        public IAsyncAction SendMailAsync(ServerConfig server, SmtpMailMessage mail)
        {
            return AsyncInfo.Run(async _ =>
            {
                await SendMailInternalAsync(server, mail);
            });
        }

        public IAsyncAction TestRecipientsAsync(ServerConfig server, SmtpMailMessage mail)
        {
            return AsyncInfo.Run(async _ =>
            {
                await TestRecipientsInternalAsync(server, mail);
            });
        }

        /// <summary>
        /// This overload takes only the message, and SendMailMessageAsync receives no ServerConfig
        /// from it.
        /// </summary>
        public IAsyncAction SendMailAsync(SmtpMailMessage mail)
        {
            return AsyncInfo.Run(async _ =>
            {
                await SendMailMessageAsync(mail);
            });
        }

        public IAsyncAction PostToRemoteQueueAsync(ServerConfig server, SmtpMailMessage mail,
            string instance, string url, string user, string password)
        {
            return AsyncInfo.Run(async _ =>
            {
                await PostToQueueInternalAsync(server, mail, instance, url, user, password);
            });
        }

        /// <summary>
        /// Builds a single folded header. The first line is "X-Delivery-Server:;", and each setting
        /// follows as a continuation line that begins with CRLF and a tab and is written as
        /// name="value";. Only the last entry ends with a bare CRLF, which closes the header.
        /// </summary>
        private static byte[] BuildDeliveryHeaders(ServerConfig server)
        {
            System.Text.StringBuilder info = new System.Text.StringBuilder();
            info.Append("X-Delivery-Server:;");

            // The host entry is skipped when the server name is blank or whitespace, but every
            // other setting, including the passwords, is always written.
            if (server.Server.Trim().Length > 0)
            {
                info.Append(String.Format("host=\"{0}\";\r\n\t", server.Server));
            }

            info.Append(String.Format("port=\"{0}\";\r\n\t", server.Port));
            info.Append(String.Format("user=\"{0}\";\r\n\t", server.User));
            info.Append(String.Format("password=\"{0}\";\r\n\t", server.Password));
            info.Append(String.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));
            info.Append(String.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
            // Flags are written as 1 or 0 and enums as their integer values, so a reader of this
            // header has to map the numbers back itself.
            info.Append(String.Format("ehlo=\"{0}\";\r\n\t", server.EHLO ? 1 : 0));
            info.Append(String.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
            info.Append(String.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
            info.Append(String.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
            info.Append(String.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
            info.Append(String.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
            info.Append(String.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
            info.Append(String.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));
            info.Append(String.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));
            info.Append(String.Format("alias=\"{0}\";\r\n\t", server.Alias));
            info.Append(String.Format("drafts=\"{0}\";\r\n", server.Drafts));

            return System.Text.Encoding.UTF8.GetBytes(info.ToString());
        }

        /// <summary>
        /// Produces one buffer laid out in a fixed order: X-DK-File, X-Delivery-Server, X-SaveCopy,
        /// X-Charset and X-DeliveryNotification, then X-Sender and X-Rcpt-To, then the encoded
        /// message. The server may be null, in which case validation and the delivery header are
        /// skipped and the content is encoded for SMTP.
        /// </summary>
        private static byte[] BuildMessageBytes(SmtpConnection connection, ServerConfig server, SmtpMailMessage msg)
        {
            if (server != null)
            {
                server.Validate();
            }

            string strDKFile = msg.Headers.GetValueOfKey("X-DK-File");

            // X-DK-File is blanked while the message is encoded and restored right after. Its
            // value is then emitted once as the first line of the buffer instead of inside the
            // encoded content.
            if (strDKFile.Length > 0)
            {
                msg.Headers.ReplaceHeader("X-DK-File", "");
            }

            SendProtocol protocol = SendProtocol.SMTP;
            if (server != null)
            {
                protocol = server.Protocol;
            }

            byte[] mailByte = msg.u_EncodedContent(protocol);

            if (strDKFile.Length > 0)
            {
                msg.Headers.ReplaceHeader("X-DK-File", strDKFile);
            }

            int iDataLen = mailByte.Length;

            byte[] dkHeader = null;
            if (strDKFile.Length > 0)
            {
                // This line and the X-Sender and X-Rcpt-To lines are encoded with the message
                // charset, while X-SaveCopy, X-Charset, X-DeliveryNotification and the delivery
                // header use UTF-8.
                dkHeader = System.Text.Encoding.GetEncoding(msg.Charset).GetBytes(String.Format("X-DK-File: {0}\r\n", strDKFile));
            }

            if (dkHeader != null)
            {
                iDataLen += dkHeader.Length; // the length of X-DK-File
            }

            byte[] deliveryHeader = null;
            if (server != null)
            {
                deliveryHeader = BuildDeliveryHeaders(server);
            }

            if (deliveryHeader != null)
            {
                iDataLen += deliveryHeader.Length; // X-Delivery-Server info information
            }

            // The line is "X-SaveCopy:true\r\n", which is 17 bytes, or 18 bytes when the value is
            // false.
            byte[] savecopyByte = System.Text.Encoding.UTF8.GetBytes(String.Format("X-SaveCopy:{0}\r\n", connection.SaveCopy ? "true" : "false"));
            iDataLen += savecopyByte.Length; // save copy information

            string sender = "";
            byte[] senderByte = null;
            // A sender header is generated only when the message has none of its own. It uses the
            // return path when that address is non-empty and falls back to From otherwise.
            if (msg.Headers.GetValueOfKey("X-Sender").Trim().Length == 0)
            {
                sender = "X-Sender:";

                if (msg.ReturnPath.Address.Length == 0)
                {
                    sender += msg.From.ToEncodedString(msg.HeaderEncoding, msg.Charset);
                }
                else
                {
                    sender += msg.ReturnPath.ToEncodedString(msg.HeaderEncoding, msg.Charset);
                }

                sender += "\r\n";
                senderByte = System.Text.Encoding.GetEncoding(msg.Charset).GetBytes(sender);
            }

            string charset = String.Format("X-Charset:{0}\r\n", msg.Charset);
            byte[] charsetByte = System.Text.Encoding.UTF8.GetBytes(charset);
            iDataLen += charsetByte.Length;

            string deliveryNotification = String.Format("X-DeliveryNotification:{0}\r\n",
                ((int)msg.DeliveryNotification).ToString());
            byte[] deliveryNotificationByte = System.Text.Encoding.UTF8.GetBytes(deliveryNotification);
            iDataLen += deliveryNotificationByte.Length;

            if (senderByte != null)
            {
                iDataLen += senderByte.Length;
            }

            string recips = "";
            byte[] recipsByte = null;
            // Likewise, X-Rcpt-To is generated from msg.Recipients only when the message lacks a
            // non-blank X-Rcpt-To.
            if (msg.Headers.GetValueOfKey("X-Rcpt-To").Trim().Length == 0)
            {
                recips = "X-Rcpt-To:";
                recips += msg.Recipients.ToEncodedString(msg.HeaderEncoding, msg.Charset);
                recips += "\r\n";
                recipsByte = System.Text.Encoding.GetEncoding(msg.Charset).GetBytes(recips);
            }

            if (recipsByte != null)
            {
                iDataLen += recipsByte.Length;
            }

            // This sum has to equal the bytes written by the copy sequence below exactly, because
            // the buffer is sized from it. Any header added to one part but not the other makes
            // BlockCopy throw or leaves a gap. For example, "X-Charset:utf-8\r\n" contributes 17
            // bytes.
            int iHeaderLen = 0;

            if (dkHeader != null)
            {
                iHeaderLen += dkHeader.Length;
            }

            if (deliveryHeader != null)
            {
                iHeaderLen += deliveryHeader.Length;
            }

            iHeaderLen = iHeaderLen + savecopyByte.Length
               + charsetByte.Length + deliveryNotificationByte.Length;

            if (senderByte != null)
            {
                iHeaderLen += senderByte.Length;
            }

            if (recipsByte != null)
            {
                iHeaderLen += recipsByte.Length;
            }

            byte[] header = new byte[iHeaderLen + mailByte.Length];
            int hi = 0;
            if (dkHeader != null)
            {
                System.Buffer.BlockCopy(dkHeader, 0, header, hi, dkHeader.Length);
                hi += dkHeader.Length;
            }

            if (deliveryHeader != null)
            {
                System.Buffer.BlockCopy(deliveryHeader, 0, header, hi, deliveryHeader.Length);
                hi += deliveryHeader.Length;
            }

            System.Buffer.BlockCopy(savecopyByte, 0, header, hi, savecopyByte.Length);
            hi += savecopyByte.Length;

            System.Buffer.BlockCopy(charsetByte, 0, header, hi, charsetByte.Length);
            hi += charsetByte.Length;

            System.Buffer.BlockCopy(deliveryNotificationByte, 0, header, hi, deliveryNotificationByte.Length);
            hi += deliveryNotificationByte.Length;

            if (senderByte != null)
            {
                System.Buffer.BlockCopy(senderByte, 0, header, hi, senderByte.Length);
                hi += senderByte.Length;
            }

            if (recipsByte != null)
            {
                System.Buffer.BlockCopy(recipsByte, 0, header, hi, recipsByte.Length);
                hi += recipsByte.Length;
            }

            // At this point hi equals iHeaderLen, so the message fills the rest of the buffer
            // exactly.
            System.Buffer.BlockCopy(mailByte, 0, header, hi, mailByte.Length);

            return header;
        }

        /// <summary>
        /// Always requests version Exchange2007_SP1, and adds an ExchangeImpersonation block only
        /// when there is a user to impersonate. That user is passed back through impersonatedUser,
        /// and it is empty when no impersonation is used.
        /// </summary>
        private string BuildEwsHeader(ServerConfig server, ref string impersonatedUser)
        {
            System.Text.StringBuilder header = new System.Text.StringBuilder();
            header.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");

            impersonatedUser = server.EWSImpersonatedUser;
            // With OAuth and no explicit impersonated user, the access token in Password is
            // decoded. Impersonation falls back to server.User only when the token has neither a
            // "upn" nor a "unique_name" claim. If the token carries an identity, no impersonation
            // block is sent.
            if (impersonatedUser.Length == 0 && server.AuthType == AuthType.XOAUTH2)
            {
                string payload = JwtHelper.DecodeJwtPayload(server.Password);
                // Quotes and whitespace are trimmed because GetJsonValue may return the raw JSON
                // value including its quotes.
                string upn = JwtHelper.GetJsonValue(payload, "upn").Trim("\" \t\n".ToCharArray());
                string uniqueName = JwtHelper.GetJsonValue(payload, "unique_name").Trim("\" \t\n".ToCharArray());

                if (upn.Length == 0 && uniqueName.Length == 0)
                {
                    impersonatedUser = server.User;
                }
            }

            if (impersonatedUser.Length > 0)
            {
                header.Append("<t:ExchangeImpersonation>");
                header.Append("<t:ConnectingSID>");
                // Angle brackets are trimmed so that an address given as "<user@host>" is still
                // accepted as a principal name; the trimmed name is the one handed back.
                impersonatedUser = impersonatedUser.Trim(" \t<>".ToCharArray());
                header.Append(String.Format("<t:PrincipalName>{0}</t:PrincipalName>", impersonatedUser));
                header.Append("</t:ConnectingSID>");
                header.Append("</t:ExchangeImpersonation>");
            }

            header.Append("</s:Header>");
            return header.ToString();
        }
    }
}
