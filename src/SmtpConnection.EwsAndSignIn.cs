/*
 * Sends a message either as an Exchange Web Services SOAP CreateItem request or over an SMTP
 * session that is greeted, checked for capabilities and signed in. SendEwsMessageAsync completes
 * the server URL, resets the per-send log state, wraps the base64 MIME data in a SOAP envelope,
 * posts it through PostSoapRequestAsync and turns any response code other than NoError into an
 * SmtpProtocolException. OpenSessionAsync sends EHLO or HELO, sets the STARTTLS, PIPELINING and
 * DSN flags from the uppercased reply, then hands that text to SignInAsync, which picks and runs
 * an authentication mechanism. CancellationClosure stores a token on its owning connection and
 * then starts HandshakeAsync.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace EASendMail
{
    public sealed partial class SmtpConnection : ISmtpClient
    {
        private async Task SendEwsMessageAsync(
                    ServerConfig server,
                    byte[] mimeData)
        {
            // currentServer holds the result of server.Copy(); the URL and the log text are built
            // from it, and it supplies the user and password for the POST.
            currentServer = server.Copy();
            string url = currentServer.Server;
            // A value with no slash is taken as a bare host and gets the service path, so "exch"
            // becomes "exch/ews/exchange.asmx"; a value with any slash is left as it is.
            if (url.IndexOf("/") == -1)
            {
                url += "/ews/exchange.asmx";
            }
            if (String.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (currentServer.ConnectType == ConnectionType.ConnectNormal)
                {
                    url = String.Concat("http://", url);
                }
                else
                {
                    url = String.Concat("https://", url);
                }
            }
            // Conversation log, last command and failed recipients are per-send state and are
            // reset before anything new is logged.
            smtpConversation.Remove(0, smtpConversation.Length);
            lastCommand = "";
            recipientsFailed.Clear();
            smtpConversation.Append("Resolving server ...\r\n");
            smtpConversation.Append(currentServer.ToConversationString());
            smtpConversation.Append("\r\n");
            await AppendLogFileAsync(smtpConversation.ToString());

            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">\r\n";
            string senderMailbox = "";
            // BuildEwsHeader returns the SOAP header text and may fill senderMailbox through ref;
            // that value later picks the sent-items mailbox and is passed to PostSoapRequestAsync.
            envelope += BuildEwsHeader(server, ref senderMailbox);
            envelope += "<s:Body>\r\n";
            // saveCopy chooses SendAndSaveCopy with a sent-items folder target, or SendOnly with
            // no folder element at all.
            if (saveCopy)
            {
                envelope += "<CreateItem MessageDisposition=\"SendAndSaveCopy\" " +
                    "xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >\r\n" +
                    "<SavedItemFolderId>\r\n<t:DistinguishedFolderId Id=\"sentitems\" >\r\n";
                // The Mailbox element is written only when the header step produced a non-empty
                // address.
                if (senderMailbox.Length > 0)
                {
                    envelope += String.Format(
                        "<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>",
                        senderMailbox);
                }
                envelope += "</t:DistinguishedFolderId></SavedItemFolderId>\r\n";
            }
            else
            {
                envelope += "<CreateItem MessageDisposition=\"SendOnly\" " +
                    "xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >\r\n";
            }
            envelope += "<Items>\r\n<t:Message>\r\n" +
                "<t:MimeContent CharacterSet=\"utf-8\" >\r\n";
            // The whole MIME message goes into MimeContent as base64, so the posted body grows by
            // about a third over mimeData.
            envelope += System.Convert.ToBase64String(mimeData);
            envelope += "</t:MimeContent>\r\n</t:Message>\r\n</Items>\r\n" +
                "</CreateItem>\r\n</s:Body>\r\n</s:Envelope>\r\n";
            // A separate envelope is built only for the log: it has no header and no mailbox, and
            // the MIME content is replaced by the byte count, so the log never holds the message
            // body.
            string logEnvelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">\r\n" +
                "<s:Body>\r\n" +
                "<CreateItem MessageDisposition=\"SendAndSaveCopy\" " +
                "xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >\r\n" +
                "<SavedItemFolderId>\r\n<t:DistinguishedFolderId Id=\"sentitems\" />\r\n</SavedItemFolderId>\r\n" +
                "<Items>\r\n<t:Message>\r\n";
            logEnvelope += String.Format("[data steam] {0}\r\n", mimeData.Length);
            logEnvelope += "</t:Message>\r\n</Items>\r\n" +
                "</CreateItem>\r\n</s:Body>\r\n</s:Envelope>\r\n";
            // The posted bytes are the UTF-8 encoding of the full envelope, not of logEnvelope.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(envelope);

            // The text goes to the in-memory conversation in one step and to the log file in two
            // calls.
            smtpConversation.Append("Prepare PostData\r\n");
            smtpConversation.Append(logEnvelope);
            await AppendLogFileAsync("Prepare PostData\r\n");

            await AppendLogFileAsync(logEnvelope);

            string response = await PostSoapRequestAsync(url, server.AuthType, currentServer.Password, currentServer.User, senderMailbox, bytes);

            // Copying the event to a local before the null check keeps a handler removed on
            // another thread from being invoked through a null reference.
            EventHandler<StatusEventArgs> handler = Disconnecting;
            if (handler != null)
            {
                handler(this, new StatusEventArgs { Status = "Disconnecting ..." });
            }
            // LoadXml throws if the response body is not well-formed XML, so a non-XML reply
            // surfaces as that parse exception rather than as an SmtpProtocolException.
            XmlDocument document = new XmlDocument();
            document.LoadXml(response);

            // These prefixes must match the ones used in the XPath queries below; a missing prefix
            // makes SelectSingleNodeNS fail.
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            XmlElement root = document.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS("s:Body/m:CreateItemResponse" +
                                                 "/m:ResponseMessages/m:CreateItemResponseMessage" +
                                                 "/m:ResponseCode", namespaces);
            // If the response has no ResponseCode element, the send counts as successful.
            string responseCode = "NoError";
            if (node != null)
            {
                // Surrounding CR, LF, spaces and tabs are stripped before the code is compared.
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            // The comparison covers the first seven characters and ignores case, so "noerror" is
            // also treated as success.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS("s:Body/m:CreateItemResponse" +
                                            "/m:ResponseMessages/m:CreateItemResponseMessage" +
                                            "/m:MessageText", namespaces);
                // Used when the failure response carries no MessageText element.
                string messageText = "Server Error";
                if (node != null)
                {
                    messageText = node.InnerText;
                }
                throw new SmtpProtocolException(responseCode, messageText);
            }
        }

        private async Task<string> OpenSessionAsync(
                    ServerConfig server,
                    bool authenticate)
        {
            // Cleared first so that if the greeting fails and throws, the connection is not left
            // claiming pipelining support.
            supportsPipelining = false;
            // && binds tighter than ||, so EHLO is sent when EHLO is forced, when both user and
            // password are non-empty, or when any delivery notification is requested; otherwise
            // HELO.
            if (server.EHLO || server.User.Length > 0 && server.Password.Length > 0 || server.DeliveryNotification != DsnNotify.None)
            {
                await WriteLineAsync(String.Format("EHLO {0}\r\n", server.HeloDomain));
            }
            else
            {
                await WriteLineAsync(String.Format("HELO {0}\r\n", server.HeloDomain));
            }

            string code = "";
            string text = "";
            SmtpReply reply = await ReadReplyAsync();
            code = reply.Code;
            text = reply.Text;
            // Only the first character of the code is checked: "250" passes, while "501" throws
            // with the conversation so far, a copy of the session and the last command attached.
            if (code[0] != '2')
            {
                SmtpProtocolException ex = new SmtpProtocolException(code, text);
                ex.Conversation = smtpConversation.ToString();
                ex.Session = currentServer.Copy();
                ex.FailedCommand = lastCommand;
                throw ex;
            }

            // Uppercasing makes every capability match below case-insensitive; this same text is
            // returned and given to SignInAsync.
            string capabilities = text.ToUpper();

            // supportsStartTls records whether STARTTLS was advertised.
            if (capabilities.IndexOf("STARTTLS") != -1)
            {
                supportsStartTls = true;
            }
            else
            {
                supportsStartTls = false;
            }

            // supportsPipelining records whether PIPELINING was advertised. It overwrites the false set at
            // the top of this method.
            if (capabilities.IndexOf("PIPELINING") != -1)
            {
                supportsPipelining = true;
            }
            else
            {
                supportsPipelining = false;
            }

            // supportsDsn records whether DSN appeared followed by a line break.
            if (capabilities.IndexOf("DSN\r\n") != -1)
            {
                supportsDsn = true;
            }
            else
            {
                supportsDsn = false;
                // Without DSN support, a requested notification stops the session unless
                // IgnoreDeliveryNotificationError is set, in which case the flag stays false and
                // the session continues.
                if (server.DeliveryNotification != DsnNotify.None && !server.IgnoreDeliveryNotificationError)
                {
                    SmtpProtocolException ex = new SmtpProtocolException("500", "No supported DSN marshal found - Server does not support DeliveryNotification!");
                    ex.Conversation = this.smtpConversation.ToString();
                    ex.Session = this.currentServer.Copy();
                    ex.FailedCommand = lastCommand;
                    throw ex;
                }
            }
            // SignInAsync returns the capabilities unchanged, so its result is not needed here.
            await SignInAsync(server, authenticate, capabilities);
            return capabilities;
        }

        private async Task<string> SignInAsync(
                    ServerConfig server,
                    bool authenticate,
                    string capabilities)
        {
            // Nothing happens unless authenticate is true and both user and password are
            // non-empty; the capabilities are returned either way.
            if (authenticate)
            {
                if (server.User.Length > 0 && server.Password.Length > 0)
                {
                    string authLine = capabilities;
                    int pos = authLine.IndexOf("AUTH ");
                    AuthType authType = server.AuthType;
                    // With no "AUTH " entry, automatic selection fails at once, while an explicit
                    // type goes on with authLine still holding the whole reply text.
                    if (pos == -1)
                    {
                        if (authType == AuthType.AuthAuto) //AUTO
                        {
                            SmtpProtocolException ex = new SmtpProtocolException("500", "No supported authentication marshal found!");
                            ex.Conversation = smtpConversation.ToString();
                            ex.Session = currentServer.Copy();
                            ex.FailedCommand = lastCommand;
                            throw ex;
                        }
                    }
                    else
                    {
                        // authLine is cut down to the AUTH entry up to the next line feed, e.g.
                        // "...\r\nAUTH PLAIN LOGIN\r\n250 OK" becomes "AUTH PLAIN LOGIN\r".
                        authLine = authLine.Substring(pos);
                        pos = authLine.IndexOf('\n');
                        if (pos != -1)
                        {
                            authLine = authLine.Substring(0, pos);
                        }
                    }
                    // Automatic choice follows this fixed order rather than the server's order, so
                    // "AUTH PLAIN LOGIN" selects LOGIN and "AUTH PLAIN XOAUTH2" selects PLAIN.
                    if (authType == AuthType.AuthAuto)
                    {
                        if (authLine.IndexOf("LOGIN") != -1)
                        {
                            authType = AuthType.AuthLogin;
                        }
                        else if (authLine.IndexOf("CRAM-MD5") != -1)
                        {
                            authType = AuthType.AuthCRAM5;
                        }
                        else if (authLine.IndexOf("NTLM") != -1)
                        {
                            authType = AuthType.AuthNTLM;
                        }
                        else if (authLine.IndexOf("PLAIN") != -1)
                        {
                            authType = AuthType.AuthPlain;
                        }
                        else if (authLine.IndexOf("MSN") != -1)
                        {
                            authType = AuthType.AuthMSN;
                        }
                        else if (authLine.IndexOf("XOAUTH2") != -1)
                        {
                            authType = AuthType.XOAUTH2;
                        }
                        else
                        {
                            throw new SmtpProtocolException("500", "No supported authentication marshal found!");
                        }
                    }

                    string user = server.User;
                    string password = server.Password;
                    // NTLM and MSN always throw here; a type that matches no case runs no exchange
                    // yet still reaches the Authorized event.
                    switch (authType)
                    {
                        case AuthType.AuthLogin:
                            await AuthLoginAsync(user, password);
                            break;
                        case AuthType.AuthCRAM5:
                            await AuthCramMd5Async(user, password, null);
                            break;
                        case AuthType.AuthPlain:
                            await AuthPlainAsync(user, password, null, null);
                            break;
                        case AuthType.AuthNTLM:
                            throw new SmtpProtocolException("500", "No supported authentication marshal found - NTLM!");
                        case AuthType.AuthMSN:
                            throw new SmtpProtocolException("500", "No supported authentication marshal found - MSN!");
                        case AuthType.XOAUTH2:
                            await AuthXOAuth2Async(user, password);
                            break;
                    }

                    // Raised only after the chosen mechanism's method returns without throwing.
                    EventHandler<StatusEventArgs> handler = Authorized;
                    if (handler != null)
                    {
                        handler(this, new StatusEventArgs { Status = "Authorized" });
                    }
                }
            }
            return capabilities;
        }
        
        /// <summary>
        /// Both fields must be set before ConnectAsync is called, because it reads them without
        /// null checks.
        /// </summary>
        private sealed class CancellationClosure {
            public SmtpConnection Owner;
            public ServerConfig Settings;
            internal Task ConnectAsync(CancellationToken token) {
                // The token is stored on the connection before the handshake starts, so it is
                // already in place for everything HandshakeAsync does.
                Owner.cancelToken = token;
                return Owner.HandshakeAsync(this.Settings);
            }
        }
    }
}
