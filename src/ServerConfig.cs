using System;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// mail server configuration in string format
	/// </summary>
	public sealed class ServerConfig : ISmtpServer
	{
		private string server;
		private string ewsImpersonatedUser;
		private int port;
		private bool ehlo;
		private string user;
		private string drafts;
		private string password;
		private string alias;
		private string heloDomain;
		private string mailFrom;
		private short mxPreference;
		private bool pipelining;
		private ConnectionType connectType;
		private AuthType authType;
		private ProxyType proxyProtocol;
		private SendProtocol protocol;
		private bool ignoreDeliveryNotificationError;
		private string socksProxyServer;
		private int socksProxyPort;
		private string socksProxyUser;
		private string socksProxyPassword;
		private DsnNotify deliveryNotification;
		public ServerConfig(string serverAndPort)
		{
			this.server = "";
			this.ewsImpersonatedUser = "";
			this.port = 25;
			this.user = "";
			this.drafts = "drafts";
			this.password = "";
			this.alias = "";
			// The HELO domain default comes from a helper rather than a literal, so both
			// constructors must keep calling it to stay in step.
			this.heloDomain = EASendMail.Base64Helper.LocalHostName();
			this.mailFrom = "";
			this.proxyProtocol = ProxyType.Socks5;
			this.socksProxyServer = "";
			this.socksProxyPort = 1080;
			this.socksProxyUser = "";
			this.socksProxyPassword = "";
			// Splits at the last space, so "smtp.example.com 587" gives Server "smtp.example.com"
			// and Port 587. A string with no space is taken whole as the server and keeps port 25.
			int spaceIndex = serverAndPort.LastIndexOf(" ");
			if (spaceIndex != -1)
			{
				Server = serverAndPort.Substring(0, spaceIndex).Trim();
				try
				{
					// A port part that does not parse leaves the default 25 in place instead of
					// failing construction; a parsed 0 also becomes 25 through the Port setter.
					Port = int.Parse(serverAndPort.Substring(spaceIndex + 1).Trim());
				}
				catch (Exception)
				{
				}
			}
			else
			{
				Server = serverAndPort;
			}
		}

		/// <summary>
		/// mail server configuration from server address and port
		/// </summary>
		public ServerConfig(string server, int port)
		{
			this.server = "";
			this.ewsImpersonatedUser = "";
			this.port = 25;
			this.user = "";
			this.drafts = "drafts";
			this.password = "";
			this.alias = "";
			this.heloDomain = EASendMail.Base64Helper.LocalHostName();
			this.mailFrom = "";
			this.proxyProtocol = ProxyType.Socks5;
			this.socksProxyServer = "";
			this.socksProxyPort = 1080;
			this.socksProxyUser = "";
			this.socksProxyPassword = "";
			// Goes through the setter so a null server becomes an empty string, but the port is
			// written to the field directly, so a 0 here stays 0 rather than becoming 25.
			this.Server = server;
			this.port = port;
		}

		/// <summary>
		/// static function to create a server from server address and port in string format
		/// </summary>
		/// <param name="s"></param>
		/// <returns>new SMTP server instance</returns>
		public static ServerConfig FromString(string s)
		{
			return new ServerConfig(s);
		}

		/// <summary>
		///  Socks proxy server address, if you don't use socks proxy, don't set this value.
		/// </summary>
		public string SocksProxyServer
		{
			get
			{
				return this.socksProxyServer;
			}
			set
			{
				this.socksProxyServer = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///  Socks Proxy authentication user if proxyserver requires.
		/// </summary>
		public string SocksProxyUser
		{
			get
			{
				return this.socksProxyUser;
			}
			set
			{
				this.socksProxyUser = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///  Socks Proxy authentication password if proxyserver requires.
		/// </summary>
		public string SocksProxyPassword
		{
			get
			{
				return this.socksProxyPassword;
			}
			set
			{
				this.socksProxyPassword = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///  Socks Proxy Version
		/// </summary>
		public ProxyType ProxyProtocol
		{
			get
			{
				return this.proxyProtocol;
			}
			set
			{
				this.proxyProtocol = value;
			}
		}

		/// <summary>
		///  Socks proxy server port, default 1080
		/// </summary>
		public int SocksProxyPort
		{
			get
			{
				return this.socksProxyPort;
			}
			set
			{
				this.socksProxyPort = value;
			}
		}

		/// <summary>
		/// mail server DNS name or IP address
		/// </summary>
		public string Server
		{
			get
			{
				return this.server;
			}
			set
			{
				this.server = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///  True if you want to enable PIPELINING protocol.
		///  </summary>
		public bool PIPELINING
		{
			get
			{
				return this.pipelining;
			}
			set
			{
				this.pipelining = value;
			}
		}

		/// <summary>
		/// the preference order when server has multiple mail exchange servers
		/// </summary>
		public short MXPreference
		{
			get
			{
				return this.mxPreference;
			}
			set
			{
				this.mxPreference = value;
			}
		}

		/// <summary>
		///  SMTP server port, default is 25
		/// </summary>
		public int Port
		{
			get
			{
				return this.port;
			}
			set
			{
				// Zero is treated as "not set" and mapped to the SMTP default 25; negative or
				// out-of-range values are stored as given.
				this.port = ((value == 0) ? 25 : value);
			}
		}

		/// <summary>
		/// SMTP Connection security mode
		/// </summary>
		public ConnectionType ConnectType
		{
			get
			{
				return this.connectType;
			}
			set
			{
				this.connectType = value;
			}
		}

		/// <summary>
		/// Delivery/Read receipt request type
		/// </summary>
		public DsnNotify DeliveryNotification
		{
			get
			{
				return this.deliveryNotification;
			}
			set
			{
				this.deliveryNotification = value;
			}
		}

		/// <summary>
		/// True if ignore error when server doesn't support delivery/read receipt request
		/// </summary>
		public bool IgnoreDeliveryNotificationError
		{
			get
			{
				return this.ignoreDeliveryNotificationError;
			}
			set
			{
				this.ignoreDeliveryNotificationError = value;
			}
		}

		/// <summary>
		/// Authentication type when connect to server
		/// </summary>
		public AuthType AuthType
		{
			get
			{
				return this.authType;
			}
			set
			{
				this.authType = value;
			}
		}

		/// <summary>
		/// 	True if using ESMTP extended command
		///   If it is true, EHLO command will be sent before of HELO command.
		/// </summary>
		public bool EHLO
		{
			get
			{
				return this.ehlo;
			}
			set
			{
				this.ehlo = value;
			}
		}

		/// <summary>
		/// POP3/SMTP authentication account
		///   It is required if POP3/SMTP authentication is enabled in your server.
		/// </summary>
		public string User
		{
			get
			{
				return this.user;
			}
			set
			{
				this.user = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		/// Gets or Sets ImpersonatedUser for EWS service principal name (SPN) of the target server.
		/// Account format: user@example.com, or just example\DomainAdmins
		/// </summary>
		public string EWSImpersonatedUser
		{
			get
			{
				return this.ewsImpersonatedUser;
			}
			set
			{
				// Unlike the other string setters this one stores null as is, so callers reading
				// it should not assume a non-null value.
				this.ewsImpersonatedUser = value;
			}
		}

		/// <summary>
		/// The mail account alias used to delivery mail
		/// </summary>
		public string Alias
		{
			get
			{
				return this.alias;
			}
			set
			{
				this.alias = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		/// Folder name where draft mail store.
		/// The default value is 'drafts'
		/// </summary>
		public string Drafts
		{
			get
			{
				return this.drafts;
			}
			set
			{
				this.drafts = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		/// 	POP3/SMTP authentication password
		///   It is required if POP3/SMTP authentication is enabled in your server.
		/// </summary>
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///  Used for SMTP HELO or ESMTP EHLO command
		///   It is optional, the false value wouldn't affect email delivery.
		/// </summary>
		public string HeloDomain
		{
			get
			{
				return this.heloDomain;
			}
			set
			{
				this.heloDomain = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		///   Used for SMTP MAIL command
		///   It is optional, but usually the value different with subject "From" or "Sender"
		///   Reply mail was send to "From" or "Reply-To" instead of "MailFrom"
		/// </summary>
		public string MailFrom
		{
			get
			{
				return this.mailFrom;
			}
			set
			{
				this.mailFrom = ((value == null) ? "" : value);
			}
		}

		/// <summary>
		/// Copy all configurations from SmtpServer
		/// </summary>
		/// <returns>cloned SMTP server instance</returns>
		public ServerConfig Copy()
		{
			// Passing only the server name through the single-string constructor means a name
			// containing a space would be split again; the port is then overwritten from this
			// instance on the next line.
			ServerConfig serverConfig = new ServerConfig(this.Server);
			serverConfig.User = this.User;
			serverConfig.Port = this.Port;
			serverConfig.Password = this.Password;
			serverConfig.MailFrom = this.MailFrom;
			serverConfig.ConnectType = this.ConnectType;
			serverConfig.AuthType = this.AuthType;
			serverConfig.EHLO = this.EHLO;
			serverConfig.MXPreference = this.MXPreference;
			serverConfig.HeloDomain = this.HeloDomain;
			serverConfig.SocksProxyServer = this.SocksProxyServer;
			serverConfig.SocksProxyPort = this.SocksProxyPort;
			serverConfig.SocksProxyUser = this.SocksProxyUser;
			serverConfig.SocksProxyPassword = this.SocksProxyPassword;
			serverConfig.ProxyProtocol = this.ProxyProtocol;
			serverConfig.DeliveryNotification = this.DeliveryNotification;
			serverConfig.Protocol = this.Protocol;
			serverConfig.Alias = this.Alias;
			serverConfig.Drafts = this.Drafts;
			serverConfig.PIPELINING = this.PIPELINING;
			serverConfig.IgnoreDeliveryNotificationError = this.IgnoreDeliveryNotificationError;
			serverConfig.EWSImpersonatedUser = this.EWSImpersonatedUser;
			return serverConfig;
		}

		public SendProtocol Protocol
		{
			get
			{
				return this.protocol;
			}
			set
			{
				this.protocol = value;
			}
		}

		/// <summary>
		/// Builds one "Name: value" line per setting, each ending in CRLF, for use in a session
		/// transcript. EWS user, delivery notification, MX preference and the ignore flag are not
		/// included.
		/// </summary>
		public string ToConversationString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(string.Format("Server: {0}\r\n", Server));
			stringBuilder.Append(string.Format("Port: {0}\r\n", Port));
			stringBuilder.Append(string.Format("ConnectType: {0}\r\n", ConnectType));
			stringBuilder.Append(string.Format("Protocol: {0}\r\n", Protocol));
			stringBuilder.Append(string.Format("AuthType: {0}\r\n", AuthType));
			stringBuilder.Append(string.Format("User: {0}\r\n", User));
			stringBuilder.Append(string.Format("Alias: {0}\r\n", Alias));
			stringBuilder.Append(string.Format("Drafts: {0}\r\n", Drafts));
			// Only the presence of a password is shown, as six asterisks, so this text can be
			// written to logs without the secret.
			stringBuilder.Append(string.Format("Password: {0}\r\n", (Password.Length > 0) ? "******" : ""));
			stringBuilder.Append(string.Format("EHLO: {0}\r\n", EHLO));
			stringBuilder.Append(string.Format("PIPELINING: {0}\r\n", PIPELINING));
			stringBuilder.Append(string.Format("HeloDomain: {0}\r\n", HeloDomain));
			stringBuilder.Append(string.Format("MailFrom: {0}\r\n", MailFrom));
			stringBuilder.Append(string.Format("SocksProxyServer: {0}\r\n", SocksProxyServer));
			stringBuilder.Append(string.Format("SocksProxyPort: {0}\r\n", SocksProxyPort));
			stringBuilder.Append(string.Format("SocksProxyUser: {0}\r\n", SocksProxyUser));
			// The proxy password is masked the same way as the login password.
			stringBuilder.Append(string.Format("SocksProxyPassword: {0}\r\n", (SocksProxyPassword.Length > 0) ? "******" : ""));
			stringBuilder.Append(string.Format("ProxyProtocol: {0}\r\n", ProxyProtocol));
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Checks only the WebDav, EWS and Gmail API protocols, each needing a server, user and
		/// password; any other protocol passes without checks. The string setters map null to
		/// empty, so Length is safe on these properties.
		/// </summary>
		public void Validate()
		{
			if (this.protocol == SendProtocol.ExchangeWebDav)
			{
				if (Server.Length == 0)
				{
					throw new Exception("Server Address for Exchange WebDav is required!");
				}
				// Either one empty is enough to fail; both are required together.
				if (User.Length == 0 || Password.Length == 0)
				{
					throw new Exception("User and Password for Exchange WebDav is required!");
				}
			}
			else if (Protocol == SendProtocol.ExchangeEWS)
			{
				if (Server.Length == 0)
				{
					throw new Exception("Server Address for Exchange Web Service is required!");
				}
				if (User.Length == 0 || Password.Length == 0)
				{
					throw new Exception("User and Password for Exchange Web Service is required!");
				}
			}
			else if (Protocol == SendProtocol.GmailApi)
			{
				if (Server.Length == 0)
				{
					throw new Exception("Server Address for Gmail Api is required!");
				}
				if (User.Length == 0 || Password.Length == 0)
				{
					throw new Exception("User and Password for Gmail Api is required!");
				}
			}
		}
	}
}
