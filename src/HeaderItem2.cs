/*
 * Holds one header field as a key and a value, checking and normalizing both in the property
 * setters that every constructor goes through. Keys are trimmed and must be non-blank with no CR
 * or LF. Values are trimmed, and each inner line break is made to be followed by whitespace so the
 * value stays in folded continuation lines. ToString joins them as "Key: Value".
 */
using System;
using System.Text;

namespace EASendMail
{
    public sealed class HeaderItem2 : IHeaderItem
    {
        string headerKey;
        string headerValue;
        /// <summary>
        /// When set, the collection writes this item even when its value is empty.
        /// </summary>
        bool showAnyway;

        public HeaderItem2([System.Runtime.InteropServices.In] string keyValue)
        {
            this.headerKey = "";
            this.headerValue = "";
            // Splits at the first colon, so "X-Id: a:b" gives key "X-Id" and value "a:b"; the
            // setters then trim both parts.
            int i = keyValue.IndexOf(":");
            // A string with no colon is rejected with an ArgumentNullException naming HeaderItem.
            if (i == -1)
                throw new ArgumentNullException("HeaderItem", "Invalid header string!");

            this.HeaderKey = keyValue.Substring(0, i);
            this.HeaderValue = keyValue.Substring(i + 1);            
        }

        public HeaderItem2([System.Runtime.InteropServices.In] string key, [System.Runtime.InteropServices.In] string value)
        {
            this.headerKey = "";
            this.headerValue = "";
            this.HeaderKey = key;
            this.HeaderValue = value;
        }

        public HeaderItem2([System.Runtime.InteropServices.In] string key, [System.Runtime.InteropServices.In] string value, [System.Runtime.InteropServices.In] bool show)
        {
            this.headerKey = "";
            this.headerValue = "";
            this.HeaderKey = key;
            this.HeaderValue = value;
            this.ShowAnyway = show;
        }

        public static HeaderItem2 FromString([System.Runtime.InteropServices.In] string v)
        {
            return new HeaderItem2(v);
        }

        public string HeaderKey
        {
            get
            {
                return this.headerKey;
            }

            set
            {
                if (value == null)
                    throw new ArgumentNullException("HeaderKey");
                // Blank keys are rejected after trimming; a key with spaces around it is stored
                // trimmed.
                if (value.Trim().Length == 0)
                    throw new ArgumentNullException("HeaderKey");

                char[] newLines = { '\r', '\n' };
                if (value.IndexOfAny(newLines) != -1)
                    throw new System.Exception("HeaderKey can't contain \\r or \\n .");

                this.headerKey = value.Trim();
            }
        }

        public bool ShowAnyway
        {
            get
            {
                return this.showAnyway;
            }

            set
            {
                this.showAnyway = value;
            }
        }

        public string HeaderValue
        {
            get
            {
                return this.headerValue;
            }

            set
            {
                if (value == null)
                    throw new ArgumentNullException("HeaderValue");

                // Outer spaces, tabs and line breaks are removed before folding, so a stored value
                // never begins or ends with a break.
                char[] trimChars = { ' ', '\t', '\r', '\n' };
                StringBuilder result = new StringBuilder(value.Trim(trimChars));
                // Any LF followed by a character other than space or tab gets a tab inserted after
                // it: "a\r\nb" becomes "a\r\n\tb", while "a\r\n b" stays as it is. The i++ skips
                // the new tab, and result.Length is read on each pass so the loop covers the
                // growing text.
                for (int i = 0; i < result.Length; i++)
                {
                    // Header line(s) followed by a CRLF and at least one SPACE or TAB
                    // \r\nMIME-Version: 1.0
                    // \r\nContent-Type: multipart/mixed;
                    // \r\n    boundary="----MIME_BOUNDRY_main_message_thryduncyrb"\r\n
                    if (result[i] == '\n'
                            && i + 1 < result.Length
                            && !(result[i + 1] == ' ' || result[i + 1] == '\t')) // not folded
                        {
                            // insert a '\t' so it follows the folding rule
                            result.Insert(i + 1, '\t');
                            // jump to the character ahead the inserted '\t'
                            i++;
                        }
                    }
                 
                 this.headerValue = result.ToString();                
             }
         }

        public string SubValue(string subKey)
        {
            string ret = "";
            if (subKey == null)
            {
                // With no sub key the whole value is handed to Base64Helper.TryGetMainValue; otherwise
                // Base64Helper.TryGetParameter is given the sub key.
                Base64Helper.TryGetMainValue(this.headerValue, ref ret);
            }
            else
            {
                Base64Helper.TryGetParameter(this.headerValue, subKey, ref ret);
            }
            return ret;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", HeaderKey, HeaderValue);
        }

        /// <summary>
        /// Built with the three-argument constructor so ShowAnyway carries over; the value goes
        /// through the setter again, which leaves an already folded value unchanged.
        /// </summary>
        public HeaderItem2 Copy()
        {
            return new HeaderItem2(this.HeaderKey, this.HeaderValue, this.showAnyway);
        }
    }
}
