/*
 * Delivers a message through an open SMTP session: MAIL FROM, one RCPT TO per recipient, then DATA
 * and the dot-stuffed message bytes, with each reply checked unless the server and session both
 * enable pipelining. SendMailMessageAsync wraps that path, putting the message's
 * delivery-notification setting on the session for the send. Two other routes skip SMTP: one posts
 * the message base64-encoded inside an XML request and reads a response code back, and the other
 * uploads it by HTTP PUT to a built URL, logging in through a form and retrying once on status
 * 440. All share currentServer, the smtpConversation transcript, lastCommand (copied into each
 * protocol exception) and the isSendingData flag.
 */
using System;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;

namespace EASendMail
{
	public sealed partial class SmtpConnection : ISmtpClient
	{
		/// <summary>
		/// Needs an open socket and a current server. Null or empty arguments are written to the
		/// transcript before a plain Exception is thrown. A null data array sends only the
		/// envelope.
		/// </summary>
		private async Task SendRawDataAsync(byte[] data, MailAddress2 sender, AddressCollection recipients)
		{
			if (socket == null)
			{
				smtpConversation.Append("No active connection!");
				throw new Exception("No active connection!");
			}
			if (currentServer == null)
			{
				smtpConversation.Append("No available SMTP connection!");
				throw new Exception("No available SMTP connection!");
			}
			if (sender == null)
			{
				smtpConversation.Append("From address is null!");
				throw new Exception("From address is null!");
			}
			if (recipients == null)
			{
				smtpConversation.Append("Recipients address is null!");
				throw new Exception("Recipients address is null!");
			}
			if (recipients.Count == 0)
			{
				smtpConversation.Append("No recipients specified!");
				throw new Exception("No recipients specified!");
			}

			// code and text keep the latest reply, so the no-accepted-recipient error below
			// reports the last RCPT TO reply.
			string code = "";
			string text = "";
			// A server-level MailFrom wins: brackets are trimmed and re-added, so "<a@b>" and
			// "a@b" both become "<a@b>". Otherwise the sender's address is used, followed by its
			// Additional text after a space when that is not empty.
			string mailFrom = currentServer.MailFrom;
			if (mailFrom == null || mailFrom.Length == 0)
			{
				mailFrom = sender.Additional.Length == 0
					? string.Format("<{0}>", sender.Address)
					: string.Format("<{0}> {1}", sender.Address, sender.Additional);
			}
			else
			{
				mailFrom = mailFrom.Trim("<>".ToCharArray());
				mailFrom = string.Format("<{0}>", mailFrom);
			}

			lastCommand = string.Format("MAIL FROM:{0}\r\n", mailFrom);
			await WriteLineAsync(lastCommand);

			SmtpReply reply;
			// With pipelining advertised and enabled, the MAIL FROM reply is not read here;
			// replies are left unread until after DATA, so no per-command check happens.
			if (!(supportsPipelining && currentServer.PIPELINING))
			{
				reply = await ReadReplyAsync();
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

			DsnNotify notify = currentServer.DeliveryNotification;
			// Sessions without DSN that opt to ignore notification errors drop NOTIFY/ORCPT
			// entirely, so a server without DSN support does not reject each recipient.
			if (!supportsDsn && currentServer.IgnoreDeliveryNotificationError)
			{
				notify = DsnNotify.None;
			}

			int accepted = 0;
			for (int index = 0; index < recipients.Count; index++)
			{
				MailAddress2 recipient = recipients[index];
				lastCommand = recipient.ToRcptToString();
				// NOTIFY and ORCPT are added only to recipients with no Additional text. Never
				// overrides the other flags. OnSuccess|OnFailure builds "SUCCESS,FAILURE,", which
				// the trim turns into "NOTIFY=SUCCESS,FAILURE". If no flag matches, the
				// ToRcptToString command is kept.
				if (recipient.Additional.Length == 0 && notify != DsnNotify.None)
				{
					string option = "";
					if ((notify & DsnNotify.Never) == DsnNotify.Never)
					{
						option = "NOTIFY=NEVER";
					}
					else
					{
						if ((notify & DsnNotify.OnSuccess) == DsnNotify.OnSuccess)
						{
							option = "SUCCESS,";
						}
						if ((notify & DsnNotify.OnFailure) == DsnNotify.OnFailure)
						{
							option += "FAILURE,";
						}
						if ((notify & DsnNotify.Delay) == DsnNotify.Delay)
						{
							option += "DELAY,";
						}
						option = option.TrimEnd(", ".ToCharArray());
						if (option.Length > 0)
						{
							option = "NOTIFY=" + option;
						}
					}
					if (option.Length > 0)
					{
						lastCommand = string.Format("RCPT TO:<{0}> {1} ORCPT=rfc822;{2}\r\n", recipient.Address, option, recipient.Address);
					}
				}

				await WriteLineAsync(lastCommand);
				// Under pipelining no reply is read per recipient, so failures are not recorded
				// here and accepted stays zero.
				if (supportsPipelining && currentServer.PIPELINING)
				{
					continue;
				}

				reply = await ReadReplyAsync();
				code = reply.Code;
				text = reply.Text;
				if (code[0] != '2')
				{
					MailAddress2 failed = recipient.Copy();
					SmtpProtocolException error = new SmtpProtocolException(code, text);
					error.Conversation = smtpConversation.ToString();
					error.Session = currentServer.Copy();
					error.FailedCommand = lastCommand;
					failed.Tag = error;
					// The copy carrying the exception in Tag is recorded.
					recipientsFailed.Add(failed);

					// The event is raised only for a failing recipient that is not the last one.
					// Its handler starts with SendNext set to rcptToErrorContinue and may change
					// it, and false aborts. For the last recipient, or with no handler,
					// rcptToErrorContinue alone decides. With three recipients, a failure at index
					// 2 never raises the event.
					if (RcptToError != null && index < recipients.Count - 1)
					{
						SendResult result = new SendResult();
						result.put_Error(text);
						result.put_Rcpt(recipient.Address);
						result.put_SendNext(rcptToErrorContinue);
						RcptToError.Invoke(this, result);
						if (!result.get_SendNext())
						{
							throw error;
						}
					}
					else if (!rcptToErrorContinue)
					{
						throw error;
					}
				}
				else
				{
					accepted++;
				}
			}

			if (!supportsPipelining || !currentServer.PIPELINING)
			{
				// A send in which every recipient was refused stops here; one accepted recipient
				// is enough to go on to DATA.
				if (accepted == 0)
				{
					throw new SmtpProtocolException(code, text)
					{
						Conversation = smtpConversation.ToString(),
						Session = currentServer.Copy(),
						FailedCommand = lastCommand
					};
				}
			}

			if (data == null)
			{
				return;
			}

			lastCommand = "DATA\r\n";
			await WriteLineAsync(lastCommand);
			if (supportsPipelining && currentServer.PIPELINING)
			{
				// The replies deferred since MAIL FROM are processed here, after DATA has been
				// sent.
				await ReadPipelinedRepliesAsync(recipients, sender);
			}
			else
			{
				reply = await ReadReplyAsync();
				code = reply.Code;
				text = reply.Text;
				// Both 3xx and 2xx replies count as acceptance.
				if (code[0] != '3' && code[0] != '2')
				{
					throw new SmtpProtocolException(code, text)
					{
						Conversation = smtpConversation.ToString(),
						Session = currentServer.Copy(),
						FailedCommand = lastCommand
					};
				}
			}

			// A "." that begins a line (the first byte, or one after CRLF) is doubled, so that the
			// receiver, which removes it again, does not take the line as the end of the data.
			ByteStringBuilder stuffed = new ByteStringBuilder(data.Length);
			for (int i = 0; i < data.Length; i++)
			{
				// Byte 46 is '.', and 13 and 10 are CR and LF. For "a\r\n.b", index 3 is '.' with
				// CR and LF just before it, so "a\r\n..b" is written.
				if (data[i] == 46 && (i == 0 || (i > 1 && data[i - 2] == 13 && data[i - 1] == 10)))
				{
					stuffed.WriteByte(46);
				}
				stuffed.WriteByte(data[i]);
			}
			data = stuffed.ToArray();

			// isSendingData is set around the data write and cleared after it; an exception from the
			// write leaves it set.
			isSendingData = true;
			bytesSent = 0;
			// bytesTotal is set to the full payload length before writing, with bytesSent reset
			// to zero.
			bytesTotal = data.Length;
			// The transcript and log get only a length placeholder, never the message bytes.
			lastCommand = string.Format("[Data Stream: {0}]\r\n", data.Length);
			smtpConversation.Append(lastCommand);
			await AppendLogFileAsync(lastCommand);
			await WriteBytesAsync(data);
			isSendingData = false;

			reply = await ReadReplyAsync();
			code = reply.Code;
			text = reply.Text;
			// The reply after the data stream must also start with '2' or '3', or the send fails
			// with the placeholder as the failed command.
			if (code[0] != '3' && code[0] != '2')
			{
				throw new SmtpProtocolException(code, text)
				{
					Conversation = smtpConversation.ToString(),
					Session = currentServer.Copy(),
					FailedCommand = lastCommand
				};
			}
		}

		/// <summary>
		/// The envelope sender is ReturnPath unless its address is empty, in which case From is
		/// used. The session's own notification setting is written back after a successful send. On
		/// any exception its message goes into lastError and the exception is rethrown.
		/// </summary>
		private async Task SendMailMessageAsync(SmtpMailMessage message)
		{
			try
			{
				DsnNotify savedNotification = DsnNotify.None;
				if (currentServer != null)
				{
					savedNotification = currentServer.DeliveryNotification;
					currentServer.DeliveryNotification = message.DeliveryNotification;
				}

				await SendRawDataAsync(message.EncodedContent, message.ReturnPath.Address.Length == 0 ? message.From : message.ReturnPath, message.Recipients);

				if (currentServer != null)
				{
					currentServer.DeliveryNotification = savedNotification;
				}
			}
			catch (Exception ex)
			{
				lastError = ex.Message;
				throw;
			}
		}

		/// <summary>
		/// Builds the message bytes, base64-encodes them with line breaks, and wraps them in an
		/// EARequestBody/QueueRequest document with an optional Instance element. The request is
		/// posted using AuthLogin, and the XML reply's QueueResponse/ResponseCode decides success.
		/// </summary>
		private async Task PostToQueueInternalAsync(ServerConfig server, SmtpMailMessage message, string instanceName, string serverUrl, string userName, string password)
		{
			StringBuilder request = new StringBuilder();
			byte[] data = BuildMessageBytes(this, server, message);
			request.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			request.Append("<EARequestBody><QueueRequest>");
			if (instanceName != null)
			{
				request.Append(string.Format("<Instance>{0}</Instance>", instanceName));
			}
			request.Append("<PostData>");
			byte[] encoded = Base64Helper.EncodeBase64(data, Base64Helper.LineLength, Base64Helper.LineBreak);
			// Base64 output is plain ASCII, so decoding it as UTF-8 leaves the text unchanged.
			request.Append(Encoding.UTF8.GetString(encoded, 0, encoded.Length));
			request.Append("</PostData>");
			request.Append("</QueueRequest></EARequestBody>");
			data = Encoding.UTF8.GetBytes(request.ToString());

			isSendingData = true;
			string response = await PostSoapRequestAsync(serverUrl, AuthType.AuthLogin, password, userName, "", data);
			isSendingData = false;

			XmlDocument document = new XmlDocument();
			document.LoadXml(response);
			XmlElement root = document.DocumentElement;
			IXmlNode node = root.SelectSingleNode("QueueResponse/ResponseCode");
			if (node == null)
			{
				throw new Exception("500 server internal error!");
			}

			string responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
			// The comparison ignores case and covers at most the length of "NoError". A trimmed
			// code of "noerror" passes, while a shorter or different code throws with
			// ResponseMessage, or "Server Error" when that element is absent.
			if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				node = root.SelectSingleNode("QueueResponse/ResponseMessage");
				string responseMessage = "Server Error";
				if (node != null)
				{
					responseMessage = node.InnerText;
				}
				throw new SmtpProtocolException(responseCode, responseMessage);
			}
		}

		private async Task UploadMessageAsync(ServerConfig server, byte[] data)
		{
			cookies = null;
			currentServer = server.Copy();
			string user = currentServer.Alias;
			if (user.Length == 0)
			{
				user = currentServer.User;
			}
			int pos = user.IndexOf("\\");
			if (pos != -1)
			{
				user = user.Substring(pos + 1);
			}

			// The counter passed to the id generator wraps to 0 once it passes 90. The name drops
			// the id's first character and is then cut one character before the last '@', or loses
			// its final character when there is no '@'.
			string fileName = Base64Helper.NewMessageId("", default(QuoteStyle), DateTime.Now.Ticks, messageIdIndex++);
			if (messageIdIndex > 90)
			{
				messageIdIndex = 0;
			}
			fileName = fileName.Substring(1);
			pos = fileName.LastIndexOf('@');
			if (pos != -1)
			{
				fileName = fileName.Substring(0, pos - 1);
			}
			else
			{
				fileName = fileName.Substring(0, fileName.Length - 1);
			}

			// A server value with no '/' is expanded to server/exchange/user/folder/name.eml, with
			// folder defaulting to "drafts". A missing scheme becomes http when ConnectType is 0
			// and https otherwise.
			string url = currentServer.Server;
			string folder = server.Drafts;
			if (folder.Length == 0)
			{
				folder = "drafts";
			}
			if (url.IndexOf("/") == -1)
			{
				url = string.Concat(new string[] { url, "/exchange/", user, "/", folder, "/", fileName, ".eml" });
			}
			if (string.Compare(url, 0, "http", 0, "http".Length) != 0)
			{
				if (currentServer.ConnectType == 0)
				{
					url = "http://" + url;
				}
				else
				{
					url = "https://" + url;
				}
			}

			string submissionUrl = url;
			pos = url.IndexOf("/" + user + "/");
			if (pos != -1)
			{
				submissionUrl = url.Substring(0, pos + user.Length + 2);
				submissionUrl += "##DavMailSubmissionURI##/";
			}

			// Clears the transcript, lastCommand and failed-recipient list so they describe this
			// upload only.
			smtpConversation.Remove(0, smtpConversation.Length);
			lastCommand = "";
			recipientsFailed.Clear();
			smtpConversation.Append("Resolving server ...\r\n");
			smtpConversation.Append(currentServer.ToConversationString());
			smtpConversation.Append("\r\n");
			await AppendLogFileAsync(smtpConversation.ToString());

			smtpConversation.Append("Prepare PUT DATA\r\n");
			await AppendLogFileAsync("Prepare PUT DATA\r\n");

			smtpConversation.Append(url);
			smtpConversation.Append("\r\n");
			await AppendLogFileAsync(url);
			await AppendLogFileAsync("\r\n");

			EventHandler<StatusEventArgs> statusHandler = Disconnecting;
			try
			{
				await PutAndSubmitAsync(url, currentServer.User, currentServer.Password, data, submissionUrl);
				if (statusHandler != null)
				{
					StatusEventArgs args = new StatusEventArgs();
					args.Status = "Disconnecting ...";
					statusHandler.Invoke(this, args);
				}
				return;
			}
			catch (WebException ex)
			{
				// Only an HTTP 440 response leads to the form-login retry; a missing response or
				// any other status is rethrown.
				HttpWebResponse response = (HttpWebResponse)ex.Response;
				if (response == null)
				{
					throw;
				}
				if ((int)response.StatusCode != 440)
				{
					throw;
				}
			}

			// The retry runs once, and any failure from it propagates to the caller.
			await FormLoginAsync(server, url);
			await PutAndSubmitAsync(url, currentServer.User, currentServer.Password, data, submissionUrl);
			if (statusHandler != null)
			{
				StatusEventArgs args = new StatusEventArgs();
				args.Status = "Disconnecting ...";
				statusHandler.Invoke(this, args);
			}
		}
	}
}
