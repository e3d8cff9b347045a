using System;

namespace EASendMail
{
    /// <summary>
    /// Address fields are trimmed on every assignment; the name loses angle brackets, quotes and
    /// whitespace at the ends.
    /// </summary>
    public sealed class MailAddress2 : IMailAddress
    {
        private string name;
        string address;
        Certificate certificate;
        private object tag;
        string additional;

        public MailAddress2([System.Runtime.InteropServices.In] string mailbox)
        {
            this.name = "";
            this.address = "";
            certificate = new Certificate();
            this.additional = "";
            string addressPart = "";
            string namePart = "";
            // mailbox = name-addr / addr-spec
            // name-addr = [ display-name ] angle-addr
            // angle-addr = [CFWS] "<" addr-spec ">" [CFWS]
            // display-name = phrase
            int index;
            // Splits at the last "<", so a "<" inside the display name stays in the name; without
            // "<" the whole string is the address.
            index = mailbox.LastIndexOf("<");
            if (index == -1)
            {
                addressPart = mailbox;
            }
            else
            {
                addressPart = mailbox.Substring(index + 1);
                // Text after the closing ">", such as a comment, is not part of the address.
                int close = addressPart.IndexOf('>');
                if (close != -1)
                    addressPart = addressPart.Substring(0, close);
                namePart = mailbox.Substring(0, index);
            }
            // A quoted display name loses the backslashes of its quoted pairs.
            Name = namePart.Trim().StartsWith("\"")
                ? System.Text.RegularExpressions.Regex.Replace(namePart, @"\\(.)", "$1")
                : namePart;
            Address = addressPart;
        }

        public MailAddress2([System.Runtime.InteropServices.In] string displayName, [System.Runtime.InteropServices.In] string emailAddress)
        {
            this.name = "";
            this.address = "";
            this.certificate = new Certificate();
            this.additional = "";
            Name = displayName;
            Address = emailAddress;
        }

        internal object Tag
        {
            get
            {
                return this.tag;
            }

            set
            {
                this.tag = value;
            }
        }

        public static MailAddress2 FromString([System.Runtime.InteropServices.In] string v)
        {
            return new MailAddress2(v);
        }

        /// <summary>
        /// Uses the last "@", so "a@b@host" gives "host"; with no "@" the result is empty.
        /// </summary>
        public string GetAddressDomain()
        {
            string domain = "";
            int atIndex = this.address.LastIndexOf("@");
            if (atIndex != -1)
            {
                domain = this.address.Substring(atIndex + 1);
            }
            return domain;
        }

        public string Additional
        {
            get
            {
                return this.additional;
            }

            set
            {
                if (value == null)
                    throw new ArgumentNullException("Name");
                // Extra text is placed after the address in the recipient command; an empty value
                // leaves it out. A line break inside would end that command early.
                if (value.Trim().IndexOfAny(LineBreakChars) != -1)
                    throw new ArgumentException("Line breaks are not allowed.", "Additional");
                this.additional = value.Trim();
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
                if (value == null)
                    throw new ArgumentNullException("Name");

                this.name = value.Trim(NameTrimChars);
            }
        }

        public string Address
        {
            get
            {
                return this.address;
            }

            set
            {
                if (value == null)
                    throw new ArgumentNullException("Address");

                // The trimmed address is always passed through IdnDomain.ToAscii before it is stored, and
                // UnicodeAddress passes it through IdnDomain.ToUnicode on every read. A line break inside would
                // end the command that carries it early.
                if (value.Trim(AddressTrimChars).IndexOfAny(LineBreakChars) != -1)
                    throw new ArgumentException("Line breaks are not allowed.", "Address");
                this.address = IdnDomain.ToAscii(value.Trim(AddressTrimChars));
            }
        }

        public string UnicodeAddress
        {
            get
            {
                return IdnDomain.ToUnicode(this.address);
            }
        }

        public Certificate Certificate
        {
            get
            {
                return this.certificate;
            }

            set
            {
                this.certificate = value;
            }
        }

        public MailAddress2 Copy()
        {
            // The certificate and tag are shared with the copy, not duplicated.
            MailAddress2 copy = new MailAddress2(this.name, this.address);
            copy.Certificate = this.certificate;
            copy.Additional = this.Additional;
            copy.Tag = this.Tag;
            return copy;
        }

        public string ToRcptToString()
        {

            // Ends with CRLF, so the result can be sent as one complete command line.
            if (this.additional.Length == 0)
                return string.Format("RCPT TO:<{0}>\r\n", this.address);
            else
                return string.Format("RCPT TO:<{0}> {1}\r\n", this.address, this.additional);
        }

        public override string ToString()
        {
            // Without a name only the angle address is written, as "<a@b>".
            if (name.Length != 0)
                return string.Format("{0} <{1}>", QuoteDisplayName(name), this.address);
            else
                return string.Format("<{0}>", this.address);
        }

        // mailbox = name-addr / addr-spec
        // name-addr = [ display-name ] angle-addr
        // angle-addr = [CFWS] "<" addr-spec ">" [CFWS]
        // display-name = phrase 
        // phrase = 1*word / obs-phrase
        // word = atom / quoted-string
        // atom = [CFWS] 1*atext [CFWS]
        // Specials = "(" / ")" / "<" / ">" / "[" / "]" / ":" / ";" / "@" /"\" / "," / "." / DQUOTE
        // atext           =   ALPHA / DIGIT /    ; Any character except controls,
        //    "!" / "#" /        ;  SP, and specials.
        //    "$" / "%" /        ;  Used for atoms
        //    "&" / "'" /
        //    "*" / "+" /
        //    "-" / "/" /
        //    "=" / "?" /
        //    "^" / "_" /
        //    "`" / "{" /
        //    "|" / "}" /
        //    "~" 
        private static string QuoteDisplayName(string displayName)
        {
            if (displayName.Length == 0)
                return displayName;

            // Quotes only when a special character is present; the double quote is not among them,
            // but the Name setter already trims quotes from the ends. Inside the quotes, a
            // backslash or double quote is escaped with a backslash.
            if (displayName.IndexOfAny("()<>[]:;@\\,.".ToCharArray()) == -1)
                return displayName;
            else
                return string.Format("\"{0}\"", displayName.Replace("\\", "\\\\").Replace("\"", "\\\""));
        }

        public string ToEncodedString(TransferEncoding encodingType, string charset)
        {
            if (name.Length != 0)
                return string.Format("{0} <{1}>", QuoteDisplayName(Base64Helper.EncodeHeaderText(name, charset, encodingType)), this.address);
            else
                return string.Format("<{0}>", this.address);
        }

        private static char[] NameTrimChars = new char[] { '<', '>', '\'', '"', ' ', '\t', '\r', '\n' };
        private static char[] LineBreakChars = new char[] { '\r', '\n' };
        private static char[] AddressTrimChars = new char[] { '<', '>', ' ', '\t', '\r', '\n' };
    }
}
