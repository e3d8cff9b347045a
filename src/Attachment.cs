/*
 * Represents one MIME part: raw content, a header collection and child parts, with the
 * transfer-encoded body produced on demand. Content arrives through Load, LoadAsync (package URI,
 * file path or http URL) or the UnencodeContent setter, and each clears the cached encodedContent.
 * EncodedContent rebuilds that cache as base64, quoted-printable or raw bytes according to
 * TransferEncoding. Setting Name, ContentID, TransferEncoding and Boundary rewrites the matching
 * headers, so the order of those calls shapes the final header set. When a part holds only encoded
 * data, UnencodeContent decodes it back to raw bytes using its Content-Transfer-Encoding header.
 */
namespace EASendMail
{
	using System;
	using System.IO;
	using System.Net;
	using System.Runtime.InteropServices.WindowsRuntime;
	using System.Text;
	using System.Threading.Tasks;
    using Windows.Storage;
	using Windows.Foundation.Metadata;
	using Windows.Foundation;
	using Windows.Storage.Streams;


    public sealed partial class Attachment : global::EASendMail.IMimePartPtr, global::EASendMail.IAttachment
	{
        private string _Path;
        private bool _IsFileLoaded;
        private HeaderCollection2 m_MimeHeaders;
        /// <summary>
        /// Child parts. The Boundary setter reads their Content-Type and Content-ID headers to
        /// choose the multipart subtype.
        /// </summary>
        internal MimePartCollection2 mimeParts;
        private string m_Charset;
        private bool m_IsBodyText;
        private string m_sName;
        private string m_sContentID;
        /// <summary>
        /// Raw, unencoded body bytes. It starts as an empty array, and an empty array together with
        /// non-null encodedContent marks a part that still needs decoding.
        /// </summary>
        private byte[] m_Content;
        private BodyEncoding m_TransferEncoding;
        private TransferEncoding m_headerencoding;
        private string m_sBoundary;
        private string m_sReportType;
        private string m_sSource;
        /// <summary>
        /// Cache of the transfer-encoded body. Null means EncodedContent must rebuild it. While
        /// m_Content is empty, a non-null value is instead treated as undecoded input by
        /// UnencodeContent.
        /// </summary>
        internal byte[] encodedContent;

        /// <summary>
        /// InitializeHeaders must run before the Content-Transfer-Encoding replacement so the
        /// header list already holds its slots. Base64 is recorded as the default in both the field
        /// and the header.
        /// </summary>
        public Attachment()
        {
            _Path = "";
            m_MimeHeaders = new HeaderCollection2();
            mimeParts = new MimePartCollection2();
            m_Charset = Base64Helper.DefaultCharset();
            m_sName = "";
            m_sContentID = "";
            m_Content = new byte[0];
            m_TransferEncoding = BodyEncoding.EncodingBase64;
            m_sBoundary = "";
            // Assigned through the property so that m_sReportType is non-null, because the
            // Boundary setter calls Trim on it.
            ReportType = "";
            m_sSource = "";
            InitializeHeaders();
            this.Headers.ReplaceHeader(new HeaderItem2("Content-Transfer-Encoding", "base64"));
        }

        /// <summary>
        /// The Name setter reads this value when it encodes the file name into headers, so it must
        /// be set before Name to take effect.
        /// </summary>
        public TransferEncoding HeaderEncoding
        {
            get
            {
                return this.m_headerencoding;
            }

            set
            {
                this.m_headerencoding = value;
            }
        }

        /// <summary>
        /// Content-Transfer-Encoding values
        /// </summary>
        public BodyEncoding TransferEncoding
        {
            get
            {
                return this.m_TransferEncoding;
            }

            // Only 8bitNoWrap and quoted-printable are kept as given; every other value, including
            // 7bit and 8bit, is stored as base64. The 8bitNoWrap case blanks the header value
            // instead of naming an encoding.
            set
            {
                if (value == BodyEncoding.Encoding8bitNoWrap)
                {
                    m_TransferEncoding = BodyEncoding.Encoding8bitNoWrap;
                    this.Headers.ReplaceHeader("Content-Transfer-Encoding", "");
                }
                else if (value == BodyEncoding.EncodingQuotedPrintable)
                {
                    m_TransferEncoding = BodyEncoding.EncodingQuotedPrintable;
                    this.Headers.ReplaceHeader(new HeaderItem2("Content-Transfer-Encoding", "quoted-printable"));
                }
                else
                {
                    m_TransferEncoding = BodyEncoding.EncodingBase64;
                    this.Headers.ReplaceHeader(new HeaderItem2("Content-Transfer-Encoding", "base64"));
                }

                // The cache is dropped only when raw content exists. With empty m_Content,
                // encodedContent may hold undecoded input for UnencodeContent, so it is kept.
                if (this.m_Content != null && this.m_Content.Length > 0)
                {
                    this.encodedContent = null;
                }
            }
        }

        /// <summary>
        /// Name (or file name) of MIME part
        /// </summary>
        public string Name
        {
            // When no name is stored, one is derived from the headers in this order: the
            // Content-Disposition filename parameter, the Content-Type name parameter, then the
            // whole Content-Location value. The result is cached in m_sName.
            get
            {
                if (this.m_sName.Length <= 0)
                {
                    // Content-Transfer-Encoding: base64 
                    // Content-Disposition: attachment;
                    //        filename="sample.pdf"

                    int i = this.m_MimeHeaders.SearchKey("Content-Disposition");
                    if (i != -1)
                    {
                        HeaderItem2 mimeheader = this.m_MimeHeaders[i];
                        this.m_sName = mimeheader.SubValue("filename");
                    }

                    if (this.m_sName.Length <= 0)
                    {

                        // Content-Type: application/octet-stream;
                        // name="sample.pdf"
                        i = this.m_MimeHeaders.SearchKey("Content-Type");

                        if (i != -1)
                        {
                            HeaderItem2 mimeheader = this.m_MimeHeaders[i];
                            this.m_sName = mimeheader.SubValue("name");
                        }

                        // search in Content-Location
                        if (this.m_sName.Length <= 0)
                        {
                            i = this.m_MimeHeaders.SearchKey("Content-Location");

                            if (i != -1)
                            {
                                HeaderItem2 mimeheader = this.m_MimeHeaders[i];
                                this.m_sName = mimeheader.SubValue(null);
                            }
                        }
                    }

                    if (this.m_sName.Length > 0)
                    {
                        // Decodes encoded header text with the part's charset, then keeps only
                        // what follows the last slash or backslash; "dir/a.pdf" becomes "a.pdf".
                        this.m_sName = Base64Helper.DecodeHeaderText(this.m_sName, this.m_Charset);
                        int index = this.m_sName.LastIndexOfAny("/\\".ToCharArray());
                        if (index != -1)
                        {
                            this.m_sName = this.m_sName.Substring(index + 1);
                        }
                    }

                    this.m_sName = this.m_sName.Trim(" \t\r\n".ToCharArray());

                    int nIndex = 0;

                    // Each pass replaces every occurrence of the first illegal file-name character
                    // found with an underscore, so the loop ends once none remain; "a:b?c" becomes
                    // "a_b_c".
                    while ((nIndex = this.m_sName.IndexOfAny(":<>?*|\\/\"".ToCharArray())) != -1)
                    {
                        this.m_sName = this.m_sName.Replace(this.m_sName[nIndex], '_');
                    }
                }

                return this.m_sName;
            }

            // Null throws. Any directory prefix is stripped, and then Content-Type is rewritten
            // with a type chosen from the name plus the header-encoded name folded onto a
            // continuation line.
            set
            {
                if (value == null)
                {
                    throw new System.NullReferenceException();
                }

                // c:\temp\test.txt
                char[] seps = { '\\', '/' };
                int nSlash = value.LastIndexOfAny(seps);
                if (nSlash == -1)
                {
                    this.m_sName = value.Trim();
                }
                else
                {
                    this.m_sName = value.Substring(nSlash + 1).Trim();
                }

                string sType = Base64Helper.GetContentType(this.m_sName);
                string sEncodedName = Base64Helper.EncodeHeaderText(this.m_sName, this.m_Charset, this.m_headerencoding);
                string sContentType = String.Format("{0};{1}name=\"{2}\"", sType, Base64Helper.HeaderFold, sEncodedName);
                string sContentDisposition =
                    String.Format("{0};{1}filename=\"{2}\"", "attachment", Base64Helper.HeaderFold, sEncodedName);

                Headers.ReplaceHeader(new HeaderItem2("Content-Type", sContentType));

                // Content-Disposition is rewritten only while Content-ID is empty, so a part made
                // inline through ContentID keeps its inline disposition when Name is set
                // afterwards.
                if (this.Headers.GetValueOfKey("Content-ID").Length == 0)
                {
                    Headers.ReplaceHeader(new HeaderItem2("Content-Disposition", sContentDisposition));
                }
            }
        }

        /// <summary>
        /// File path
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public string get_Path()
        {
            return _Path;
        }

		
		/// <summary>
		/// Content-ID
		/// </summary>
		public string ContentID
        {
			get
			{
				return this.m_sContentID;
			}

			// Null throws. An empty string is ignored and leaves the headers as they are. A
			// non-empty value is wrapped in angle brackets, and Content-Disposition is forced to
			// inline, replacing any attachment filename disposition set by Name.
			set
			{
				if (value == null)
				{
					throw new System.NullReferenceException();
				}

				if (value.Length == 0)
				{
					return;
				}

                m_sContentID = value;
				string sContentID = string.Format("<{0}>", value);
				Headers.ReplaceHeader(new HeaderItem2("Content-ID", sContentID));
				Headers.ReplaceHeader(new HeaderItem2("Content-Disposition", "inline"));
			}
		}

		/// <summary>
		/// Encoded content length
		/// </summary>
		public int EncodedLength
		{
			// With no cache, this goes through EncodedContent, so reading the length also encodes
			// and caches the body.
			get
			{
				if (this.encodedContent != null)
				{
					return this.encodedContent.Length;
				}

				return this.EncodedContent.Length;
			}
		}

		/// <summary>
		/// Encoded content(with base64 or quoted-printable)
		/// </summary>
		public byte[] EncodedContent
        {
			// Returns the cache when present; otherwise encodes m_Content according to
			// TransferEncoding and stores the result for later calls.
			get
			{
				if (encodedContent != null)
				{
					// Already encoded in transfer encoding
					return encodedContent;
				}

				Encoding enc = Encoding.GetEncoding(Charset);

				string sContent = "";
                switch (this.TransferEncoding)
                {
                    case BodyEncoding.EncodingQuotedPrintable:
                        // Quoted-printable output is a string, which is turned into bytes with the
                        // part's charset at the end of the method.
                        sContent = Base64Helper.EncodeQuotedPrintable(m_Content, Base64Helper.LineLength, Base64Helper.LineBreak, EncodingKind.EncodingText);
                        break;
                    case BodyEncoding.Encoding8bitNoWrap:
                        // The raw array itself becomes the cache, so the cache and m_Content are
                        // the same array.
                        encodedContent = m_Content;
                        return encodedContent;
                    case BodyEncoding.EncodingBase64:
                        break;
                    default:
                        // Values such as 7bit or 8bit, which UnencodeContent can store, fall back
                        // to base64 through the setter, which also rewrites the header.
                        this.TransferEncoding = BodyEncoding.EncodingBase64;
                        break;
                }

				if (this.TransferEncoding == BodyEncoding.EncodingBase64)
				{
					encodedContent = Base64Helper.EncodeBase64(this.m_Content, Base64Helper.LineLength, Base64Helper.LineBreak);
					return encodedContent;
				}

				encodedContent = enc.GetBytes(sContent);
				return encodedContent;
			}
		}

		/// <summary>
		/// Convert MIME part to string
		/// </summary>
		/// <returns>the encoded MIME part string</returns>
		public override string ToString()
        {
			// Returns the headers, a line break, then the encoded body read as UTF-8. It encodes
			// and caches the body if no cache exists.
			StringBuilder sb = new StringBuilder();
			sb.Append(Headers.ToString());
			sb.Append(Base64Helper.LineBreak);
			sb.Append(Encoding.UTF8.GetString(this.EncodedContent, 0, EncodedContent.Length));
			return sb.ToString();
		}

        /// <summary>
        /// Asynchronous load content from file stream
        /// </summary>
        /// <param name="fileName"></param>
        public IAsyncAction LoadAsync(string fileName)
        {
            return LoadAsync_Task(fileName).AsAsyncAction();
        }

        /// <summary>
        /// Load content from file stream asynchronously
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private async Task LoadAsync_Task(string fileName)
        {
            encodedContent = null;
            string sHttp = "http";
            // Only the first four characters are compared, ignoring case, so "https" URLs also
            // take the web path.
            if (string.Compare(fileName, 0, sHttp, 0, sHttp.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                await LoadWebFileAsync_Task(fileName);
                m_sSource = fileName;
                return;
            }

            if (fileName.IndexOf(":") == -1 && fileName.Length > 0)
            {
                if (fileName[0] == '/')
                {
                    fileName = @"ms-appx://" + fileName;
                }
                else
                {


                    fileName = @"ms-appx:///" + fileName;
                }


            }

            _IsFileLoaded = false;
            // Anything starting with "ms-" is opened as an application URI with forward slashes;
            // other names are opened as file-system paths with backslashes.
            bool isAppxFile = (string.Compare(fileName, 0, @"ms-", 0, @"ms-".Length, StringComparison.OrdinalIgnoreCase) == 0);
            StorageFile file = null;

            if (isAppxFile)
            {
                fileName = fileName.Replace('\\', '/');
                file = await
                    Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new System.Uri(fileName));
            }
            else
            {
                fileName = fileName.Replace('/', '\\');
                file = await
                    Windows.Storage.StorageFile.GetFileFromPathAsync(fileName);
            }

            // The whole file is read into memory in one buffer.
            var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);

            DataReader reader = DataReader.FromBuffer(buffer);

            m_Content = new byte[buffer.Length];

            reader.ReadBytes(m_Content);

            reader.Dispose();

            _IsFileLoaded = true;
            // The Name setter receives the full path or URI, keeps only its last segment and
            // rewrites Content-Type and possibly Content-Disposition.
            Name = fileName;
            _Path = fileName;
            this.m_sSource = fileName;
        }

        /// <summary>
        /// Load file content from buffer
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="content">file content</param>
        public void Load(string fileName, [ReadOnlyArray()] byte[] content)
        {
            // The caller's array is copied, so later changes to content do not reach this part.
            this.encodedContent = null;
            _IsFileLoaded = false;
            this.m_Content = new byte[content.Length];
            System.Buffer.BlockCopy(content, 0, m_Content, 0, content.Length);
            _IsFileLoaded = true;

            Name = fileName;
            _Path = fileName;
            this.m_sSource = fileName;
        }

        /// <summary>
        /// Load web file from url asynchronously
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private async Task LoadWebFileAsync_Task(string url)
        {
            // Reads the entire response body into m_Content. The caller, LoadAsync_Task, records
            // the URL in m_sSource afterwards.
            _IsFileLoaded = false;
            var request = WebRequest.Create(url);
            WebResponse res = await request.GetResponseAsync();
            Stream input = res.GetResponseStream();
            m_Content = await ReadStreamAsync(input, 0);
            encodedContent = null;
            input.Dispose();

            Name = url;
            _Path = url;
        }

        /// <summary>
        /// Reads until ReadAsync returns 0 and keeps at least nBufferSize free bytes before each
        /// read. With defaults, nExpandMemory starts at 24576; once total reaches 16384, 24576
        /// &lt;= 8192 + 16384 triggers growth to 24576 * 2 + 8192 = 57344. Above 1 MiB, growth
        /// becomes linear by 1 MiB plus 8 KiB. The result is a copy exactly total bytes long.
        /// </summary>
        internal static async Task<byte[]> ReadStreamAsync(Stream input, int initialBufferSize = 0)
        {
            int total = 0;

            int nBufferSize = 1024 * 8;

            int nAllocateMemory = nBufferSize * 2;
            if (initialBufferSize > 0)
            {
                nAllocateMemory = initialBufferSize;
            }

            int nExpandMemory = nAllocateMemory + nBufferSize;

            byte[] buffer = new byte[nExpandMemory + 1];

            int read = 0;

            while ((read = await input.ReadAsync(buffer, total, nBufferSize)) > 0)
            {

                total += read;

                if (nExpandMemory <= (nBufferSize + total))
                {
                    if (nExpandMemory < 1048576) // 1 * 1024 * 1024
                    {
                        nExpandMemory = nExpandMemory * 2 + nBufferSize;
                    }
                    else
                    {
                        nExpandMemory = nExpandMemory + 1048576 + nBufferSize;
                    }

                    byte[] new_buffer = new byte[nExpandMemory];

                    System.Buffer.BlockCopy(buffer, 0, new_buffer, 0, total);

                    buffer = new_buffer;
                }
            }

            byte[] retbuffer = new byte[total];
            System.Buffer.BlockCopy(buffer, 0, retbuffer, 0, total);

            return retbuffer;
        }

		/// <summary>
		/// Body text flag
		/// </summary>
		public bool IsBodyText
        {
			get
			{
				return false;
			}

			set
			{
				this.m_IsBodyText = value;
			}
		}

		/// <summary>
		/// Charset of string
		/// </summary>
		public string Charset
        {
			get
			{
				return this.m_Charset;
			}

			// Null throws ArgumentNullException, and Encoding.GetEncoding throws for an unknown
			// name before anything is stored. The accepted name is kept in lower case.
			set
			{
				if (value == null)
				{
					throw new System.ArgumentNullException("Charset");
				}

				// will throw exception if invalid charset
				Encoding.GetEncoding(value);
                this.m_Charset = value.ToLower();
			}
		}

        /// <summary>
        /// Adds five headers with empty values so that they exist from construction and the
        /// property setters can replace them.
        /// </summary>
        private void InitializeHeaders()
        {
            HeaderItem2 mimeHeader = null;

            // initialize common message headers
            mimeHeader = new HeaderItem2("Content-Type", "");
            Headers.Add(mimeHeader);

            mimeHeader = new HeaderItem2("Content-Transfer-Encoding", "");
            Headers.Add(mimeHeader);

            mimeHeader = new HeaderItem2("Content-Disposition", "");
            Headers.Add(mimeHeader);

            mimeHeader = new HeaderItem2("Content-ID", "");  // initialize Content-ID field
            Headers.Add(mimeHeader);

            mimeHeader = new HeaderItem2("Content-Location", "");  // initialize Content-Location field
            Headers.Add(mimeHeader);
        }

		/// <summary>
		/// Headers of MIME
		/// </summary>
		public HeaderCollection2 Headers
        {
			get
			{
				return this.m_MimeHeaders;
			}
		}

		/// <summary>
		/// Child MIME parts
		/// </summary>
		public MimePartCollection2 MimeParts
        {
			get
			{
				return this.mimeParts;
			}
		}

		/// <summary>
		/// Source
		/// </summary>
		public string Source
        {
			get
			{
				return this.m_sSource;
			}
		}

		/// <summary>
		/// Unencoded content
		/// </summary>
		public byte[] UnencodeContent
        {
			// Decoding happens only when raw content is null or empty and encodedContent holds
			// data, which is the state of a part that holds received encoded content.
			get
			{
				bool bUpdate = false;
				if (m_Content == null)
				{
					if (encodedContent != null)
					{
						bUpdate = true;
					}
				}
				else if (m_Content.Length == 0 && encodedContent != null)
				{
					bUpdate = true;
				}

				if (bUpdate)
				{
					// If current part is an MIME message
					// then it is already encoded Content so we need unencode it
					string sCTransferEncodingValue = this.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();
					// Prefix match on the trimmed header value, ignoring case. The field is set
					// directly, not through the TransferEncoding setter, so the header is not
					// rewritten.
					if (string.Compare(sCTransferEncodingValue, 0, "base64", 0,
						"base64".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.m_TransferEncoding = BodyEncoding.EncodingBase64;
						byte[] decoded = null;
						// The first call's return value sizes the array that the second call
						// fills.
						decoded = new byte[Base64Helper.DecodeBase64(this.encodedContent, ref decoded)];
						Base64Helper.DecodeBase64(this.encodedContent, ref decoded);
						this.m_Content = decoded;
					}
					else if (string.Compare(sCTransferEncodingValue, 0, "quoted-printable", 0,
						"quoted-printable".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.m_TransferEncoding = BodyEncoding.EncodingQuotedPrintable;
						byte[] decoded = null;
						decoded = new byte[Base64Helper.DecodeQuotedPrintable(this.encodedContent, ref decoded)];
						Base64Helper.DecodeQuotedPrintable(this.encodedContent, ref decoded);
						this.m_Content = decoded;
					}
					else if (string.Compare(sCTransferEncodingValue, 0, "7bit", 0,
						"7bit".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.m_TransferEncoding = BodyEncoding.Encoding7bit;
						this.m_Content = this.encodedContent;
					}
					else
					{
						// Any other value, including an empty header, takes the bytes unchanged as
						// 8bit.
						this.m_TransferEncoding = BodyEncoding.Encoding8bit;
						this.m_Content = this.encodedContent;
					}

					// Clearing the cache makes the next EncodedContent read re-encode from the
					// decoded bytes.
					encodedContent = null;
				}

				return this.m_Content;
			}

			set
			{
				// The cache is cleared before the null check, so a null assignment still discards
				// it before throwing. The input array is copied.
				this.encodedContent = null;
				if (value == null)
				{
					throw new System.NullReferenceException();
				}

				m_Content = new byte[value.Length];
				System.Buffer.BlockCopy(value, 0, m_Content, 0, value.Length);
			}
		}

		/// <summary>
		/// Report-Type
		/// </summary>
		public string ReportType
        {
			get
			{
				return this.m_sReportType;
			}

			set
			{
				this.m_sReportType = value;
			}
		}

		/// <summary>
		/// MIME boundary
		/// </summary>
		public string Boundary
        {
			get
			{
				return this.m_sBoundary;
			}

			// Null throws. The subtype defaults to multipart/mixed, or multipart/report with the
			// trimmed ReportType when that is non-blank. With no child parts, the boundary is
			// stored but Content-Type is not written.
			set
			{
				if (value == null)
				{
					throw new System.NullReferenceException();
				}

				m_sBoundary = value;
				string sContentType = "multipart/mixed";

				this.m_sReportType = this.m_sReportType.Trim();
				if (this.m_sReportType.Length > 0)
				{
					sContentType = String.Format("multipart/report;\r\n\treport-type={0}", m_sReportType);
				}

				int max = 0;
				int nPart = 0;

				max = MimeParts.Count;

				if (max == 0)
				{
					return;
				}

				// Scans the parts in order. The first part with a pkcs7-signature type gives
				// multipart/signed, and the first part with a Content-ID gives multipart/related;
				// text/plain followed later by text/html or text/calendar, or text/html followed
				// by text/calendar, gives multipart/alternative. Any of these ends the scan, so
				// [text/plain, text/html, image with Content-ID] yields alternative.
				for (nPart = 0; nPart < max; nPart++)
				{
					IMimePartPtr part = MimeParts[nPart];
					string sPartContentType = part.Headers.GetValueOfKey("Content-Type").ToLower();

					if (sPartContentType.IndexOf("application/x-pkcs7-signature") != -1)
					{
						sContentType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
						break;
					}

					if (part.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
					{
						sContentType = "multipart/related";
						break;
					}

					if (sPartContentType.IndexOf("text/plain") != -1 && nPart < (max - 1))
					{
						for (int i = nPart + 1; i < max; i++)
						{
							string sLaterContentType = this.MimeParts[i].Headers.GetValueOfKey("Content-Type").ToLower();
							if (sLaterContentType.IndexOf("text/html") != -1 ||
								sLaterContentType.IndexOf("text/calendar") != -1)
							{
								sContentType = "multipart/alternative";
								break;
							}
						}
					}
					else if (sPartContentType.IndexOf("text/html") != -1
						&& nPart < (max - 1))
					{
						for (int i = nPart + 1; i < max; i++)
						{
							string sLaterContentType = this.MimeParts[i].Headers.GetValueOfKey("Content-Type").ToLower();
							if (sLaterContentType.IndexOf("text/calendar") != -1)
							{
								sContentType = "multipart/alternative";
								break;
							}
						}
					}

					if (string.Compare(sContentType, "multipart/alternative", StringComparison.OrdinalIgnoreCase) == 0)
					{
						break;
					}

				}

				// Writes the chosen subtype with the quoted boundary parameter on a folded
				// continuation line.
				string sContentTypeValue = string.Format("{0};{1}boundary=\"{2}\"", sContentType, Base64Helper.HeaderFold, m_sBoundary);
				Headers.ReplaceHeader(new HeaderItem2("Content-Type", sContentTypeValue));
			}
		}

		/// <summary>
		/// Export current MIME part to file
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <param name="bOverwrite">True, to overwrite an existing file.</param>
		/// <returns>An IAsyncAction interface representing the action.</returns>
		public IAsyncAction SaveAsAsync(string fileName, bool bOverwrite)
		{
			return AsyncInfo.Run(token => this.SaveFileAsync_Task(fileName, bOverwrite));
		}

        /// <summary>
        /// Export current MIME part to file
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="bOverwrite">True, to overwrite an existing file.</param>
        /// <returns></returns>
        private async Task SaveFileAsync_Task(string fileName, bool bOverwrite)
        {
            // Splits at the last slash or backslash into folder and file name. Without a
            // separator, the index is -1 and Substring throws ArgumentOutOfRangeException.
            int index = fileName.LastIndexOfAny("\\/".ToCharArray());
            string sFolderPath = fileName.Substring(0, index);
            string name = fileName.Substring(index + 1);
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(sFolderPath);
            // With bOverwrite false, creation fails if the file already exists.
            StorageFile file = await folder.CreateFileAsync(name, bOverwrite ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.FailIfExists);
            Stream writer = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForWriteAsync(file);
            try
            {
                // Writes the decoded bytes rather than the transfer-encoded form, decoding stored
                // encoded content first if needed.
                byte[] output = this.UnencodeContent;
                writer.Write(output, 0, output.Length);
            }
            finally
            {
                writer.Dispose();
            }
        }


	}

}
