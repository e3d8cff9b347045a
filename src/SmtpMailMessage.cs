/*
 * Models one email message for a Windows Runtime caller. It holds addresses, subject, text and
 * HTML bodies, headers and attachments, parses an existing RFC 822/MIME message into those fields,
 * and encodes them back into MIME bytes. Loading runs through LoadMessage, which parses the bytes
 * with ParseMimePart or ParseUuencoded, takes the bodies out with ExtractBodies, flattens the
 * remaining parts into the attachment list, and then reads headers, date and addresses. Encoding
 * runs through EncodedContent, which builds a part tree with BuildMimeTree, sizes it with
 * GetEncodedSize and fills the buffer with WriteMimePart, merging in the header template from
 * BuildHeaders. The header template depends on Style and is rebuilt by InitHeaders, while Priority
 * and Mailer rewrite the priority headers in place. HTML import inlines stylesheets and turns
 * picture references into attachments with generated Content-IDs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Foundation;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace EASendMail{
	[Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
	[Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
	[Windows.Foundation.Metadata.Version(0x07080007u)]
	[Windows.Foundation.Metadata.Activatable(typeof(ISmtpMailFactory), 0x07080007u)]
	public sealed class SmtpMailMessage:ISmtpMail
	{
        /// <summary>
        /// Template and merged headers for the message. InitHeaders fills it in a fixed order for
        /// the current Style, and LoadMessage merges parsed headers into it. BuildHeaders works on
        /// a copy, so filling in From, To, Date and the rest never changes this collection.
        /// </summary>
        private HeaderCollection2 headers=new HeaderCollection2();

        /// <summary>
        /// Transfer encoding given to the text and HTML parts in BuildMimeTree. When it is
        /// EncodingBase64, the bodies keep their line breaks as given instead of being normalized
        /// to CRLF.
        /// </summary>
        private BodyEncoding transferEncoding=BodyEncoding.EncodingQuotedPrintable; 

        /// <summary>
        /// Attachments and other non-body parts. After LoadMessage it is a flat list of leaf parts.
        /// BuildMimeTree groups the parts that have a Content-ID next to the body when relatedMode
        /// is on.
        /// </summary>
        private MimePartCollection2 mimeParts=new MimePartCollection2();
        
        /// <summary>
        /// Tick value fed to Base64Helper.NewMessageId. ResetMessageID copies it from date, so the
        /// generated Message-ID follows the Date property rather than the moment of creation.
        /// </summary>
        private long messageTicks=DateTime.Now.Ticks; 

        private DateTimeOffset date=DateTimeOffset.Now; // Date 

        /// <summary>
        /// When true, BuildMimeTree wraps the body together with every part that has a Content-ID
        /// in a container of its own (boundary index 2), so inline pictures sit beside the HTML
        /// that refers to them. When false, all parts go straight under the root.
        /// </summary>
        private bool relatedMode=true; 

        /// <summary>
        /// Character set used to decode loaded bodies and header words, and to encode the bodies on
        /// output. ExtractBodyText replaces it with the charset named by a loaded body part when
        /// that name is supported, which also changes how LoadMessage decodes the subject and
        /// addresses afterwards.
        /// </summary>
        private string charset=Base64Helper.DefaultCharset();

        private string subject="";

        private string textBody="";

        private string htmlBody="";

        private string mailer="";

        /// <summary>
        /// Composite format string whose argument 0 is a boundary index. BuildMimeTree uses "0" for
        /// the body alternatives, "1" for the root and "2" for the related group, while
        /// ParseMimePart numbers loaded containers from 1 upward.
        /// </summary>
        private string mimeSplitor=MakeBoundaryTemplate(QuoteStyle.EASendMailStyle); //MimeSplitor

        /// <summary>
        /// Copied to the root part by BuildMimeTree. A non-empty value also stops an attached
        /// calendar from being turned into a text/calendar part.
        /// </summary>
        private string reportType=""; // Report-Type

        /// <summary>
        /// When true and only HTML is set, BuildMimeTree derives a plain text alternative with
        /// HtmlToText. textBodyFromHtml marks that derived text so it is rebuilt on every build.
        /// </summary>
        private bool autoTextBody=true; // AutoTextBody
        private bool textBodyFromHtml=false; // textBody was made from htmlBody by AutoTextBody

        /// <summary>
        /// Key given to the constructor. Every license step and IsLicensed pass it on to
        /// Base64Helper.
        /// </summary>
        private string licenseKey="";
 
        private string productKey = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

        /// <summary>
        /// Encoding passed to the address collections and to EncodeHeaderText when BuildHeaders
        /// writes From, To, Cc, Sender, Reply-To, Subject and the read receipt header.
        /// </summary>
        private TransferEncoding headerEncoding;

        /// <summary>
        /// Copied onto each attachment this class creates, before the attachment loads its content.
        /// </summary>
        private TransferEncoding attachmentHeaderEncoding;

        /// <summary>
        /// Selects the header template in InitHeaders, the Message-ID form, the priority headers
        /// and the boundary template. The Style setter keeps these in step.
        /// </summary>
        private QuoteStyle style;

        /// <summary>
        /// Applied by UpdatePriorityHeaders. Only High, Normal and Low change headers; any other
        /// value leaves them as they are.
        /// </summary>
        private MailPriority priority;

        private MailAddress2 returnPath=new MailAddress2(""); // ReturnPath

        private MailAddress2 from=new MailAddress2(""); // From

        private MailAddress2 sender=new MailAddress2(""); // Sender

        private MailAddress2 replyTo=new MailAddress2(""); // ReplyTo

        private AddressCollection to=new AddressCollection(); // To

        private AddressCollection cc=new AddressCollection(); // Cc

        /// <summary>
        /// Bcc addresses never reach BuildHeaders on their own. SaveAsInternalAsync and
        /// u_EncodedContent put them into Headers only while the bytes are produced, then set the
        /// header back to empty.
        /// </summary>
        private AddressCollection bcc=new AddressCollection(); // Bcc

        /// <summary>
        /// Number drawn from messageCounter by ResetMessageID and passed with messageTicks to
        /// NewMessageId, so two messages with the same date still get different identifiers.
        /// </summary>
        private int messageIndex;

        /// <summary>
        /// Shared by all instances and changed only under the type lock. It runs 1, 2, … 1000; the
        /// next call finds it above 999 and sets it to 0. Indexes therefore stay in the range 0 to
        /// 1000.
        /// </summary>
        private static int messageCounter=0;

        /// <summary>
        /// Result of the latest VerifyLicenseStep call; IsLicensed reads it.
        /// </summary>
        private bool licensed=false;

        /// <summary>
        /// True only after InitHeaders has run with all five licenseCheck flags set. Until then the
        /// header template is empty and IsLicensed returns false.
        /// </summary>
        private bool headersReady=false;

        /// <summary>
        /// Set in order by VerifyLicenseStep1 to VerifyLicenseStep5 from the constructor.
        /// InitHeaders builds nothing, and BuildMimeTree returns null, unless all five are true.
        /// </summary>
        private bool licenseCheck1=false;

        private bool licenseCheck2=false;

        private bool licenseCheck3=false;

        private bool licenseCheck4=false;

        private bool licenseCheck5=false;

        /// <summary>
        /// LoadMessage sets it from a non-empty Disposition-Notification-To header. BuildHeaders
        /// writes that header from From only when this is true and From has an address.
        /// </summary>
        private bool readReceipt=false; // Read-Receipt

        private DsnNotify deliveryNotification;

        /// <summary>
        /// When true, BuildMimeTree looks for an attached .ics file with a METHOD line and adds its
        /// content as a text/calendar part beside the body.
        /// </summary>
        private bool autoCalendar=true; 

        /// <summary>
        /// Message of the last exception caught by the async workers and SaveAsInternalAsync before
        /// they throw it again. AddAttachmentAsync and the import entry points set it back to empty
        /// before starting.
        /// </summary>
        private string lastErrorMessage="";

        /// <summary>
        /// The order matters. ResetMessageID draws the first message index, and the key is stored
        /// before any step uses it. Each VerifyLicenseStep then turns on one more flag. The
        /// InitHeaders calls in between return at once while a flag is still false, so only the
        /// call after step five builds the template, using the current style field.
        /// </summary>
        public SmtpMailMessage([In] String licenseKey)
        {
            string sMid = licenseKey;
            ResetMessageID();

            this.licenseKey = sMid;

            VerifyLicenseStep1(true, null);
            InitHeaders(style, null);
            this.IsLicensed();

            InitHeaders(style, null);
            VerifyLicenseStep2(true, false, null);

            InitHeaders(style, null);
            this.IsLicensed();

            InitHeaders(style, null);
            VerifyLicenseStep3(true, false, true, null);

            InitHeaders(style, null);
            this.IsLicensed();

            InitHeaders(style, null);
            VerifyLicenseStep4(true, false, true, false, null);

            InitHeaders(style, null);
            this.IsLicensed();

            InitHeaders(style, null);
            VerifyLicenseStep5(true, false, true, false, true, null);

            // First InitHeaders call that sees all five flags set, so this is the call that
            // actually fills Headers.
            InitHeaders(style, null);
            this.IsLicensed();
        }
        /// <summary>
        /// While any flag is false, or once licensed is true, the answer is headersReady. Only when
        /// all flags are set and licensed is still false does the result come from Base64Helper.d.
        /// </summary>
        private bool IsLicensed()
		{
            if (!(headersReady && licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5) || licensed)
                return headersReady;
            return Base64Helper.d(licenseKey, this.GetType());
		}
        /// <summary>
        /// Clear discards every header present, including custom ones and those merged in by
        /// LoadMessage. Setting Style after loading a message or adding headers therefore removes
        /// them. Most entries start empty, and BuildHeaders fills only empty ones from the
        /// properties.
        /// </summary>
        private void InitHeaders(QuoteStyle mailStyle, Exception error)
		{
            headersReady = licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5;
            if (!headersReady)
                return;
            Headers.Clear();

            HeaderItem2 hdr=null;
            // These X- entries start with empty values. BuildHeaders empties X-DK-File again on
            // every build.
            hdr = new HeaderItem2("X-Delivery-Server", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Sender", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Rcpt-To", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Data-Connection", ""); Headers.Add(hdr); 
            hdr = new HeaderItem2("X-Sql-Select", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Sql-OnSentError", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Sql-OnSentSuccess", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Queue-Log", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-OnError-Log", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-OnSuccess-Log", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-Signer-PFX", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("X-DK-File", ""); Headers.Add(hdr);

            // Message-ID goes before Return-Path in every style except QuoteStyle.OutlookStyle,
            // which adds it after Date instead. Adding it in one of two places decides where it
            // falls in the collection.
            if (mailStyle != QuoteStyle.OutlookStyle)
            { hdr = new HeaderItem2("Message-ID", ""); Headers.Add(hdr); }
            hdr = new HeaderItem2("Return-Path", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("Sender", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("Reply-To", ""); Headers.Add(hdr);
            hdr = new HeaderItem2("From", "",true); Headers.Add(hdr);
            hdr = new HeaderItem2("To", ""); Headers.Add(hdr);	
            hdr = new HeaderItem2("Cc", ""); Headers.Add(hdr);	
            hdr = new HeaderItem2("Bcc", ""); Headers.Add(hdr);	
            hdr = new HeaderItem2("Subject", "",true); Headers.Add(hdr);
            hdr = new HeaderItem2("Date", "",true); Headers.Add(hdr);	
            if (mailStyle==QuoteStyle.OutlookStyle)
            { hdr = new HeaderItem2("Message-ID", ""); Headers.Add(hdr); }
            // Only QuoteStyle.EASendMailStyle gets X-Priority 3 and an X-Mailer entry holding the
            // current mailer value. UpdatePriorityHeaders may rewrite or empty both right after.
            if (mailStyle == QuoteStyle.EASendMailStyle)
            {
                hdr = new HeaderItem2("X-Priority", "3"); Headers.Add(hdr);
                hdr = new HeaderItem2("X-Mailer", mailer); Headers.Add(hdr);	
            }
            hdr = new HeaderItem2("Disposition-Notification-To", ""); Headers.Add(hdr);	
            hdr = new HeaderItem2("MIME-Version", "1.0"); Headers.Add(hdr);	
            hdr = new HeaderItem2("Content-Type", ""); Headers.Add(hdr);	
            // The single-argument HeaderItem2 form takes a whole "Key: value" line.
            if (mailStyle==QuoteStyle.OutlookExpressStyle)
            {
                hdr = new HeaderItem2("X-Priority: 3");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-MSMail-Priority: Normal");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-Mailer: Microsoft Outlook Express 6.00.2900.2180");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-MimeOLE: Produced By Microsoft MimeOLE V6.00.2900.2180");  Headers.Add(hdr);	
            }
            else if (mailStyle==QuoteStyle.OutlookStyle)
            {
                hdr = new HeaderItem2("X-Priority: 3 (Normal)");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-MSMail-Priority: Normal");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-Mailer: Microsoft Outlook IMO, Build 9.0.2416 (9.0.2911.0)");  Headers.Add(hdr);	
                hdr = new HeaderItem2("Importance: Normal");  Headers.Add(hdr);	
                hdr = new HeaderItem2("X-MimeOLE: Produced By Microsoft MimeOLE V6.00.2900.2180");  Headers.Add(hdr);	
            }
            // Applies the current priority to the new template, because every style branch above
            // starts at normal priority.
            UpdatePriorityHeaders(null);	
		}
        public string LastErrorMessage { get { return lastErrorMessage; } }
        /// <summary>
        /// A null value is stored as an empty string, so the Length checks in BuildMimeTree never
        /// meet null.
        /// </summary>
        public string ReportType { get { return reportType; } set { reportType = ""; if (value != null) reportType = value; } }
        public bool AutoCalendar { get { return autoCalendar; } set { autoCalendar = value; } }
        public bool RelatedMode
		{
			get { return relatedMode; }
			set { relatedMode = value; }
		}
        /// <summary>
        /// The attachment is created and loaded on the task returned by AddAttachmentInternalAsync.
        /// </summary>
        public IAsyncOperation<Attachment> AddAttachmentAsync(String fileName)
		{
            lastErrorMessage = "";
            return AsyncInfo.Run(cancellationToken => AddAttachmentInternalAsync(fileName));
		}
        /// <summary>
        /// The attachment joins mimeParts only after LoadAsync succeeds, so a failed load leaves
        /// the list unchanged. The error text is kept in lastErrorMessage and the exception is
        /// thrown again.
        /// </summary>
        private async Task<Attachment> AddAttachmentInternalAsync(string fileName)
        {
            try
            {
                Attachment attachment = new Attachment();
                attachment.HeaderEncoding = attachmentHeaderEncoding;
                attachment.Charset = charset;
                await attachment.LoadAsync(fileName);
                mimeParts.Add(attachment);
                return attachment;
            }
			catch(Exception ex)
			{
				lastErrorMessage=ex.Message;
				throw ex;
			}
		}
        /// <summary>
        /// Same setup as the async form, but from bytes already in memory and without recording
        /// errors in lastErrorMessage.
        /// </summary>
        public Attachment AddAttachment(String fileName,
            [ReadOnlyArray] byte[] content)
		{
            Attachment attachment = new Attachment();
            attachment.HeaderEncoding = attachmentHeaderEncoding;
            attachment.Charset = charset;
            attachment.Load(fileName, content);
            mimeParts.Add(attachment);
            return attachment;
		}
        /// <summary>
        /// Each step turns on its own flag and then recomputes licensed, passing to Base64Helper.b
        /// whether all five flags are now set. Only the fifth step, run last by the constructor,
        /// can pass true.
        /// </summary>
        private void VerifyLicenseStep1(bool flag1, Exception error)
		{
            if (licenseCheck1 == false)
                licenseCheck1 = true;

            licensed = Base64Helper.b(licenseKey, productKey, licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5);
		}
        /// <summary>
        /// Same pattern as step one, for licenseCheck2.
        /// </summary>
        private void VerifyLicenseStep2(bool flag1, bool flag2, Exception error)
        {
            if (licenseCheck2 == false)
                licenseCheck2 = true;

            licensed = Base64Helper.b(licenseKey, productKey, licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5);
		}
        private void VerifyLicenseStep3(bool flag1, bool flag2, bool flag3, Exception error)
		{
            if (licenseCheck3 == false)
                licenseCheck3 = true;

            licensed = Base64Helper.b(licenseKey, productKey, licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5);
		}
        private void VerifyLicenseStep4(bool flag1, bool flag2, bool flag3, bool flag4, Exception error)
		{
            if (licenseCheck4 == false)
                licenseCheck4 = true;

            licensed = Base64Helper.b(licenseKey, productKey, licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5);
		}
        private void VerifyLicenseStep5(bool flag1, bool flag2, bool flag3, bool flag4, bool flag5, Exception error)
		{
            if (licenseCheck5 == false)
                licenseCheck5 = true;

            licensed = Base64Helper.b(licenseKey, productKey, licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5);
		}
        #region private methods

        /// <summary>
        /// Used for messages without a MIME-Version header. Each "begin … end" block in the body
        /// becomes an Attachment, and the text before the first block becomes a text/plain part at
        /// index 0. found is set only when at least one block was decoded; otherwise the caller
        /// parses the data as MIME.
        /// </summary>
        private MimePart2 ParseUuencoded(ByteCursor source,Exception error,ref bool found)
		{
			MimePart2 pMime=new MimePart2();
			int bodyLength;
			ByteCursor pEnd,pBegin;
			ByteCursor p,ptmp;

			found=false;

			// A blank line must end the headers. pEnd marks where the body begins.
			if(source.FindBlankLine()==null) return pMime;
			if((pEnd=source.SkipBlankLine())==null) return pMime;
			if((ptmp=ByteCursor.FindSubstring(source,"\r\nbegin"))==null) return pMime;
			// A "begin" that lies inside the header block is not taken as a block start.
			if(ptmp.Position<pEnd.Position) return pMime;
			pBegin=ptmp.Clone();

			p=ptmp.Clone();
            string attachName;
			ByteCursor pBlockEnd;
			// Each pass handles one block, from its begin line to the next "\r\nend".
			while((pBlockEnd=ByteCursor.FindSubstring(p,"\r\nend"))!=null)
			{
				// pBlockEnd now points at "end", just after the line break, and bounds the encoded
				// lines handed to DecodeUuencode.
				pBlockEnd+="\r\n".Length;
				p+="\r\nbegin".Length;
				Attachment pAttach=new Attachment();
				while(p.CurrentByte==32) p++;
				ptmp=p.FindFirstOfAny(" \t\n");
				if(ptmp!=null)
				{
					if(ptmp.CurrentByte!='\n') p=ptmp.Clone();
				}
				ptmp=p.FindByte(10);
				if(ptmp==null) return pMime;
				attachName=p.ReadString(ptmp-p).Trim(" \r\n\t".ToCharArray());
				ptmp++;
				p=ptmp.Clone();
				byte [] binary=null;
				// The first DecodeUuencode call is made only to learn the decoded size. The second
				// call decodes into the array sized from it.
				binary=new byte[Base64Helper.DecodeUuencode(p.Buffer,p.Position,pBlockEnd-p,ref binary)];
				Base64Helper.DecodeUuencode(p.Buffer,p.Position,pBlockEnd-p,ref binary);

				pAttach.Load(attachName,binary);
				pMime.MimeParts.Add(pAttach);
				// Stops once the cursor has run past the block end, or when no further "\r\nbegin
				// " follows.
				if(p.Position>pBlockEnd.Position) break;
                p = ByteCursor.FindSubstring(pBlockEnd, "\r\nbegin ");
				if(p==null) break;
			}

			if(pMime.MimeParts.Count==0)
				return pMime;

			found=true;
			// The body text runs from the end of the headers to the line break before the first
			// begin. If that span is empty, no text part is added.
			bodyLength=pBegin-pEnd;
            if (bodyLength > 0)
            {
                byte[] bodyBytes = new byte[bodyLength];
                Buffer.BlockCopy(source.Buffer, pEnd.Position, bodyBytes, 0, bodyLength);

                MimePart2 bodyMime = new MimePart2();
                bodyMime.UnencodeContent = bodyBytes;
                bodyMime.Headers.ReplaceHeader("Content-Type", "text/plain");
                pMime.MimeParts.Insert(0, bodyMime);
            }
            return pMime;
		}
        /// <summary>
        /// Returns the header lines of data from offset on, with folded continuation lines kept in
        /// their header. The work is done on a copy capped at 1048576 bytes (1 MiB), so a longer
        /// header block is cut at that size.
        /// </summary>
        private HeaderCollection2 ParseHeaders(byte[] data,int offset)
		{
			HeaderCollection2 pHead=new HeaderCollection2();
			int nMax=1048576;

			ByteCursor ptr=data;
			ptr+=offset;
			// When a blank line is found, only the bytes up to headerEnd are copied, so body lines
			// are never read as headers.
			ByteCursor headerEnd=ptr.SkipBlankLine();
			byte[] buf=null;

			if(headerEnd!=null)
			{
				int length=headerEnd-ptr;
				if(length>=nMax)
					length=nMax;
				buf=new byte[length];
				Buffer.BlockCopy(data,ptr.Position,buf,0,length);
				ptr=buf;
			}

			// Without a blank line, the whole rest of the data is used, again capped.
			if(ptr.Remaining>nMax)
			{
				buf=new byte[nMax];
				Buffer.BlockCopy(ptr.Buffer,ptr.Position,buf,0,nMax);
				ptr=buf;
			}

			ByteCursor itemStart=ptr.Clone();

			ByteCursor lineStart=ptr.Clone();

			HeaderItem2 hdr;

			// Each new line that does not start with a space or tab closes the header gathered so
			// far, while folded lines stay in it. A gathered block without a colon is dropped.
			while((lineStart=lineStart.SkipNewLine())!=null)
			{
				if(lineStart.CurrentByte!=32&&lineStart.CurrentByte!=9)
				{
					string tmp=itemStart.ReadString(lineStart-itemStart);
					tmp=tmp.Trim("\r\n \t".ToCharArray());
					if(tmp.Length>0&&tmp.IndexOf(":")!=-1)
					{
						hdr=new HeaderItem2(tmp);
						pHead.Add(hdr);
					}
					itemStart=lineStart;
				}
			}			
			// The last header has no following line to close it, so it is added here.
			if(itemStart!=null)
			{
				string tmp=itemStart.ToString();
				tmp=tmp.Trim("\r\n \t".ToCharArray());
				if(tmp.Length>0&&tmp.IndexOf(":")!=-1)
				{
					hdr=new HeaderItem2(tmp);
					pHead.Add(hdr);
				}
			}
			return pHead;
		}
        /// <summary>
        /// Parses an RFC 822 style date and adds the zone offset in minutes to offset; CDT and CST
        /// assign it instead of adding. On failure, for example when the regex does not match and
        /// Int32.Parse gets an empty string, parsed stays false. The returned value is then the
        /// current local time, or whatever dt had reached.
        /// </summary>
        private DateTimeOffset ParseDate(string text, ref int offset, ref bool parsed)
		{
			DateTime dt=DateTime.Now; // default

			parsed=false;
			ByteCursor asDate=text;
			try
			{				
				int iDay=dt.Day;
				int iMonth=dt.Month;
				int iYear=dt.Year;
				int iHour=dt.Hour;
				int iMinute=dt.Minute;
				int iSecond=dt.Second;
				// Only the text after the last semicolon is used, so a Received header value
				// ending in "; date" works as well as a plain Date value.
				ByteCursor cursor=asDate.FindCharLast(';');
				if(cursor!=null) cursor++; 
				else cursor=asDate.Clone();
				ByteCursor ptmp=cursor.Clone();
				// A leading day name such as "Tue," is skipped by starting after the first comma.
				if((cursor=ptmp.FindChar(','))!=null)
				{
					cursor++;
				}
				else
				{
					cursor=ptmp.Clone();
				}
                while (cursor.CurrentByte == 32)
                    cursor++;

                // Groups 1 to 6 are the day, month name, a year of up to four digits, hour, minute
                // and second. The pattern is not anchored, so Match finds the first place in the
                // text where it fits.
                GroupCollection groups = new Regex(@"([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t-\r\n]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\:([0-9]{1,2})\:([0-9]{1,2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(cursor.ToString()).Groups;

                int index = 1;
                string field = "";

                field = groups[index++].Value;
                iDay = Int32.Parse(field);

                field = groups[index++].Value;
                string[] sMonths = {"Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", 
			    "Aug", "Sep", "Oct", "Nov", "Dec"
				};
				// Maps the month name to 1 through 12, ignoring case.
				for(int i=1;i<=12;i++)
				{
					if(String.Compare(sMonths[i-1],field,StringComparison.OrdinalIgnoreCase)==0)
					{
						iMonth=i;
						break;
					}
				}

                field = groups[index++].Value;
                iYear = Int32.Parse(field);
                // Two-digit years pivot at 90: "22" becomes 2022 and "95" becomes 1995. Three- and
                // four-digit years are used as they are.
                if (field.Length <= 2)
                {
                    if (iYear <= 90)
                        iYear += 2000;
                    else
                        iYear += 1900;
                }            

                field = groups[index++].Value;
                iHour = Int32.Parse(field);
                field = groups[index++].Value;
                iMinute = Int32.Parse(field);
                field = groups[index].Value;
                // pos is relative to the string given to the regex, which begins at cursor, so adding
                // it to cursor moves to just past the seconds.
                int pos = groups[index].Index + groups[index].Length;
                iSecond = Int32.Parse(field);

                // The fields are first taken as if they were UTC; the zone handling below shifts
                // them to real UTC.
                dt = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond, DateTimeKind.Utc);
                
                cursor += pos;
				while(cursor.CurrentByte==32) cursor++;
                bool convertToLocal = true;
				// A plus zone moves the time back. For 10:04:05 with "+0800", 8 hours are
				// subtracted to give 02:04:05 UTC, offset grows by 480, and the minute part "00"
				// adds nothing.
				if(cursor.CurrentByte=='+')
				{
					cursor++;
					if(cursor.Remaining>=2)
					{
						field=cursor.ReadString(2);
						iHour=Int32.Parse(field);
						dt=dt.AddHours(-iHour);
						offset+=iHour*60;
						cursor+=2;
						if(cursor.Remaining>=2)
						{
							field=cursor.ReadString(2);
							iMinute=Int32.Parse(field);
							dt=dt.AddMinutes(-iMinute);							
							offset+=iMinute;
						}
					}
				}
				else if(cursor.CurrentByte=='-')
				{
					// A minus zone moves the time forward: "-0500" adds 5 hours and lowers offset
					// by 300.
					cursor++;
					if(cursor.Remaining>=2)
					{
						field=cursor.ReadString(2);
						iHour=Int32.Parse(field);
						dt=dt.AddHours(iHour);
						offset-=iHour*60;
						cursor+=2;
						if(cursor.Remaining>=2)
						{
							field=cursor.ReadString(2);
							iMinute=Int32.Parse(field);
							dt=dt.AddMinutes(iMinute);							
							offset-=iMinute;
						}
					}					
				}
				else if(ByteCursor.CompareStringPrefixIgnoreCase(cursor,"CDT","CDT".Length)==0)
				{	
					// CDT and CST are fixed at five and six hours behind UTC, and they assign
					// offset rather than adding to it.
					dt=dt.AddHours(5);
					offset=-300;		
				}
				else if(ByteCursor.CompareStringPrefixIgnoreCase(cursor,"CST","CST".Length)==0)
				{
					dt=dt.AddHours(6);
					offset=-360;										
				}
                else
                    convertToLocal = false;
                // With no recognized zone the value stays as the parsed fields with
                // DateTimeKind.Utc, so the returned DateTimeOffset has a zero offset. Every
                // recognized zone ends up converted to local time.
                if (convertToLocal)
                    dt = dt.ToLocalTime();
                parsed = true;
			}
			catch(Exception)
			{}
			return dt;
		}

        public DsnNotify DeliveryNotification
        {
            get { return deliveryNotification; }
            set { deliveryNotification = value; }
        }

        public bool ReadReceipt
        {
            get { return readReceipt; }
            set { readReceipt = value; }
        }

        /// <summary>
        /// Replaces the message content with a parsed message. Reset clears recipients, parts,
        /// subject and bodies but leaves Headers alone, so parsed headers are merged into the
        /// existing template. Bodies are extracted before the part tree is flattened. The subject
        /// and addresses are decoded afterwards because ExtractBodyText may change charset.
        /// </summary>
        public void LoadMessage([ReadOnlyArray] byte[] data)
        {
            Reset();
            // Loaded multipart containers get new boundaries from mimeSplitor, numbered from 1.
            int boundaryIndex = 1;
            ByteCursor source = data;
            IMimePartPtr root = null;
            string value = "";
            int valueStart = 0;
            int valueEnd = 0;
            // A MIME-Version header means MIME parsing. Without it, uuencoded blocks are tried
            // first and MIME parsing is the fallback.
            if (Base64Helper.TryGetHeader(source, "MIME-Version", ref value, ref valueStart, ref valueEnd))
            {
                root = ParseMimePart(source, ref boundaryIndex);
            }
            else
            {
                bool found = false;
                root = ParseUuencoded(source, null, ref found);
                if (!found)
                    root = ParseMimePart(source, ref boundaryIndex);
            }
            // The root only wraps the top-level parts, so its children become the part list.
            mimeParts = root.MimeParts;
            ExtractBodies();
            MimePartCollection2 flatParts = new MimePartCollection2();
            // The leaves left after body extraction become the attachment list. Container parts
            // are dropped, and their children keep their order.
            FlattenParts(flatParts, mimeParts);
            mimeParts = flatParts;

            int offset = 0;
            // Skips a UTF-8 byte order mark (EF BB BF) so that the first header name is read
            // correctly.
            if (data.Length > 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                offset += 3;
            HeaderCollection2 parsedHeaders = ParseHeaders(data, offset);
            if (Base64Helper.TryGetHeader(source, "subject", ref value, ref valueStart, ref valueEnd))
                subject = Base64Helper.DecodeHeaderText(value, charset);

            // These headers, and every header starting with "Content-", are not copied into
            // Headers. The addresses and subject are read into fields below, and content headers
            // belong to the parts.
            string[] skipKeys = { "X-XXXXXXXXXXX", "Reply-To", "From", "Sender", "To", "Cc", "Bcc", "Subject", "MIME-Version" };
            bool hasReceived = false;
            // Walking backwards keeps Received headers in their original order at the top. For
            // Received A followed by Received B, B is inserted at 0 first, and then A goes in
            // front of it.
            for (int i = parsedHeaders.Count - 1; i >= 0; i--)
            {
                HeaderItem2 hdr = parsedHeaders[i];
                string key = hdr.HeaderKey;
                bool skip = String.Compare(key, 0, "Content-", 0, "Content-".Length, StringComparison.OrdinalIgnoreCase) == 0;
                foreach (string skipKey in skipKeys)
                {
                    if (String.Compare(key, skipKey, StringComparison.OrdinalIgnoreCase) == 0)
                        skip = true;
                }
                if (skip)
                    continue;

                if (String.Compare(key, "Received", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    headers.Insert(0, hdr);
                    hasReceived = true;
                }
                else if (String.Compare(key, "DKIM-Signature", StringComparison.OrdinalIgnoreCase) == 0
                    || String.Compare(key, "DomainKey-Signature", StringComparison.OrdinalIgnoreCase) == 0
                    || String.Compare(key, 0, "X-Originating", 0, "X-Originating".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Signature and X-Originating headers also go to the front. BuildHeaders later
                    // removes the two signature headers from the output.
                    headers.Insert(0, hdr);
                }
                else if (headers.SearchKey(key) != -1)
                {
                    // A key already in the template is replaced where it stands, keeping its
                    // position; any other header is appended.
                    headers.ReplaceHeader(hdr);
                }
                else
                {
                    headers.Add(hdr);
                }
            }

            // The Date setter also calls ResetMessageID, so a parsed date changes the generated
            // Message-ID. If parsing fails, the date set by Reset stays.
            if (Base64Helper.TryGetHeader(source, "Date", ref value, ref valueStart, ref valueEnd))
            {
                int zoneMinutes = 0;
                bool parsed = true;
                DateTimeOffset sentDate = ParseDate(value, ref zoneMinutes, ref parsed);
                if (parsed)
                    Date = sentDate;
            }

            readReceipt = false;
            if (Base64Helper.TryGetHeader(source, "Disposition-Notification-To", ref value, ref valueStart, ref valueEnd))
            {
                readReceipt = value.Length > 0;
            }

            // Without Received headers, the copied Date header is emptied so that BuildHeaders
            // writes it from the Date property. With them, the original Date text is kept as it
            // was.
            if (!hasReceived)
                headers.ReplaceHeader("Date", "");

            if (Base64Helper.TryGetHeader(source, "Sender", ref value, ref valueStart, ref valueEnd))
            {
                sender = new MailAddress2(value);
                sender.Name = Base64Helper.DecodeHeaderText(sender.Name, charset);
            }
            if (Base64Helper.TryGetHeader(source, "From", ref value, ref valueStart, ref valueEnd))
            {
                from = new MailAddress2(value);
                from.Name = Base64Helper.DecodeHeaderText(from.Name, charset);
            }
            if (Base64Helper.TryGetHeader(source, "Reply-To", ref value, ref valueStart, ref valueEnd))
            {
                replyTo = new MailAddress2(value);
                replyTo.Name = Base64Helper.DecodeHeaderText(replyTo.Name, charset);
            }

            StringBuilder list = new StringBuilder();
            ByteCursor cursor = source.Clone();
            // Gathers every To header. The cursor moves past each value by valueEnd, the positions
            // are reset for the next search, and the values are joined with commas, leaving a
            // trailing one.
            while (Base64Helper.TryGetHeader(cursor, "To", ref value, ref valueStart, ref valueEnd))
            {
                cursor += valueEnd;
                valueStart = 0;
                valueEnd = 0;
                list.Append(value);
                list.Append(",");
            }
            to = new AddressCollection(list.ToString(), true);

            list.Remove(0, list.Length);
            cursor = source.Clone();
            while (Base64Helper.TryGetHeader(cursor, "Cc", ref value, ref valueStart, ref valueEnd))
            {
                cursor += valueEnd;
                valueStart = 0;
                valueEnd = 0;
                list.Append(value);
                list.Append(",");
            }
            cc = new AddressCollection(list.ToString(), true);

            list.Remove(0, list.Length);
            cursor = source.Clone();
            while (Base64Helper.TryGetHeader(cursor, "Bcc", ref value, ref valueStart, ref valueEnd))
            {
                cursor += valueEnd;
                valueStart = 0;
                valueEnd = 0;
                list.Append(value);
                list.Append(",");
            }
            bcc = new AddressCollection(list.ToString(), true);

            // Display names are passed through DecodeHeaderText with the charset found while
            // extracting the bodies.
            for (int i = 0; i < to.Count; i++)
            {
                MailAddress2 address = to[i];
                address.Name = Base64Helper.DecodeHeaderText(address.Name, charset);
            }
            for (int i = 0; i < cc.Count; i++)
            {
                MailAddress2 address = cc[i];
                address.Name = Base64Helper.DecodeHeaderText(address.Name, charset);
            }
            for (int i = 0; i < bcc.Count; i++)
            {
                MailAddress2 address = bcc[i];
                address.Name = Base64Helper.DecodeHeaderText(address.Name, charset);
            }
        }

        [Windows.Foundation.Metadata.DefaultOverload]
        public IAsyncAction LoadMessageAsync(string fileName)
        {
            // Loads from a file path or an app URI. Errors are recorded in lastErrorMessage before
            // being thrown again.
            return AsyncInfo.Run(cancellationToken => LoadMessageInternalAsync(fileName));
        }

        private async Task LoadMessageInternalAsync(string fileName)
        {
            try
            {
                StorageFile file = null;
                if (String.Compare(fileName, 0, "ms-", 0, "ms-".Length, StringComparison.OrdinalIgnoreCase) == 0)
                    file = await StorageFile.GetFileFromApplicationUriAsync(new System.Uri(fileName));
                else
                    file = await StorageFile.GetFileFromPathAsync(fileName);

                // The whole file is read into memory at once and handed to LoadMessage.
                Windows.Storage.Streams.IBuffer buffer = await FileIO.ReadBufferAsync(file);
                Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
                byte[] data = new byte[(int)buffer.Length];
                reader.ReadBytes(data);
                reader.Dispose();
                LoadMessage(data);
            }
            catch (Exception ex)
            {
                lastErrorMessage = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Depth-first walk. A part with children contributes only its leaves, in document order,
        /// and the container parts themselves are not kept.
        /// </summary>
        private void FlattenParts(MimePartCollection2 target, MimePartCollection2 source)
        {
            int count = source.Count;
            for (int i = 0; i < count; i++)
            {
                IMimePartPtr part = source[i];
                if (part.MimeParts.Count > 0)
                    FlattenParts(target, part.MimeParts);
                else
                    target.Add(part);
            }
        }

        /// <summary>
        /// Finds the message bodies among parts, stores them in textBody and htmlBody, and removes
        /// the parts it used. The first text part found becomes textBody, and the first HTML part
        /// ends the scan. A multipart part at index 0 or 1 is searched instead of the current list.
        /// </summary>
        private void ExtractBodyText(MimePartCollection2 parts)
        {
            int count = parts.Count;
            Encoding enc = Encoding.GetEncoding(charset);
            bool hasText = false;
            int textIndex = -1;
            int htmlIndex = -1;
            for (int i = 0; i < count; i++)
            {
                IMimePartPtr part = parts[i];
                // Parts that are not body text are passed over.
                if (!part.IsBodyText)
                    continue;

                string contentType = part.Headers.GetValueOfKey("Content-Type").TrimStart();
                // Only a container near the start of the list is entered, and the scan ends after
                // it. If the container was emptied, the entry at index 0 is removed.
                if (i == 0 || i == 1)
                {
                    if (String.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ExtractBodyText(part.MimeParts);
                        if (part.MimeParts.Count == 0)
                            parts.RemoveAt(0);
                        break;
                    }
                }

                string partCharset = "";
                Base64Helper.TryGetParameter(contentType, "charset", ref partCharset);
                // An unsupported charset name makes GetEncoding throw. That exception is
                // swallowed, and the previous encoding and charset stay in use.
                if (partCharset.Length > 0)
                {
                    try
                    {
                        enc = Encoding.GetEncoding(partCharset);
                        charset = partCharset;
                    }
                    catch (Exception)
                    {
                    }
                }

                // The "text/htm" prefix also matches "text/html", and a bare "htm" value is
                // accepted too.
                if (String.Compare(contentType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0
                    || String.Compare(contentType, 0, "htm", 0, "htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    byte[] content = part.UnencodeContent;
                    htmlBody = enc.GetString(content, 0, content.Length);
                    htmlIndex = i;
                    break;
                }

                // After a text part has been taken, any further non-HTML body part ends the scan,
                // so only the first text part is used.
                if (hasText)
                    break;

                // Accepted as plain text: a text/plain type, exactly "text", or no Content-Type at
                // all. Any other type stops the scan.
                if (String.Compare(contentType, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) != 0
                    && String.Compare(contentType, "text", StringComparison.OrdinalIgnoreCase) != 0
                    && contentType.Length != 0)
                    break;

                byte[] text = part.UnencodeContent;
                textBody = enc.GetString(text, 0, text.Length);
                hasText = true;
                textIndex = i;
            }

            // The HTML index is reduced by one because the text part, found before it, has already
            // been removed. Example: text at 0, HTML at 1 and an attachment at 2 leave only the
            // attachment.
            if (textIndex != -1)
            {
                parts.RemoveAt(textIndex);
                if (htmlIndex != -1)
                    parts.RemoveAt(htmlIndex - 1);
            }
            else if (htmlIndex != -1)
            {
                parts.RemoveAt(htmlIndex);
            }
        }

        /// <summary>
        /// Bodies are searched only when the first top-level part is body text. A multipart first
        /// part is searched inside and dropped once emptied; otherwise the top-level list itself is
        /// searched.
        /// </summary>
        private void ExtractBodies()
        {
            if (mimeParts.Count == 0)
                return;
            IMimePartPtr first = mimeParts[0];
            if (!first.IsBodyText)
                return;
            if (String.Compare(first.Headers.GetValueOfKey("Content-Type").TrimStart(), 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                ExtractBodyText(first.MimeParts);
                if (first.MimeParts.Count == 0)
                    mimeParts.RemoveAt(0);
            }
            else
            {
                ExtractBodyText(mimeParts);
            }
        }

        /// <summary>
        /// Builds a leaf part from its header block at start, up to end (the next delimiter line)
        /// or, when end is null, the end of the buffer. The body bytes are stored as found, in
        /// EncodedBuffer.
        /// </summary>
        private MimePart2 ParseBodyPart(ByteCursor start, ByteCursor end, string contentType)
        {
            MimePart2 part = new MimePart2();
            string value = contentType;
            if (end == null)
                end = start.Skip(start.Remaining);
            part.Headers.ReplaceHeader("Content-Type", value);
            int valueStart = 0;
            int valueEnd = 0;
            if (Base64Helper.TryGetHeader(start, "Content-Transfer-Encoding", ref value, ref valueStart, ref valueEnd))
                part.Headers.ReplaceHeader("Content-Transfer-Encoding", value);

            // The body follows the first blank line. The line break just before the delimiter
            // belongs to the delimiter, so it is dropped: a body "Hi\r\n" before "--b" gives
            // length 4, and removing the LF and the CR leaves 2.
            ByteCursor body = start.SkipBlankLine();
            byte[] content = null;
            int length = start.Remaining;
            if (body != null)
            {
                length = end - body;
                end--;
                if (end.CurrentByte == 10)
                {
                    length--;
                    end--;
                    if (end.CurrentByte == 13)
                        length--;
                    end++;
                }
                end++;
                // An empty body leaves EncodedBuffer unset.
                if (length > 0)
                {
                    content = new byte[length];
                    Buffer.BlockCopy(body.Buffer, body.Position, content, 0, length);
                    part.EncodedBuffer = content;
                }
            }
            else
            {
                // Without a blank line, everything from start to the end of the buffer is taken,
                // not just the bytes up to end.
                content = new byte[length];
                Buffer.BlockCopy(start.Buffer, start.Position, content, 0, length);
                part.EncodedBuffer = content;
            }
            return part;
        }

        /// <summary>
        /// Like ParseBodyPart, but builds an Attachment and also keeps Content-Disposition,
        /// Content-ID, Content-Location and Content-Transfer-Encoding.
        /// </summary>
        private IMimePartPtr ParseAttachmentPart(ByteCursor start, ByteCursor end, string contentType, object tag)
        {
            Attachment part = new Attachment();
            string value = contentType;
            if (end == null)
                end = start.Skip(start.Remaining);
            part.Headers.ReplaceHeader("Content-Type", value);
            int valueStart = 0;
            int valueEnd = 0;
            string disposition = "";
            if (Base64Helper.TryGetHeader(start, "Content-Disposition", ref value, ref valueStart, ref valueEnd))
            {
                part.Headers.ReplaceHeader("Content-Disposition", value);
                disposition = value;
            }
            if (Base64Helper.TryGetHeader(start, "Content-ID", ref value, ref valueStart, ref valueEnd))
            {
                // Angle brackets are stripped from the Content-ID. The parsed disposition is then
                // written again so that it is the last value set after ContentID.
                part.ContentID = value.Trim("<>".ToCharArray());
                if (disposition.Length > 0)
                    part.Headers.ReplaceHeader("Content-Disposition", disposition);
            }
            if (Base64Helper.TryGetHeader(start, "Content-Location", ref value, ref valueStart, ref valueEnd))
            {
                part.Headers.ReplaceHeader("Content-Location", value);
            }
            // A quoted-printable part is marked as such, and a part without a transfer encoding
            // header is marked 8-bit with no wrapping. Other encodings keep the attachment's
            // default.
            if (Base64Helper.TryGetHeader(start, "Content-Transfer-Encoding", ref value, ref valueStart, ref valueEnd))
            {
                part.Headers.ReplaceHeader("Content-Transfer-Encoding", value);
                if (String.Compare(value, "quoted-printable", StringComparison.OrdinalIgnoreCase) == 0)
                    part.TransferEncoding = BodyEncoding.EncodingQuotedPrintable;
            }
            else
            {
                part.TransferEncoding = BodyEncoding.Encoding8bitNoWrap;
            }

            ByteCursor body = start.SkipBlankLine();
            byte[] content = null;
            int length = start.Remaining;
            if (body != null)
            {
                length = end - body;
                end--;
                if (end.CurrentByte == 10)
                {
                    length--;
                    end--;
                    if (end.CurrentByte == 13)
                        length--;
                    end++;
                }
                end++;
                if (length > 0)
                {
                    content = new byte[length];
                    Buffer.BlockCopy(body.Buffer, body.Position, content, 0, length);
                    part.encodedContent = content;
                }
            }
            else
            {
                content = new byte[length];
                Buffer.BlockCopy(start.Buffer, start.Position, content, 0, length);
                part.encodedContent = content;
            }
            return part;
        }

        /// <summary>
        /// A part counts as an attachment if any one of these holds: a disposition starting with
        /// "attachment", a name parameter on Content-Type, a Content-ID, or a Content-Location.
        /// Inline pictures therefore come back as attachments that keep their Content-ID.
        /// </summary>
        private bool IsAttachmentPart(ByteCursor header)
        {
            string value = "";
            int valueStart = 0;
            int valueEnd = 0;
            if (Base64Helper.TryGetHeader(header, "Content-Disposition", ref value, ref valueStart, ref valueEnd)
                && String.Compare(value, 0, "attachment", 0, "attachment".Length, StringComparison.OrdinalIgnoreCase) == 0)
                return true;
            if (Base64Helper.TryGetHeader(header, "Content-Type", ref value, ref valueStart, ref valueEnd)
                && Base64Helper.TryGetParameter(value, "name", ref value))
                return true;
            if (Base64Helper.TryGetHeader(header, "Content-ID", ref value, ref valueStart, ref valueEnd))
                return true;
            if (Base64Helper.TryGetHeader(header, "Content-Location", ref value, ref valueStart, ref valueEnd))
                return true;
            return false;
        }

        /// <summary>
        /// Parses the entity at source into a container whose children are its parts; a single-part
        /// entity becomes one child. For multipart, the original boundary is replaced by a
        /// generated one, and parts are split at lines starting with "--" plus the old boundary.
        /// boundaryIndex is shared through the recursion, so each nested container gets its own
        /// number.
        /// </summary>
        private IMimePartPtr ParseMimePart(ByteCursor source, ref int boundaryIndex)
        {
            IMimePartPtr root = new MimePart2();
            ByteCursor cursor = source.Clone();
            string contentType = "";
            int valueStart = 0;
            int valueEnd = 0;
            Base64Helper.TryGetHeader(cursor, "Content-Type", ref contentType, ref valueStart, ref valueEnd);
            if (String.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (IsAttachmentPart(source))
                    root.MimeParts.Add(ParseAttachmentPart(source, null, contentType, null));
                else
                    root.MimeParts.Add(ParseBodyPart(source, null, contentType));
                return root;
            }

            string boundary = "";
            Base64Helper.TryGetParameter(contentType, "boundary", ref boundary);
            // Example: boundary "abc" with boundaryIndex 1 gives String.Format(mimeSplitor, 1).
            // The same text then replaces "abc" inside the stored Content-Type, so the header and
            // the delimiter lines agree.
            root.Boundary = String.Format(mimeSplitor, boundaryIndex);
            contentType = contentType.Replace(boundary, root.Boundary);
            root.Headers.ReplaceHeader("Content-Type", contentType);
            boundaryIndex++;
            boundary = "--" + boundary;
            // Delimiters longer than 1024 characters are compared on their first 1024 only.
            int maxBoundary = 1024;
            if (boundary.Length > maxBoundary)
                boundary = boundary.Substring(0, maxBoundary);

            ByteCursor line = cursor.Clone();
            ByteCursor partStart = null;
            // Text before the first delimiter is skipped. Each delimiter line ends the part opened
            // by the previous one. partStart points at a delimiter line, and the part's headers
            // are searched from there.
            while ((line = line.SkipNewLine()) != null)
            {
                if (ByteCursor.CompareStringPrefixIgnoreCase(line, boundary, boundary.Length) != 0)
                    continue;
                if (partStart == null)
                {
                    partStart = line.Clone();
                    continue;
                }

                Base64Helper.TryGetHeader(partStart, "Content-Type", ref contentType, ref valueStart, ref valueEnd);
                // A nested multipart is parsed again from its own headers and finds its own end
                // through its own boundary.
                if (String.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                    root.MimeParts.Add(ParseMimePart(partStart.Clone(), ref boundaryIndex));
                else if (IsAttachmentPart(partStart))
                    root.MimeParts.Add(ParseAttachmentPart(partStart, line, contentType, null));
                else
                    root.MimeParts.Add(ParseBodyPart(partStart, line, contentType));
                partStart = null;
                // A closing delimiter, the boundary followed by "--", ends the loop. Otherwise
                // this delimiter starts the next part.
                if (ByteCursor.CompareStringPrefix(line.Clone() + boundary.Length, "--", "--".Length) == 0)
                    break;
                partStart = line.Clone();
            }
            // A part still open when the data runs out, with no closing delimiter, is taken as a
            // body part up to the end of the buffer.
            if (partStart != null)
            {
                Base64Helper.TryGetHeader(partStart, "Content-Type", ref contentType, ref valueStart, ref valueEnd);
                root.MimeParts.Add(ParseBodyPart(partStart, line, contentType));
            }
            return root;
        }

        /// <summary>
        /// Only the first part whose Name matches, ignoring case, is removed. No match changes
        /// nothing.
        /// </summary>
        public void RemoveAttachment(string fileName)
        {
            int count = mimeParts.Count;
            for (int i = 0; i < count; i++)
            {
                if (String.Compare(mimeParts[i].Name, fileName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    mimeParts.RemoveAt(i);
                    return;
                }
            }
        }

        public void ClearAttachments()
        {
            mimeParts.Clear();
        }

        /// <summary>
        /// Rough HTML to text conversion. It keeps what lies between &lt;body and &lt;/body when
        /// present, deletes everything in angle brackets, and turns &amp;nbsp; into spaces; other
        /// entities stay. "&lt;body&gt;&lt;p&gt;Hi&amp;nbsp;there&lt;/p&gt;&lt;/body&gt;" gives "Hi
        /// there".
        /// </summary>
        private string HtmlToText(string html)
        {
            string text = html;
            int pos = IndexOfIgnoreCase(text, "<body");
            if (pos != -1)
                text = text.Substring(pos);
            pos = IndexOfIgnoreCase(text, "</body");
            if (pos != -1)
                text = text.Substring(0, pos);
            text = new Regex("<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant).Replace(text, "");
            text = text.Replace("&nbsp;", " ");
            return text;
        }

        /// <summary>
        /// Case-insensitive IndexOf. It finds each place where the first character occurs in either
        /// case and compares the whole value there. It returns -1 for an empty value or for no
        /// match.
        /// </summary>
        private int IndexOfIgnoreCase(string text, string value)
        {
            if (value.Length == 0)
                return -1;
            char first = value[0];
            char[] firstChars = null;
            if (Char.IsLetter(first))
            {
                char other = Char.IsLower(first) ? Char.ToUpper(first) : Char.ToLower(first);
                firstChars = new char[] { first, other };
            }
            else
            {
                firstChars = new char[] { first };
            }

            int pos = 0;
            while (pos >= 0)
            {
                pos = text.IndexOfAny(firstChars, pos);
                if (pos < 0 || String.Compare(text, pos, value, 0, value.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    break;
                pos++;
                if (pos >= text.Length)
                {
                    pos = -1;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Builds a boundary template from a fresh message id with its first character removed. For
        /// EASendMailStyle it keeps the id up to one character before the last '@' and appends {0}.
        /// For other styles it joins a fixed prefix holding {0} with two upper-cased 8-character
        /// pieces of the id, taken from positions 0 and 9.
        /// </summary>
        static string MakeBoundaryTemplate(QuoteStyle style)
		{
			StringBuilder sb=new StringBuilder();
			string id=Base64Helper.NewMessageId("",QuoteStyle.EASendMailStyle,DateTime.Now.Ticks,0);
			id=id.Substring(1);
			if(style==QuoteStyle.EASendMailStyle)
			{					
				int pos=id.LastIndexOf('@');
				if(pos!=-1)
				{
					sb.Append(id.Substring(0,pos-1));
				}
				else
				{
					sb.Append(id.Substring(0,id.Length-1));
				}
				sb.Append("{0}");		
			}
			else
			{
				sb.Append("----=_NextPart_000_000{0}_");
				sb.Append(id.Substring(0,8).ToUpper());
				sb.Append(".");
				sb.Append(id.Substring(9,8).ToUpper());
			}
			return sb.ToString();
		}

        /// <summary>
        /// Turns every lone CR and every lone LF into CRLF and leaves CRLF pairs as they are.
        /// "a\rb" and "a\nb" both become "a\r\nb", and a CR at the very end becomes CRLF.
        /// </summary>
        String NormalizeLineBreaks(String text)
		{
            StringBuilder buf = new StringBuilder();
			int i=0;
            int n = text.Length;
            while (i < n)
            {
                char c = text[i];
                if (c == '\r')
                {
                    i++;
                    if (i >= n)
                    {
                        buf.Append("\r\n");
                        break;
                    }
                    buf.Append("\r\n");
                    if (text[i] == '\n')
                        i++;
                }
                else if (c == '\n')
                {
                    if (i == 0)
                    {
                        // 不合法的EOL;还原
                        buf.Append("\r\n");
                        i++;
                        continue;
                    }

                    if (text[i - 1] != '\r')
                        buf.Append("\r\n");
                    else
                        buf.Append("\n");
                    i++;
                }
                else
                {
                    buf.Append(c);
                    i++;
                }
            }
            return buf.ToString();
		}           
        #endregion
        /// <summary>
        /// Clears recipients, parts, subject and bodies, and gives the message a new date and
        /// Message-ID index. Setting TextBody also clears textBodyFromHtml. Headers, From, Sender,
        /// Reply-To, priority and style are kept.
        /// </summary>
        public void Reset()
		{
			To.Clear();
			Bcc.Clear();
			Cc.Clear();
			MimeParts.Clear();
			date=DateTime.Now;
			ResetMessageID();
			Subject="";
			TextBody="";
			HtmlBody="";
		}
        /// <summary>
        /// Null is rejected. A new value reapplies the priority headers, which is where X-Mailer is
        /// written for styles other than the two Outlook ones.
        /// </summary>
        public string Mailer
		{
			get { return mailer; }
			set
			{
				if(value==null)
					throw new NullReferenceException();
				mailer=value; UpdatePriorityHeaders(null);
			}
		}
        /// <summary>
        /// Setting the date resets the message ticks and index, so MessageID changes with it.
        /// </summary>
        public DateTimeOffset Date
		{
			get { return date; }
			set
			{
				date=value;
				ResetMessageID();
			}
		}
        /// <summary>
        /// Ticks come from date, so equal dates give equal ticks and only the counter tells the ids
        /// apart. Locking on the type object guards the static counter across threads.
        /// </summary>
        public void ResetMessageID()
		{
			messageTicks=date.Ticks;  //保存时间;

			lock(typeof(SmtpMailMessage))
			{
				if(messageCounter>999) messageCounter=0; else messageCounter++; 
				messageIndex=messageCounter;
			}
		}
        public string MessageID
		{
			get
			{
			string strMessageID = "";
            if (Style == QuoteStyle.OutlookStyle)
            {
                strMessageID = Base64Helper.NewMessageId(From.Address, Style, messageTicks, messageIndex);
            }
            else
            {
                string strFrom = From.Address;
                int atIndex = strFrom.LastIndexOf('@');
                if (atIndex != -1)
                    strFrom = strFrom.Substring(atIndex + 1);
                strMessageID = Base64Helper.NewMessageId(strFrom, Style, messageTicks, messageIndex);
            }

			// The eight characters after the first five are replaced by eight hex digits computed
			// from the seconds between 1970 and date. Example: an lDelta of 0 gives lStart
			// 27111902, written as "019db1de".
			if(Style==QuoteStyle.OutlookExpressStyle)
			{
				// change to hex-formatted form for Outlook express 

                long epochTicks = new DateTime(1970,1,1,0,0,0,0).Ticks;
                long lDelta = (date.Ticks - epochTicks) / TimeSpan.TicksPerSecond;
                double x = 1 / 429.4967296;
				
                long lStart = (long)(27111902.8329849 + (x * lDelta));
                string strStart = lStart.ToString("x8");
				strMessageID=strMessageID.Substring(0,5) + strStart + strMessageID.Substring(13);
			}	
			return strMessageID;
			}
		}
        /// <summary>
        /// Rewrites the priority headers of the current style in place, using "Key: value" strings.
        /// For OutlookExpressStyle and OutlookStyle only the priority lines change. For other
        /// styles X-Mailer is written as well.
        /// </summary>
        private void UpdatePriorityHeaders(Exception error)
		{
			if(style==QuoteStyle.OutlookExpressStyle)
			{
                switch (priority)
				{
					case MailPriority.High:
					{
						Headers.ReplaceHeader("X-Priority: 1"); 
						Headers.ReplaceHeader("X-MSMail-Priority: High");
						break;
					}
					case MailPriority.Normal:
					{
						Headers.ReplaceHeader("X-Priority: 3"); 
						Headers.ReplaceHeader("X-MSMail-Priority: Normal");
						break;
					}
					case MailPriority.Low:
					{
						Headers.ReplaceHeader("X-Priority: 5"); 
						Headers.ReplaceHeader("X-MSMail-Priority: Low");
						break;
					}
					default:
						break;
				}
			}
            else if (style == QuoteStyle.OutlookStyle)
			{
                switch (priority)
				{
					case MailPriority.High:
					{
						Headers.ReplaceHeader("X-Priority: 1 (Highest)"); 
						Headers.ReplaceHeader("X-MSMail-Priority: High");						
						Headers.ReplaceHeader("Importance: High");	
						break;
					}
					case MailPriority.Normal:
					{
						Headers.ReplaceHeader("X-Priority: 3 (Normal)"); 
						Headers.ReplaceHeader("X-MSMail-Priority: Normal");						
						Headers.ReplaceHeader("Importance: Normal");	
						break;
					}
					case MailPriority.Low:
					{
						Headers.ReplaceHeader("X-Priority: 5 (Lowest)"); 
						Headers.ReplaceHeader("X-MSMail-Priority: Low");
						Headers.ReplaceHeader("Importance: Low");	
						break;
					}
					default:
						break;
				}
			}

			else
			{
				string strMailer=mailer;
                switch (priority)
				{
					case MailPriority.High:
						if(strMailer.Length==0)
						{
							strMailer="EASendMail Component";
						}
						Headers.ReplaceHeader("X-Priority: 1"); 
						Headers.ReplaceHeader("X-Mailer",strMailer);
						break;
					case MailPriority.Normal:
						// Normal priority with no mailer empties both X-Priority and X-Mailer.
						// High and Low use a built-in mailer name when none is set.
						if(strMailer.Length==0)
						{
							Headers.ReplaceHeader("X-Priority:"); 
							Headers.ReplaceHeader("X-Mailer:");
						}
						else
						{
							Headers.ReplaceHeader("X-Priority: 3"); 
							Headers.ReplaceHeader("X-Mailer",strMailer);
						}
						break;
					case MailPriority.Low:
						if(strMailer.Length==0)
						{
							strMailer="EASendMail Component";
						}
						Headers.ReplaceHeader("X-Priority: 5"); 
						Headers.ReplaceHeader("X-Mailer",strMailer);
						break;
					default:
						break;
				}
			}
		}
        /// <summary>
        /// Each read returns a new collection holding To, then Cc, then Bcc. Adding to it or
        /// removing from it leaves the message's own lists as they are.
        /// </summary>
        public AddressCollection Recipients
		{
			get
			{
			AddressCollection recipients = new AddressCollection();
			recipients.AddRange(To);
			recipients.AddRange(Cc);
			recipients.AddRange(Bcc);
			return recipients;
			}
		}
        public bool AutoTextBody
		{
			get { return autoTextBody; }
			set { autoTextBody=value; }
		}
        /// <summary>
        /// The value is used as a String.Format template with the boundary index as argument 0.
        /// BuildMimeTree and ParseMimePart both read it, and setting Style replaces it.
        /// </summary>
        public string MimeSplitor
		{
			get { return mimeSplitor; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("MimeSplitor");
				}
				mimeSplitor=value;
			}
		}
        public MailPriority Priority
		{
			get { return priority; }
			set
			{
				priority=value;
				UpdatePriorityHeaders(null);
			}
		}
        /// <summary>
        /// Rebuilds the header template, discarding every custom or loaded header, and replaces the
        /// boundary template. Set Style before adding headers or loading a message.
        /// </summary>
        public QuoteStyle Style
		{
			get { return style; }
			set
			{
				style=value;
				InitHeaders(style,null);
				mimeSplitor=MakeBoundaryTemplate(style);
			}
		}
        public BodyEncoding TransferEncoding
		{
			get { return transferEncoding; }
			set { transferEncoding=value; }
		}
        public TransferEncoding HeaderEncoding
		{
			get { return headerEncoding; }
			set { headerEncoding =value; }
		}	
        public TransferEncoding AttachmentHeaderEncoding
		{
			get { return attachmentHeaderEncoding; }
			set { attachmentHeaderEncoding =value; }
		}	
        /// <summary>
        /// Finds name=value in an HTML tag. The name must follow a space, tab or LF and must match
        /// with the same case. start is set just after the name and end just after the value, so a
        /// caller can replace the text between them. In &lt;img src="a.png"&gt;, start is 8, end is
        /// 16, and value is "a.png" with its quotes.
        /// </summary>
        private bool FindAttribute(string text, string name, ref string value, ref int start, ref int end)
		{
			value="";
			int pos=0;
			int nameStart;
			int l,ll;
			bool found=false;
			
			while((nameStart=text.IndexOfAny(" \t\n".ToCharArray(),pos))!=-1)
			{
				nameStart++;
				pos=nameStart;
				// A name found at the last character can have no value, so the search stops there.
				if(nameStart>=text.Length-1)
					break;
				if(String.Compare(text,nameStart,name,0,name.Length)==0)
				{
					l=nameStart+name.Length;
					ll=0;
					for(int i=l;i<text.Length;i++)
					{
						char ch=text[i];
						if(ch==' '||ch=='\t'||ch=='\r'||ch=='\n'||ch=='=')
						{
							ll++;
							continue;
						}
						else
						{
							break;
						}
					}
					// The characters between the name and the value must trim down to one
					// character, the '='. Otherwise the search goes on from after them.
					if(ll!=0)
					{
						if(text.Substring(l,ll).Trim("\r\n \t".ToCharArray()).Length!=1)
						{
							pos=l+ll;
							continue;
						}
						start=l;
						l+=ll;
						// A quoted value runs to its closing quote, which is included. An unquoted
						// value ends at whitespace or '>'.
						if(text[l]=='\"')
						{
							ll=text.IndexOf('\"',l+1);
							ll++;
						}
						else
						{
							ll=text.IndexOfAny(" \t\n>".ToCharArray(),l);
						}
						// A value whose end is not found counts as no value.
						if(ll<l)
							break;
						end=ll;
						found=true;
						value=text.Substring(l,ll-l);
					}
					// A longer name that starts with this one, such as srcset for src, is passed over.
					else
						continue;
					break;					
				}
			}	
			return found;
		}
        #region Inter methods
        /// <summary>
        /// Replaces a &lt;link&gt; tag with the referenced stylesheet inside a &lt;style&gt;
        /// element. The href is resolved against basePath and read with charset. A missing href or
        /// a failed read returns "", which leaves the tag in place.
        /// </summary>
        private async Task<string> ImportStylesheetAsync(string tag, string basePath, HtmlImportOptions options)
        {
            int iHrefStart = 0;
            int iHrefEnd = 0;
            string strHref = "";

            if (!FindAttribute(tag, "href", ref strHref, ref iHrefStart, ref iHrefEnd))
                return "";
            strHref = strHref.Trim("\" \t\r\n".ToCharArray());

            string filePath = Base64Helper.ResolvePath(strHref, basePath);
            string css = "";

            try
            {
                css = await Base64Helper.ReadTextAsync(filePath, Encoding.GetEncoding(charset));
                css = "<style>\r\n" + css + "</style>\r\n";
            }
            catch (Exception)
            {
            }
            return css;
        }
        /// <summary>
        /// Returns the tag with its src changed to "cid:" plus an attachment's Content-ID, or "" to
        /// leave the tag unchanged. Three sources are handled: base64 data: URIs, http links and
        /// local paths, each only when the matching option is set.
        /// </summary>
        private async Task<string> ImportPictureAsync(string tag, string basePath, HtmlImportOptions options, int index)
        {
            string result = "";
            string attachName;
            string strName;

            int iSrcStart = 0;
            int iSrcEnd = 0;
            string strImg = "";
            if (!FindAttribute(tag, "src", ref strImg, ref iSrcStart, ref iSrcEnd))
                return result;
            strImg = strImg.Trim(" \"".ToCharArray());
            
            string src = strImg;
            string httpScheme = "http";

            Attachment att = null;
            // data: URIs count as local pictures. Only base64 payloads are decoded; other data:
            // forms return "".
            if (String.Compare(src, 0, "data:", 0, "data:".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if ((options & HtmlImportOptions.ImportLocalPictures) != HtmlImportOptions.ImportLocalPictures)
                    return result;
                string base64 = src.Substring("data:".Length);
                int pos = base64.IndexOf(';');
                if (pos != -1)
                {
                    string mimeType = base64.Substring(0, pos);
                    base64 = base64.Substring(pos + 1).Trim();
                    if (String.Compare(base64, 0, "base64,", 0, "base64,".Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        base64 = base64.Substring("base64,".Length).Trim();
                        att = new Attachment();
                        att.HeaderEncoding = attachmentHeaderEncoding;
                        att.Charset = charset;
                        att.Headers.ReplaceHeader("Content-Type", mimeType);
                        att.Headers.ReplaceHeader("Content-Transfer-Encoding", "base64");
                        string postFix = mimeType;
                        pos = postFix.IndexOf('/');
                        if (pos != -1)
                            postFix = postFix.Substring(pos + 1);
                        if (String.Compare(postFix, "jpeg", StringComparison.OrdinalIgnoreCase) == 0)
                            postFix = "jpg";
                        string strFileName = "";
                        string alt = "";
                        int iAltPos = 0;
                        int iAltEnd = 0;
                        // The file name comes from alt when present: alt "images/logo" with
                        // image/png becomes "logo.png". Without alt the name is "unknown" plus
                        // index and the extension, such as "unknown0.png". image/jpeg maps to
                        // ".jpg".
                        if (FindAttribute(tag, "alt", ref alt, ref iAltPos, ref iAltEnd))
                        {
                            alt = alt.Trim("\" \t".ToCharArray());
                            pos = alt.LastIndexOfAny("/\\".ToCharArray());
                            if (pos != -1)
                                alt = alt.Substring(pos + 1);
                            alt = alt.Trim(". \t".ToCharArray());
                            if (alt.Length < postFix.Length || alt.IndexOf('.') == -1)
                                alt += "." + postFix;
                            strFileName = alt;
                        }
                        else
                        {
                            strFileName = "unknown" + index.ToString() + "." + postFix;
                        }
                        byte[] dataTemp = null;
                        char[] chs = base64.ToCharArray();
                        // The first call sizes the output and the second decodes into it.
                        dataTemp = new byte[Base64Helper.DecodeBase64(Encoding.UTF8.GetBytes(chs, 0, chs.Length), ref dataTemp)];
                        Base64Helper.DecodeBase64(Encoding.UTF8.GetBytes(chs, 0, chs.Length), ref dataTemp);

                        att.Load(strFileName, dataTemp);
                        if (att.ContentID.Length == 0)
                        {
                            att.ContentID = Guid.NewGuid().ToString();
                            att.Headers.ReplaceHeader("Content-Disposition", "inline");
                        }
                        MimeParts.Add(att);
                        string newsrc = String.Format("=\"cid:{0}\" ", att.ContentID);
                        result = tag.Substring(0, iSrcStart);
                        result += newsrc;
                        result += tag.Substring(iSrcEnd);
                    }
                }
                return result;
            }
            string srcFileName = Base64Helper.GetFileName(src);
            if (String.Compare(src, 0, "file://", 0, "file://".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                src = src.Substring("file://".Length);
                int i;
                for (i = 0; i < src.Length; i++)
                {
                    if (src[i] != '\\' && src[i] != '/')
                        break;
                }
                if (i > 0)
                    src = src.Substring(i);
                src = src.Replace("/", "\\");
            }
            bool bInsert = true;
            string resolvedSrc = Base64Helper.ResolvePath(src,basePath);
            // Without ImportHttpPictures, sources starting with "http" are skipped, which covers
            // https. Without ImportLocalPictures, every other source is skipped.
            if ((options & HtmlImportOptions.ImportHttpPictures) != HtmlImportOptions.ImportHttpPictures)
            {
                if (String.Compare(resolvedSrc, 0, httpScheme, 0, httpScheme.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    bInsert = false;
            }
            if ((options & HtmlImportOptions.ImportLocalPictures) != HtmlImportOptions.ImportLocalPictures)
            {
                if (String.Compare(resolvedSrc, 0, httpScheme, 0, httpScheme.Length, StringComparison.OrdinalIgnoreCase) != 0)
                    bInsert = false;
            }

            if (!bInsert)
                return result;
            // &amp; and, for local paths, %20 are restored so the name matches the real file.
            strName = resolvedSrc.Replace("&amp;", "&");
            if (String.Compare(resolvedSrc, 0, httpScheme, 0, httpScheme.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (resolvedSrc.IndexOf("%20")!=-1)
                {
                    strName = strName.Replace("%20", " ");
                }
            }

            bool bThrowException = (options & HtmlImportOptions.ErrorThrowException)==HtmlImportOptions.ErrorThrowException;
            // binding image
            int existingIndex = MimeParts.ExistSource(strName);
            if (existingIndex == -1)
            {
                att = new Attachment();
                att.HeaderEncoding = attachmentHeaderEncoding;
                att.Charset = charset;

                try
                {
                    await att.LoadAsync(strName);
                }
                catch (Exception ex)
                {
                    // With ErrorThrowException a load error ends the whole import. Otherwise the
                    // tag stays as it was.
                    if (bThrowException)
                        throw ex;
                    return result;
                }

                attachName = srcFileName;
                int copyNumber = 1;
                // Clashing names get a copy number. A second "logo.png" becomes "logo(1).png" and
                // a third "logo(2).png"; a name without an extension becomes, for example,
                // "logo(1)".
                while(MimeParts.ExistAttachment(attachName)!=-1)
                {
                    int iPos=srcFileName.LastIndexOf('.');
                    string path=srcFileName;
                    string type="";
                    if(iPos!=-1 && iPos!=srcFileName.Length-1)
                    {
                        path=srcFileName.Substring(0,iPos);
                        type=srcFileName.Substring(iPos+1);
                        attachName=String.Format("{0}({1}).{2}",path,copyNumber,type);
                    }
                    else
                    {
                        attachName=String.Format("{0}({1})",srcFileName,copyNumber);
                    }
                    copyNumber++;
                }

                att.Name=attachName;								
                MimeParts.Add(att);
            }
            else
            {
                att = MimeParts[existingIndex] as Attachment;
            }
            // A part that already has a Content-ID keeps it. One without gets a new GUID and is
            // marked inline.
            if(att.ContentID.Length==0)
            {
                att.ContentID=Guid.NewGuid().ToString();
                att.Headers.ReplaceHeader("Content-Disposition","inline");
            }
            string strnew = String.Format("=\"cid:{0}\" ", att.ContentID);
            result = tag.Substring(0,iSrcStart);
            result += strnew;
            result += tag.Substring(iSrcEnd);				
            return result;
        }

        public IAsyncAction ImportHtmlAsync(string source, string basePath, HtmlImportOptions options)
        {
            lastErrorMessage = "";
            // Clears lastErrorMessage, then runs the import on a task.
            return AsyncInfo.Run(cancellationToken => ImportHtmlInternalAsync(source, basePath, options));
        }

        /// <summary>
        /// Rewrites source into htmlBody, replacing picture tags with cid: references and
        /// &lt;link&gt; tags with inline styles. With neither picture option nor ImportCss set,
        /// source is stored unchanged.
        /// </summary>
        private async Task ImportHtmlInternalAsync(string source, string basePath, HtmlImportOptions options)
        {
            try
            {
                bool importPictures = false;
                bool importCss = false;
                if ((options & HtmlImportOptions.ImportLocalPictures) == HtmlImportOptions.ImportLocalPictures)
                    importPictures = true;
                else if ((options & HtmlImportOptions.ImportHttpPictures) == HtmlImportOptions.ImportHttpPictures)
                    importPictures = true;
                if ((options & HtmlImportOptions.ImportCss) == HtmlImportOptions.ImportCss)
                    importCss = true;

                if (!importCss && !importPictures)
                {
                    htmlBody = source;
                    return;
                }

                int tagStart = -1;
                int searchPos = 0;
                string rest = source;
                string result = "";
                int index = 0;
                // After each replacement, the text before the tag and the replacement are moved
                // into result, and the search restarts at the beginning of what is left. Replaced
                // text is therefore never scanned twice.
                while ((tagStart = rest.IndexOf('<', searchPos)) != -1)
                {
                    searchPos = tagStart + 1;
                    bool isPicture = importPictures
                        && (String.Compare(rest, tagStart, "<img", 0, "<img".Length, StringComparison.OrdinalIgnoreCase) == 0
                        || String.Compare(rest, tagStart, "<v:imagedata", 0, "<v:imagedata".Length, StringComparison.OrdinalIgnoreCase) == 0);
                    // Any <link> tag is treated as a stylesheet. Picture tags are <img> and
                    // <v:imagedata>.
                    bool isLink = !isPicture && importCss
                        && String.Compare(rest, tagStart, "<link", 0, "<link".Length, StringComparison.OrdinalIgnoreCase) == 0;

                    int tagEnd = rest.IndexOf('>', searchPos);
                    // A tag without '>' ends the scan, and the rest is appended as it is.
                    if (tagEnd == -1)
                        break;
                    tagEnd++;
                    searchPos = tagEnd;
                    if (!isPicture && !isLink)
                        continue;

                    string tag = rest.Substring(tagStart, tagEnd - tagStart);
                    string replaced;
                    if (isPicture)
                        replaced = await ImportPictureAsync(tag, basePath, options, index);
                    else
                        replaced = await ImportStylesheetAsync(tag, basePath, options);
                    // An empty replacement leaves the tag in place and does not advance index.
                    // index therefore counts replaced tags, and it is used in the names of unnamed
                    // pictures.
                    if (replaced.Length == 0)
                        continue;

                    index++;
                    result += rest.Substring(0, tagStart);
                    result += replaced;
                    rest = rest.Substring(tagEnd);
                    searchPos = 0;
                }
                result += rest;
                htmlBody = result;
            }
            catch (Exception ex)
            {
                lastErrorMessage = ex.Message;
                throw ex;
            }
        }
    
        internal string MapAppPath(string path)
		{
			string strVal=path;
            
            if (strVal.IndexOfAny("\\/".ToCharArray()) == -1)
            {
                strVal = Package.Current.InstalledLocation.Path + "\\" + strVal;
                strVal = strVal.Replace("/", "\\");
                return strVal;
            }

			if (strVal.IndexOf(":") == -1 && strVal.Length> 0)
			{
				if (strVal[0] == '/')
					strVal = "ms-appx://" + strVal;
				else
					strVal = "ms-appx:///" + strVal;
			}


            // These prefix tests are case-sensitive.
            if (String.Compare(strVal, 0, "ms-appx:/", 0, "ms-appx:/".Length) == 0)
            {
                strVal = strVal.Substring("ms-appx:/".Length);
                int i;
                for (i = 0; i < strVal.Length; i++)
                {
                    if (strVal[i] != '\\' && strVal[i] != '/')
                        break;
                }
                if (i > 0)
                    strVal = strVal.Substring(i);
                strVal = Package.Current.InstalledLocation.Path + "\\" + strVal;
                strVal = strVal.Replace("/", "\\");
            }
            else if (String.Compare(strVal, 0, "ms-appdata:///local/", 0, "ms-appdata:///local/".Length) == 0)
            {
                strVal = strVal.Substring("ms-appdata:///local/".Length);
                strVal = ApplicationData.Current.LocalFolder.Path + "\\" + strVal;
                strVal = strVal.Replace("/", "\\");
            }
            else if (String.Compare(strVal, 0, "ms-appdata:///temp/", 0, "ms-appdata:///temp/".Length) == 0)
            {
                strVal = strVal.Substring("ms-appdata:///temp/".Length);
                strVal = ApplicationData.Current.TemporaryFolder.Path + "\\" + strVal;
                strVal = strVal.Replace("/", "\\");
            }
            else if (String.Compare(strVal, 0, "ms-appdata:///roaming/", 0, "ms-appdata:///roaming/".Length) == 0)
            {
                strVal = strVal.Substring("ms-appdata:///roaming/".Length);
                strVal = ApplicationData.Current.RoamingFolder.Path + "\\" + strVal;
                strVal = strVal.Replace("/", "\\");
            }
            return strVal;
		}
        public IAsyncAction SaveAsAsync(String fileName, bool overwrite)
		{
            return AsyncInfo.Run(cancellationToken => SaveAsInternalAsync(fileName,overwrite));
		}
        /// <summary>
        /// Writes EncodedContent to fileName after MapAppPath. A path with no slash throws
        /// FileNotFoundException. overwrite chooses between replacing an existing file and failing
        /// when one exists.
        /// </summary>
        private async Task SaveAsInternalAsync(string fileName, bool overwrite)
		{
			try
			{
                IsLicensed();
				fileName = MapAppPath(fileName);
				
				int ipos=fileName.LastIndexOfAny("\\/".ToCharArray());
				if(ipos==-1)
					throw new FileNotFoundException();

				string strFolder=fileName.Substring(0,ipos);
                string strFile = fileName.Substring(ipos + 1);
				StorageFolder pFolder=await StorageFolder.GetFolderFromPathAsync(strFolder);
				StorageFile pFile=await pFolder.CreateFileAsync(strFile,overwrite?CreationCollisionOption.ReplaceExisting:CreationCollisionOption.FailIfExists);
				// Bcc is written into Headers only for this save and emptied afterwards, on
				// success and on error, so later builds of the content see it empty.
				if(Bcc.Count>0)
					Headers.ReplaceHeader("Bcc",Bcc.ToEncodedString(HeaderEncoding,charset));
				
                await Windows.Storage.FileIO.WriteBytesAsync(pFile, EncodedContent);

				Headers.ReplaceHeader("Bcc","");
			}
			catch(Exception ex)
			{
				Headers.ReplaceHeader("Bcc","");
				lastErrorMessage=ex.Message;
				throw ex;
			}
		}
        /// <summary>
        /// Appends part to data starting at length, growing data whenever a piece does not fit. For
        /// the root, the template headers from BuildHeaders come first, and the part's own headers
        /// take the place of the template's Content-Type entry, followed by the template headers
        /// after it. A leaf then writes its encoded content; a container writes each child between
        /// "--boundary" lines and ends with "--boundary--".
        /// </summary>
        private void WriteMimePart(IMimePartPtr part, bool isRoot, ref byte[] data, ref int length)
		{
			byte[] body=new byte[0];
			byte[] buffer=null;

            Encoding enc = Encoding.GetEncoding(charset);
			IMimePartPtr pMime=part;

			int iContentType=-1;
			HeaderCollection2 hdr=null;
			if(isRoot)
			{
				hdr=BuildHeaders();
				iContentType=hdr.SearchKey("Content-Type");
				if(iContentType==-1)
				{
					body=enc.GetBytes(hdr.ToString());
					if(body.Length+length>data.Length)
					{
						buffer=new byte[body.Length+length];
						Buffer.BlockCopy(data,0,buffer,0,length);
						data=buffer;
						buffer=null;
					}
					Buffer.BlockCopy(body,0,data,length,body.Length);
					length+=body.Length;
				}
				else
				{
					body=enc.GetBytes(hdr.ToString(0,iContentType));
					if(body.Length+length>data.Length)
					{
						buffer=new byte[body.Length+length];
						Buffer.BlockCopy(data,0,buffer,0,length);
						data=buffer;
						buffer=null;
					}
					Buffer.BlockCopy(body,0,data,length,body.Length);
					length+=body.Length;
				}
			}

            body = enc.GetBytes(pMime.Headers.ToString());
			if(body.Length+length>data.Length)
			{
				buffer=new byte[body.Length+length];
				Buffer.BlockCopy(data,0,buffer,0,length);
				data=buffer;
				buffer=null;
			}

			Buffer.BlockCopy(body,0,data,length,body.Length);
			length+=body.Length;

			if(iContentType!=-1)
			{
                body = enc.GetBytes(hdr.ToString(iContentType + 1, hdr.Count));
				if(body.Length+length>data.Length)
				{
					buffer=new byte[body.Length+length];
					Buffer.BlockCopy(data,0,buffer,0,length);
					data=buffer;
					buffer=null;
				}
				Buffer.BlockCopy(body,0,data,length,body.Length);
				length+=body.Length;
			}

            body = enc.GetBytes(Base64Helper.LineBreak);
			if(body.Length+length>data.Length)
			{
				buffer=new byte[body.Length+length];
				Buffer.BlockCopy(data,0,buffer,0,length);
				data=buffer;
				buffer=null;
			}

			Buffer.BlockCopy(body,0,data,length,body.Length);
			length+=body.Length;

			MimePartCollection2 pMimes=pMime.MimeParts;
			if(pMimes.Count==0)
			{
				body=pMime.EncodedContent;
				if(body.Length+length>data.Length)
				{
						buffer=new byte[body.Length+length];
						Buffer.BlockCopy(data,0,buffer,0,length);
						data=buffer;
						buffer=null;
				}
				Buffer.BlockCopy(body,0,data,length,body.Length);
				length+=body.Length;
				return;
			}

			if(isRoot)
			{
                // The preamble line goes only into the top-level container.
                body = enc.GetBytes("This is a multi-part message in MIME format." + Base64Helper.LineBreak);
				if(body.Length+length>data.Length)
				{
					buffer=new byte[body.Length+length];
					Buffer.BlockCopy(data,0,buffer,0,length);
					data=buffer;
					buffer=null;
				}
				Buffer.BlockCopy(body,0,data,length,body.Length);
				length+=body.Length;
			}

            body = enc.GetBytes(Base64Helper.LineBreak);
			if(body.Length+length>data.Length)
			{
				buffer=new byte[body.Length+length];
				Buffer.BlockCopy(data,0,buffer,0,length);
				data=buffer;
				buffer=null;
			}

			Buffer.BlockCopy(body,0,data,length,body.Length);
			length+=body.Length;

			int i,count;
			count=pMimes.Count;
			for(i=0;i<count;i++)
			{
                // Delimiter lines are written as UTF-8, whatever charset is.
                body = Encoding.UTF8.GetBytes("--" + pMime.Boundary + Base64Helper.LineBreak);
				if(body.Length+length>data.Length)
				{
					buffer=new byte[body.Length+length];
					Buffer.BlockCopy(data,0,buffer,0,length);
					data=buffer;
					buffer=null;
				}
				Buffer.BlockCopy(body,0,data,length,body.Length);
				length+=body.Length;
				WriteMimePart(pMimes[i],false,ref data,ref length);
                body = enc.GetBytes(Base64Helper.LineBreak);
				if(body.Length+length>data.Length)
				{
					buffer=new byte[body.Length+length];
					Buffer.BlockCopy(data,0,buffer,0,length);
					data=buffer;
					buffer=null;
				}
				Buffer.BlockCopy(body,0,data,length,body.Length);
				length+=body.Length;
			}
            body = Encoding.UTF8.GetBytes("--" + pMime.Boundary + "--" + Base64Helper.LineBreak);
			if(body.Length+length>data.Length)
			{
				buffer=new byte[body.Length+length];
				Buffer.BlockCopy(data,0,buffer,0,length);
				data=buffer;
				buffer=null;
			}
			Buffer.BlockCopy(body,0,data,length,body.Length);
			length+=body.Length;
		}
        /// <summary>
        /// Copy of Headers with empty entries filled from the properties; a value already set in
        /// Headers wins. Sender, Reply-To and the read receipt header are added only when there is
        /// an address. Signature headers are removed from the copy and X-DK-File is emptied.
        /// </summary>
        private HeaderCollection2 BuildHeaders()
		{
			HeaderCollection2 builder=Headers.Copy();
			if(builder.GetValueOfKey("From").Length==0)
			{
				builder.ReplaceHeader(new HeaderItem2("From",From.ToEncodedString(HeaderEncoding,charset)));
			}

			if(builder.GetValueOfKey("Sender").Length==0&&Sender.Address.Length>0)
			{
				builder.ReplaceHeader(new HeaderItem2("Sender",Sender.ToEncodedString(HeaderEncoding, charset)));
			}

			if(builder.GetValueOfKey("Reply-To").Length==0&&ReplyTo.Address.Length>0)
			{
				builder.ReplaceHeader(new HeaderItem2("Reply-To",ReplyTo.ToEncodedString(HeaderEncoding, charset)));
			}

			if(builder.GetValueOfKey("To").Length==0)
			{
				builder.ReplaceHeader(new HeaderItem2("To",To.ToEncodedString(HeaderEncoding,charset)));	
			}
			if(builder.GetValueOfKey("Cc").Length==0)
			{
				builder.ReplaceHeader(new HeaderItem2("Cc",Cc.ToEncodedString(HeaderEncoding,charset)));	
			}

			if(builder.GetValueOfKey("Subject").Length==0)
			{
                builder.ReplaceHeader(new HeaderItem2("Subject", Base64Helper.EncodeHeaderText(Subject, charset, HeaderEncoding)));
			}

		
			if(builder.GetValueOfKey("Message-ID").Length==0)
			{
				builder.ReplaceHeader("Message-ID",MessageID);
			}

			if(builder.GetValueOfKey("Date").Length==0)
			{
                    System.Globalization.CultureInfo ciCurr = new System.Globalization.CultureInfo("en-US");
                    // The en-US culture gives English day and month names. zzz yields an offset
                    // such as "+08:00", and removing the character three places from the end turns
                    // it into "+0800".
                    string strDate = Date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", ciCurr);
                    strDate = strDate.Remove(strDate.Length-3,1);
                    builder.ReplaceHeader("Date", strDate); 
			}

			if(builder.GetValueOfKey("Disposition-Notification-To").Length==0)
			{
				if(readReceipt&&From.Address.Length>0)
				{
					builder.ReplaceHeader(new HeaderItem2("Disposition-Notification-To",From.ToEncodedString(HeaderEncoding,charset)));
				}
			}

			builder.ReplaceHeader("X-DK-File","");
			builder.RemoveKey("DKIM-Signature");
			builder.RemoveKey("DomainKey-Signature");
			return builder;
		}
        /// <summary>
        /// Computes the byte count for EncodedContent by walking the tree in the same order as
        /// WriteMimePart. Any change to what WriteMimePart writes has to be made here as well.
        /// </summary>
        private int GetEncodedSize(IMimePartPtr part, bool isRoot)
		{
            Encoding enc = Encoding.GetEncoding(charset);
			IMimePartPtr pMime=part;

			int nSize=0;
			int iContentType=-1;
			HeaderCollection2 hdr=null;
			if(isRoot)
			{
				hdr=BuildHeaders();
				iContentType=hdr.SearchKey("Content-Type");
				if(iContentType==-1)
				{
					nSize+=enc.GetBytes(hdr.ToString()).Length;
				}
				else
				{
					nSize+=enc.GetBytes(hdr.ToString(0,iContentType)).Length;
				}
			}

			nSize+=pMime.Headers.ToString().Length;
			if(iContentType!=-1)
			{
				nSize+=hdr.ToString(iContentType+1,hdr.Count).Length;
			}			
			nSize+=Base64Helper.LineBreak.Length;

			MimePartCollection2 pMimes=pMime.MimeParts;
			if(pMimes.Count==0)
			{
				nSize+=pMime.EncodedLength;
				return nSize;
			}

			if(isRoot)
			{
				nSize+=("This is a multi-part message in MIME format." + Base64Helper.LineBreak).Length;
			}
			nSize+=Base64Helper.LineBreak.Length;

			int i,count;
			count=pMimes.Count;
			for(i=0;i<count;i++)
			{
				nSize+="--".Length;
				nSize+=pMime.Boundary.Length;
				nSize+=Base64Helper.LineBreak.Length;
				nSize+=GetEncodedSize(pMimes[i],false);
				nSize+=Base64Helper.LineBreak.Length;
			}
			nSize+="--".Length;
			nSize+=pMime.Boundary.Length;
			nSize+="--".Length;
			nSize+=Base64Helper.LineBreak.Length;

			return nSize;
		}
        /// <summary>
        /// Builds the tree to encode, and returns null until all licenseCheck flags are set. Text
        /// and HTML together go into one container with boundary index 0, and a single body becomes
        /// one part. A calendar with a METHOD adds a text/calendar part beside the body. In related
        /// mode, the body and the parts with a Content-ID share a container with index 2, other
        /// parts follow under the root (index 1), and a root with one child becomes that child.
        /// </summary>
        private IMimePartPtr BuildMimeTree()
		{
			if(!((licenseCheck1 && licenseCheck2 && licenseCheck3 && licenseCheck4 && licenseCheck5)))
				return null;
			
            Encoding enc = Encoding.GetEncoding(charset);
			IMimePartPtr pRoot=new MimePart2();
			IMimePartPtr pBody=new MimePart2();
			string strTextType = String.Format("text/plain;{0}charset=\"{1}\"", Base64Helper.HeaderFold, charset);
			string strHtmlType= String.Format("text/html;{0}charset=\"{1}\"", Base64Helper.HeaderFold, charset);

			// AutoTextBody adds a plain text version made from the HTML when no text body was
			// given; one made before is made again from the current HTML.
			if(textBodyFromHtml)
				textBody="";
			if(htmlBody.Length>0 && textBody.Length==0 && autoTextBody)
			{
				textBody=HtmlToText(htmlBody);
				textBodyFromHtml=true;
			}

            // These normalizations write back into htmlBody and textBody, so after the first
            // encode the properties hold CRLF text.
            if(htmlBody.Length>0 && transferEncoding!=BodyEncoding.EncodingBase64)
			{
                htmlBody = NormalizeLineBreaks(htmlBody);
			}

			if(textBody.Length>0&&transferEncoding!=BodyEncoding.EncodingBase64)
			{
                textBody = NormalizeLineBreaks(textBody); 
			}

			bool bIncludeBody=true;
			IMimePartPtr pCalendar=null;
			string strCalendarMethod="";
			// The calendar is the first attachment whose name ends in ".ics", compared ignoring
			// case.
			if(autoCalendar && bIncludeBody)
			{
				string strExtension="";
				for(int i=0,j=MimeParts.Count;i<j;i++)
				{
					pCalendar=MimeParts[i];
                    strExtension = pCalendar.Name;
					int pos=strExtension.LastIndexOf('.');
					if(pos!=-1)
						strExtension=strExtension.Substring(pos);
					if(String.Compare(strExtension,".ics",StringComparison.OrdinalIgnoreCase)==0)
					{
						break;
					}
					else
					{
						pCalendar=null;
					}
				}
				if(pCalendar!=null)
				{
					int istart=0;
					int iend=0;

                    // METHOD is read from the .ics content as if it were a header. Without a
                    // METHOD, or with reportType set, no calendar part is made.
                    Base64Helper.TryGetHeader(pCalendar.UnencodeContent, "METHOD", ref strCalendarMethod, ref istart, ref iend);
				}
			}

			if(strCalendarMethod.Length==0 || reportType.Length>0)
			{
				pCalendar=null;	
			}

			// With a calendar and other attachments but no bodies, a single space becomes the text
			// body so that the body and the calendar still go out. This writes into textBody.
			if(pCalendar!=null && MimeParts.Count>1 && textBody.Length==0 && htmlBody.Length==0)
			{
				textBody=" ";
			}

			if(textBody.Length>0 && htmlBody.Length>0)
			{
				MimePart2 pText=new MimePart2();
				pText.TransferEncoding=TransferEncoding;
				pText.Headers.ReplaceHeader(new HeaderItem2("Content-Type",strTextType));
				pText.UnencodeContent=enc.GetBytes(textBody);
				pText.Charset=charset;
                pBody.MimeParts.Add(pText);

				MimePart2 pHtml=new MimePart2();
				pHtml.TransferEncoding=TransferEncoding;
				pHtml.Headers.ReplaceHeader(new HeaderItem2("Content-Type",strHtmlType));
				pHtml.UnencodeContent=enc.GetBytes(htmlBody);
				pHtml.Charset=charset;
				pBody.MimeParts.Add(pHtml);	

				if(pCalendar!=null)
				{
                    MimePart2 pCalendarBody = new MimePart2();
					pCalendarBody.TransferEncoding=BodyEncoding.EncodingBase64;
					pCalendarBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type", String.Format("text/calendar; charset={0}; method={1}",charset,strCalendarMethod)));
					pCalendarBody.UnencodeContent=pCalendar.UnencodeContent;
					pCalendarBody.Charset=charset;
					pBody.MimeParts.Add(pCalendarBody);
				}
                // The body container gets boundary index 0.
                pBody.Boundary = String.Format(mimeSplitor, "0");
			}
			else if(htmlBody.Length>0&&textBody.Length==0)
			{
				pBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type",strHtmlType));
				pBody.TransferEncoding=TransferEncoding;
				pBody.Charset=charset;
                pBody.UnencodeContent = enc.GetBytes(htmlBody);	

				if(pCalendar!=null)
				{
					MimePart2 pCalendarBody=new MimePart2();
					pCalendarBody.TransferEncoding=BodyEncoding.EncodingBase64;
					pCalendarBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type", String.Format("text/calendar; charset={0}; method={1}",charset,strCalendarMethod)));
					pCalendarBody.UnencodeContent=pCalendar.UnencodeContent;
					pCalendarBody.Charset=charset;
                    IMimePartPtr pTmp = pBody;
                    pBody = new MimePart2();
                    pBody.MimeParts.Add(pTmp);
					pBody.MimeParts.Add(pCalendarBody);
                    pBody.Boundary = String.Format(mimeSplitor, "0"); 
				}
			}
			else
			{
				pBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type",strTextType));
				pBody.TransferEncoding=TransferEncoding;
				pBody.Charset=charset;
                pBody.UnencodeContent = enc.GetBytes(textBody);

				// An empty text body is left out when there are attachments, so the message then
				// consists of the attachments alone.
				if(textBody.Length==0 && MimeParts.Count > 0)
				{
					bIncludeBody=false;
				}

				if(pCalendar!=null && bIncludeBody)
				{
					MimePart2 pCalendarBody=new MimePart2();
					pCalendarBody.TransferEncoding=BodyEncoding.EncodingBase64;
					pCalendarBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type", String.Format("text/calendar; charset={0}; method={1}",charset,strCalendarMethod)));
					pCalendarBody.UnencodeContent=pCalendar.UnencodeContent;
					pCalendarBody.Charset=charset;
                    IMimePartPtr pTmp = pBody;
                    pBody = new MimePart2();
                    pBody.MimeParts.Add(pTmp);
					pBody.MimeParts.Add(pCalendarBody);
                    pBody.Boundary = String.Format(mimeSplitor, "0"); 
				}
			}
				
			if(relatedMode)
			{
				if(bIncludeBody)
				{
					IMimePartPtr pRelated=new MimePart2();
					pRelated.MimeParts.Add(pBody);
					for(int i=0,j=MimeParts.Count;i<j;i++)
					{
						IMimePartPtr pTmp=MimeParts[i];
						if(pTmp.ContentID.Length>0)
						{
							pRelated.MimeParts.Add(pTmp);
						}
					}
					// The related container is used only if at least one part has a Content-ID.
					// Otherwise the body goes straight under the root.
					if(pRelated.MimeParts.Count>1)
					{
						pRelated.Boundary = String.Format(mimeSplitor, "2");
						pRoot.MimeParts.Add(pRelated);
					}
					else
					{
						pRoot.MimeParts.Add(pBody);
					}
				}
				for(int i=0,j=MimeParts.Count;i<j;i++)
				{
					IMimePartPtr pTmp=MimeParts[i];
					if(pTmp.ContentID.Length==0)
					{
						pRoot.MimeParts.Add(pTmp);
					}
				}
			}
			else
			{
				if(bIncludeBody)
				{
					pRoot.MimeParts.Add(pBody);
				}
				for(int i=0,j=MimeParts.Count;i<j;i++)
				{
					pRoot.MimeParts.Add(MimeParts[i]);
				}
			}
			
			// Reached only when the .ics is the sole attachment and both bodies are empty. The
			// root then holds just that attachment (when it has no Content-ID). It is removed and
			// replaced by a text/calendar part, and the single-child rule below makes that part
			// the whole message.
			if(pCalendar!=null && !bIncludeBody)
			{
				pRoot.MimeParts.RemoveAt(0);
				IMimePartPtr pCalendarBody=new MimePart2();
				pCalendarBody.TransferEncoding=BodyEncoding.EncodingBase64;
				pCalendarBody.Headers.ReplaceHeader(new HeaderItem2("Content-Type", String.Format("text/calendar; charset={0}; method={1}",charset,strCalendarMethod)));
				pCalendarBody.UnencodeContent=pCalendar.UnencodeContent;
				pCalendarBody.Charset=charset;
				pRoot.MimeParts.Add(pCalendarBody);
			}

			pRoot.ReportType=reportType;
			pRoot.Boundary = String.Format(mimeSplitor, "1"); 
			
			// A root with one child is replaced by that child, so a plain message has no multipart
			// wrapper.
			if(pRoot.MimeParts.Count==1)
			{
				pRoot=pRoot.MimeParts[0];
			}
			return pRoot;
		}
        /// <summary>
        /// Each read rebuilds the tree and its encoding. GetEncodedSize sizes the array before
        /// WriteMimePart fills it.
        /// </summary>
        public byte[] EncodedContent
		{
			get
			{
			IMimePartPtr pRoot=BuildMimeTree();
            int nSize=GetEncodedSize(pRoot,true);
			byte[] body=new byte[nSize];

			int length=0;
			WriteMimePart(pRoot,true,ref body,ref length); 
			return body;
			}
		}

        /// <summary>
        /// GetEncoding throws for an unsupported name, so only usable charsets are stored, in lower
        /// case.
        /// </summary>
        public string Charset
		{
			get { return charset; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("Charset");
				}
				Encoding.GetEncoding(value);	// verify value supported
				charset=value.ToLower();
			}
		}

        /// <summary>
        /// This setter and the other address and text setters below reject null.
        /// </summary>
        public MailAddress2 Sender
		{
			get { return sender; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("Sender");
				}
				sender = value;
			}
		}	

        public MailAddress2 From
		{
			get { return from; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("From");
				}
				from = value;
			}
		}

        public MailAddress2 ReturnPath
		{
			get { return returnPath; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("From");
				}
				returnPath=value;
			}
		}

        public AddressCollection To
		{
			get { return to; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("To");
				}
				to=value;
			}
		}

        public AddressCollection Cc
		{
			get { return cc; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("Cc");
				}
				cc=value;
			}
		}

        public AddressCollection Bcc
		{
			get { return bcc; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("Bcc");
				}
				bcc=value;
			}
		}

        public MailAddress2 ReplyTo
		{
			get { return replyTo; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("ReplyTo");
				}
				replyTo=value;
			}
		}

        public string Subject
		{
			get { return subject; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("Subject");
				}
				subject=value;
			}
		}

        /// <summary>
        /// Clears textBodyFromHtml, so a text the caller sets is kept instead of being rebuilt from
        /// the HTML.
        /// </summary>
        public string TextBody
		{
			get { return textBody; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("TextBody");
				}
				textBody=value;
				textBodyFromHtml=false;
			}
		}

        public IAsyncAction ImportTextBodyAsync(String fileName, HtmlConvertOptions options)
		{
            lastErrorMessage = "";
			return AsyncInfo.Run(cancellationToken => ImportTextBodyInternalAsync(fileName, options));
		}
        /// <summary>
        /// Reads the file with charset. With ConvertHtmlToText, the content is treated as HTML and
        /// reduced by HtmlToText.
        /// </summary>
        private async Task ImportTextBodyInternalAsync(string fileName, HtmlConvertOptions options)
        {
            try
            {
                textBody = await Base64Helper.ReadTextAsync(fileName, Encoding.GetEncoding(charset));
                textBodyFromHtml = false;
                if ((options & HtmlConvertOptions.ConvertHtmlToText) == HtmlConvertOptions.ConvertHtmlToText)
                {
                    textBody = HtmlToText(textBody);
                }
            }
			catch(Exception ex)
			{
				lastErrorMessage=ex.Message;
				throw ex;
			}
		}
        public IAsyncAction ImportHtmlBodyAsync(String fileName, HtmlImportOptions options)
		{
            lastErrorMessage = "";
			return AsyncInfo.Run(cancellationToken => ImportHtmlBodyInternalAsync(fileName,options));
		}
        private async Task ImportHtmlBodyInternalAsync(string fileName, HtmlImportOptions options)
		{
			try
			{
				var html=await Base64Helper.ReadTextAsync(fileName,Encoding.GetEncoding(charset));

                string httpScheme = "http";
                string path = "";
                int pos = fileName.LastIndexOfAny(new char[] { '\\', '/' });
                if (pos > 0 && fileName[pos - 1] == '/')
                    pos = -1;
                if (pos == -1)
                    path = String.Compare(fileName, 0, httpScheme, 0, httpScheme.Length, StringComparison.OrdinalIgnoreCase) == 0 ? fileName : "";
                else
                    path = fileName.Substring(0, pos);
                
				string baseTag="";

                if (String.Compare(fileName, 0, httpScheme, 0, httpScheme.Length, StringComparison.OrdinalIgnoreCase) == 0 )
				{
					baseTag = String.Format("<base href=\"{0}\">",path);		// add base path for http scheme
					html=baseTag+html;
				}

				await ImportHtmlAsync(html,path, options);
			}
			catch(Exception ex)
			{
				lastErrorMessage=ex.Message;
				throw ex;
			}
		}

        /// <summary>
        /// Unlike TextBody, this setter leaves textBodyFromHtml alone; BuildMimeTree rebuilds a
        /// derived text from the new HTML anyway.
        /// </summary>
        public string HtmlBody
		{
			get { return htmlBody; }
			set
			{
				if(value==null)
				{
					throw new ArgumentNullException("HtmlBody");
				}
				htmlBody=value;
			}
		}
        public HeaderCollection2 Headers { get { return headers; } }

        public MimePartCollection2 MimeParts { get { return mimeParts; } }

        #endregion

        /// <summary>
        /// Encoded content for a given send protocol. For ExchangeWebDav, Bcc is written as a plain
        /// comma list of addresses with their angle brackets trimmed; for ExchangeEWS, it is
        /// written as an encoded header. In both cases the Bcc header is emptied after encoding.
        /// Other protocols encode without setting it.
        /// </summary>
        public byte[] u_EncodedContent(SendProtocol protocol)
        {
            if (protocol == SendProtocol.ExchangeWebDav)
            {
                if (bcc.Count > 0)
                {
                    StringBuilder tempbcc = new StringBuilder();
                    for (int i = 0; i < bcc.Count; i++)
                    {
                        MailAddress2 address = bcc[i];
                        tempbcc.Append(address.Address.Trim("<>".ToCharArray()));
                        if (i < bcc.Count - 1)
                        {
                            tempbcc.Append(",");
                        }
                    }
                    Headers.ReplaceHeader("Bcc", tempbcc.ToString());
                }

                byte[] encodedContent = EncodedContent;

                Headers.ReplaceHeader("Bcc", "");

                return encodedContent;

            }
            else if (protocol == SendProtocol.ExchangeEWS)
            {
                if (Bcc.Count > 0)
                {
                    Headers.ReplaceHeader("Bcc", Bcc.ToEncodedString(HeaderEncoding, charset));
                }

                byte[] encodedContent = EncodedContent;

                Headers.ReplaceHeader("Bcc", "");

                return encodedContent;
            }
            return EncodedContent;
        }
    }
}
