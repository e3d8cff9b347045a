/*
 * Holds one MIME part: its headers, its decoded bytes, a cached transfer-encoded form and its
 * child parts. The decoded bytes in content and the encoded bytes in EncodedBuffer are kept in
 * step lazily. UnencodeContent decodes the buffer on first read, using the
 * Content-Transfer-Encoding header. EncodedContent encodes content by TransferEncoding and caches
 * the result. Setting Boundary builds the multipart Content-Type from the child parts present at
 * that moment, so children and ReportType must be set before it.
 */
using System;
using System.IO;
using System.Text;

namespace EASendMail
{
	public sealed class MimePart2 : IMimePartPtr
	{
		private TransferEncoding headerEncoding;
		private HeaderCollection2 headers = new HeaderCollection2();
		internal MimePartCollection2 mimePartStore = new MimePartCollection2();
		/// <summary>
		/// When non-null, EncodedContent returns this unchanged; it is cleared whenever content is
		/// replaced or decoded from it.
		/// </summary>
		internal byte[] EncodedBuffer;
		/// <summary>
		/// Only 7bit and 8bit encoding use this charset, to turn bytes into text and back.
		/// </summary>
		private string charset = Base64Helper.DefaultCharset();
		private bool isBodyText = true;
		private string name = "";
		private string contentId = "";
		/// <summary>
		/// An empty or null array, together with a non-null EncodedBuffer, means the content has
		/// not been decoded yet.
		/// </summary>
		private byte[] content = new byte[0];
		private BodyEncoding transferEncoding = BodyEncoding.EncodingQuotedPrintable;
		private string boundary = "";
		private string reportType = "";
		private string source = "";

		public MimePart2()
		{
			// Seeds five standard headers with empty values before any property writes to them.
			this.InitHeaders();
		}

		public Windows.Foundation.IAsyncAction SaveAsAsync(string fileName, bool bOverwrite)
		{
			// The cancellation token is not passed on, so the save cannot be cancelled once
			// started.
			return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => this.SaveAs(fileName, bOverwrite));
		}

		public TransferEncoding HeaderEncoding
		{
			get
			{
				return this.headerEncoding;
			}
			set
			{
				this.headerEncoding = value;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string ReportType
		{
			get
			{
				return this.reportType;
			}
			set
			{
				this.reportType = value;
			}
		}

		public string ContentID
		{
			get
			{
				return this.contentId;
			}
			set
			{
				this.contentId = value;
			}
		}

		public string Boundary
		{
			get
			{
				return this.boundary;
			}
			set
			{
				if (value == null)
				{
					throw new System.NullReferenceException();
				}
				this.boundary = value;
				string contentType = "multipart/mixed";

				// A non-empty report type gives multipart/report unless a child part below selects
				// another type.
				this.reportType = this.reportType.Trim();
				if (this.reportType.Length > 0)
				{
					contentType = "multipart/report;\r\n\treport-type=" + this.reportType;
				}

				int i = 0;
				int c = MimeParts.Count;

				// With no child parts the boundary is stored, but the Content-Type header is left
				// as it was.
				if (c == 0)
				{
					return;
				}

				// The first matching child decides the type. A pkcs7-signature child gives signed,
				// a child with a Content-ID gives related, and text/plain followed later by
				// body-text text/html or any text/calendar gives alternative. Example: with
				// children [text/plain, text/html body, image with Content-ID], i=0 gives
				// alternative and the check below stops the loop, so the image is never looked at.
				for (i = 0; i < c; i++)
				{
					IMimePartPtr mimePart = MimeParts[i];

					string ct = mimePart.Headers.GetValueOfKey("Content-Type").ToLower();
					if (ct.IndexOf("application/x-pkcs7-signature") != -1)
					{
						contentType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
						break;
					}
					else if (mimePart.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
					{
						contentType = "multipart/related";
						break;
					}
					else if (ct.IndexOf("text/plain") != -1 && i < c - 1)
					{
						for (int j = i + 1; j < c; j++)
						{
							IMimePartPtr laterPart = MimeParts[j];
							string laterContentType = laterPart.Headers.GetValueOfKey("Content-Type").ToLower();
							if ((laterContentType.IndexOf("text/html") != -1 && laterPart.IsBodyText) || laterContentType.IndexOf("text/calendar") != -1)
							{
								contentType = "multipart/alternative";
								break;
							}
						}
					}
					else if (ct.IndexOf("text/html") != -1 && i < c - 1)
					{
						for (int j = i + 1; j < c; j++)
						{
							string laterContentType = MimeParts[j].Headers.GetValueOfKey("Content-Type").ToLower();
							if (laterContentType.IndexOf("text/calendar") != -1)
							{
								contentType = "multipart/alternative";
								break;
							}
						}
					}
					if (String.Compare(contentType, "multipart/alternative", StringComparison.OrdinalIgnoreCase) == 0)
					{
						break;
					}
				}
				// The boundary parameter is quoted and folded onto its own header line.
				string contentTypeValue = contentType + ";" + Base64Helper.HeaderFold + "boundary=\"" + this.boundary + "\"";
				Headers.ReplaceHeader(new HeaderItem2("Content-Type", contentTypeValue));
			}
		}


		public string Source
		{
			get
			{
				return this.source;
			}
		}

		public byte[] UnencodeContent
		{
			get
			{
				// Decoding runs only when content is null or empty and an encoded buffer exists;
				// otherwise content is returned as it is.
				bool byEncodedContent = false;
				if (content == null)
				{
					if (EncodedBuffer != null)
					{
						byEncodedContent = true;
					}
				}
				else if (content.Length == 0)
				{
					if (EncodedBuffer != null)
					{
						byEncodedContent = true;
					}
				}

				if (byEncodedContent)
				{
					string strTransferEncoding = Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();
					// Matching is case-insensitive and on the header value's prefix only.
					if (String.Compare(strTransferEncoding, 0, "base64", 0, "base64".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						// The field is brought in line with the header, but the header itself is
						// not rewritten.
						transferEncoding = BodyEncoding.EncodingBase64;
						byte[] byUnencodedContent = null;
						// The first call's return value sizes the array that the second call
						// fills.
						byUnencodedContent = new byte[Base64Helper.DecodeBase64(EncodedBuffer, ref byUnencodedContent)];
						Base64Helper.DecodeBase64(EncodedBuffer, ref byUnencodedContent);
						content = byUnencodedContent;
					}
					else if (String.Compare(strTransferEncoding, 0, "quoted-printable", 0, "quoted-printable".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						transferEncoding = BodyEncoding.EncodingQuotedPrintable;
						byte[] byUnencodedContent = null;
						byUnencodedContent = new byte[Base64Helper.DecodeQuotedPrintable(EncodedBuffer, ref byUnencodedContent)];
						Base64Helper.DecodeQuotedPrintable(EncodedBuffer, ref byUnencodedContent);
						content = byUnencodedContent;
					}
					else if (String.Compare(strTransferEncoding, 0, "7bit", 0, "7bit".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						transferEncoding = BodyEncoding.Encoding7bit;
						content = EncodedBuffer;
					}
					else
					{
						//"8bit" string or null string
						transferEncoding = BodyEncoding.Encoding8bit;
						content = EncodedBuffer;
					}

					// The buffer is dropped so that the next EncodedContent read encodes again
					// from content.
					EncodedBuffer = null;
				}
				return content;
			}
			set
			{
				// The cache is cleared and the caller's array copied, so later changes to that
				// array don't reach this part.
				EncodedBuffer = null;
				if (value == null)
				{
					throw new System.NullReferenceException();
				}
				content = new byte[value.Length];
				Buffer.BlockCopy(value, 0, content, 0, value.Length);
			}
		}

		public int EncodedLength
		{
			get
			{
				// Reading the length encodes and caches the content if it isn't cached yet.
				return EncodedContent.Length;
			}
		}

		private async System.Threading.Tasks.Task SaveAs(string path, bool bOverwrite)
		{
			// Splits the path at its last slash or backslash into a folder and a file name.
			int index = path.LastIndexOfAny("\\/".ToCharArray());
			string rootPath = path.Substring(0, index);
			string fileName = path.Substring(index + 1);
			Windows.Storage.StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(rootPath);
			Windows.Storage.StorageFile file = await folder.CreateFileAsync((fileName), bOverwrite ? Windows.Storage.CreationCollisionOption.ReplaceExisting : Windows.Storage.CreationCollisionOption.FailIfExists);
			System.IO.Stream output = await file.OpenStreamForWriteAsync();
			try
			{
				// The decoded bytes are written, not the transfer-encoded form.
				byte[] _data = UnencodeContent;
				output.Write(_data, 0, _data.Length);
			}
			finally
			{
				// The stream is disposed even when the write throws.
				output.Dispose();
			}
		}

		public byte[] EncodedContent
		{
			get
			{
				// A cached buffer wins, so a Charset change made after encoding has no effect
				// until the cache is cleared.
				if (EncodedBuffer != null)
				{
					return EncodedBuffer;
				}

				string strBody;
				System.Text.Encoding encoding = Encoding.GetEncoding(charset);
				// 7bit and 8bit turn the bytes into text by charset and wrap the lines.
				// Quoted-printable works on the raw bytes. Base64 falls to the default here and is
				// handled after the switch.
				switch (TransferEncoding)
				{
					case BodyEncoding.Encoding7bit:
						strBody = Base64Helper.WrapLines(encoding.GetString(content, 0, content.Length), Base64Helper.LineLength, Base64Helper.LineBreak);
						break;
					case BodyEncoding.EncodingQuotedPrintable:
						strBody = Base64Helper.EncodeQuotedPrintable(content, Base64Helper.LineLength, Base64Helper.LineBreak, EncodingKind.EncodingText);
						break;

					case BodyEncoding.Encoding8bit:
						strBody = Base64Helper.WrapLines(encoding.GetString(content, 0, content.Length), Base64Helper.LineLength, Base64Helper.LineBreak);
						break;

					case BodyEncoding.Encoding8bitNoWrap:
						// No copy is made, so the cache is the same array as content.
						EncodedBuffer = content;
						return EncodedBuffer;

					default:
						strBody = "";
						break;
				}

				// Base64 encodes the raw bytes and ignores the charset.
				if (TransferEncoding == BodyEncoding.EncodingBase64)
				{
					EncodedBuffer = Base64Helper.EncodeBase64(content, Base64Helper.LineLength, Base64Helper.LineBreak);
					return EncodedBuffer;
				}

				EncodedBuffer = encoding.GetBytes(strBody);
				return EncodedBuffer;
			}
		}

		public bool IsBodyText
		{
			get
			{
				return isBodyText;
			}
			set
			{
				isBodyText = value;
			}
		}

		public BodyEncoding TransferEncoding
		{
			get
			{
				return transferEncoding;
			}
			set
			{
				if (MimeParts.Count > 0)
				{
					Headers.RemoveKey("Content-Transfer-Encoding");
				}

				string encodingName = Base64Helper.TransferEncodingName(value);

				// An encoded form already cached is decoded by the old encoding and dropped, so
				// the next read encodes the content with the new one.
				content = UnencodeContent;
				EncodedBuffer = null;
				Headers.ReplaceHeader(new HeaderItem2("Content-Transfer-Encoding", encodingName));
				// Set last, because the UnencodeContent read above can overwrite transferEncoding
				// from the old header.
				transferEncoding = value;
			}
		}

		public string Charset
		{
			get
			{
				return charset;
			}
			set
			{
				if (value == null)
				{
					throw new System.ArgumentNullException("Charset");
				}

				// GetEncoding throws for an unknown name, so a bad charset is rejected before it
				// is stored.
				Encoding.GetEncoding(value); // test for valid charset
				charset = value.ToLower();
			}
		}

		private void InitHeaders()
		{
			HeaderItem2 mimeheader = null;

			mimeheader = new HeaderItem2("Content-Type", "");
			Headers.Add(mimeheader);

			mimeheader = new HeaderItem2("Content-Transfer-Encoding", "");
			Headers.Add(mimeheader);

			mimeheader = new HeaderItem2("Content-Disposition", "");
			Headers.Add(mimeheader);

			mimeheader = new HeaderItem2("Content-ID", "");
			Headers.Add(mimeheader);

			mimeheader = new HeaderItem2("Content-Location", "");
			Headers.Add(mimeheader);
		}


		public HeaderCollection2 Headers
		{
			get
			{
				return headers;
			}
		}

		public MimePartCollection2 MimeParts
		{
			get
			{
				return mimePartStore;
			}
		}
	}
}
