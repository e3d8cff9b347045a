using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EASendMail
{
    /// <summary>
    /// The encoders, decoders and header search behind the MIME classes, the defaults they start
    /// from and the licence checks of SmtpMailMessage.
    /// </summary>
    internal static class Base64Helper
    {
        /// <summary>
        /// Line break of MIME text.
        /// </summary>
        public const string LineBreak = "\r\n";

        /// <summary>
        /// Line length of encoded bodies.
        /// </summary>
        public const int LineLength = 76;

        /// <summary>
        /// Folding gap between ';' and the next parameter of a header.
        /// </summary>
        public const string HeaderFold = "\r\n\t";

        private const string QSpecials = "=?_\"()<>[]:;@\\,.";

        private static readonly string[] MimeTypes =
        {
            ".txt", "text/plain", ".htm", "text/html", ".html", "text/html", ".css", "text/css",
            ".xml", "text/xml", ".csv", "text/csv", ".ics", "text/calendar", ".eml", "message/rfc822",
            ".jpg", "image/jpeg", ".jpeg", "image/jpeg", ".gif", "image/gif", ".png", "image/png",
            ".bmp", "image/bmp", ".svg", "image/svg+xml", ".ico", "image/x-icon",
            ".pdf", "application/pdf", ".zip", "application/zip", ".gz", "application/gzip",
            ".json", "application/json", ".js", "application/javascript", ".doc", "application/msword",
            ".xls", "application/vnd.ms-excel", ".mp3", "audio/mpeg", ".wav", "audio/wav", ".mp4", "video/mp4",
        };

        private static readonly Regex EncodedWord = new Regex(
            @"=\?([^?\s]+)\?([bBqQ])\?([^?\s]*)\?=(?:\s+(?==\?[^?\s]+\?[bBqQ]\?[^?\s]*\?=))?",
            RegexOptions.CultureInvariant);

        static Base64Helper()
        {
            // Messages name charsets such as iso-8859-2 or windows-1252 that .NET only knows
            // through the code page provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Default charset of messages and parts.
        /// </summary>
        public static string DefaultCharset()
        {
            return "utf-8";
        }

        /// <summary>
        /// Default HELO/EHLO argument: this machine's host name.
        /// </summary>
        public static string LocalHostName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (SocketException)
            {
                return "localhost";
            }
        }

        /// <summary>
        /// MIME type from the file name's extension.
        /// </summary>
        public static string GetContentType(string fileName)
        {
            int dot = fileName.LastIndexOf('.');
            if (dot != -1)
            {
                string extension = fileName.Substring(dot);
                for (int i = 0; i < MimeTypes.Length; i += 2)
                {
                    if (string.Compare(extension, MimeTypes[i], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return MimeTypes[i + 1];
                    }
                }
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// Content-Transfer-Encoding token of a body encoding.
        /// </summary>
        public static string TransferEncodingName(BodyEncoding encoding)
        {
            switch (encoding)
            {
                case BodyEncoding.Encoding7bit:
                    return "7bit";
                case BodyEncoding.EncodingQuotedPrintable:
                    return "quoted-printable";
                case BodyEncoding.EncodingBase64:
                    return "base64";
                default:
                    return "8bit";
            }
        }

        /// <summary>
        /// Base64 of data in lines of lineLength characters.
        /// </summary>
        public static byte[] EncodeBase64(byte[] data, int lineLength, string lineBreak)
        {
            string text = Convert.ToBase64String(data);
            StringBuilder lines = new StringBuilder(text.Length + (text.Length / lineLength + 1) * lineBreak.Length);
            for (int i = 0; i < text.Length; i += lineLength)
            {
                if (i > 0)
                {
                    lines.Append(lineBreak);
                }
                lines.Append(text, i, Math.Min(lineLength, text.Length - i));
            }
            return Encoding.ASCII.GetBytes(lines.ToString());
        }

        /// <summary>
        /// Quoted-printable. In text mode CRLF stays a hard line break; soft breaks ("=" and the
        /// line break) keep every line within lineLength.
        /// </summary>
        public static string EncodeQuotedPrintable(byte[] data, int lineLength, string lineBreak, EncodingKind kind)
        {
            bool text = kind == EncodingKind.EncodingText;
            StringBuilder result = new StringBuilder(data.Length + data.Length / 3);
            int column = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte c = data[i];
                if (text && IsLineBreak(data, i))
                {
                    result.Append(lineBreak);
                    column = 0;
                    i++;
                    continue;
                }
                bool lineEnd = i + 1 == data.Length || (text && IsLineBreak(data, i + 1));
                string token;
                // A dot at a line start is encoded, so no line of the body can end an SMTP DATA.
                if ((c >= 33 && c <= 126 && c != '=' && !(c == '.' && column == 0)) || ((c == 32 || c == 9) && !lineEnd))
                {
                    token = ((char)c).ToString();
                }
                else
                {
                    token = "=" + c.ToString("X2");
                }
                if (column + token.Length > lineLength - 1)
                {
                    result.Append('=').Append(lineBreak);
                    column = 0;
                }
                result.Append(token);
                column += token.Length;
            }
            return result.ToString();
        }

        private static bool IsLineBreak(byte[] data, int i)
        {
            return i + 1 < data.Length && data[i] == 13 && data[i + 1] == 10;
        }

        /// <summary>
        /// 7bit/8bit text with every line longer than lineLength broken after a space or tab.
        /// </summary>
        public static string WrapLines(string text, int lineLength, string lineBreak)
        {
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    result.Append(lineBreak);
                }
                string line = lines[i];
                int cut;
                while (line.Length > lineLength && (cut = line.LastIndexOfAny(" \t".ToCharArray(), lineLength - 1)) > 0)
                {
                    result.Append(line, 0, cut + 1).Append(lineBreak);
                    line = line.Substring(cut + 1);
                }
                result.Append(line);
            }
            return result.ToString();
        }

        private static int Base64Value(byte c)
        {
            if (c >= 'A' && c <= 'Z') return c - 'A';
            if (c >= 'a' && c <= 'z') return c - 'a' + 26;
            if (c >= '0' && c <= '9') return c - '0' + 52;
            if (c == '+') return 62;
            if (c == '/') return 63;
            return -1;
        }

        private static int HexValue(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Base64 decoding, skipping line breaks and other characters outside the alphabet. With a
        /// null output only the decoded length is returned; otherwise output is filled.
        /// </summary>
        public static int DecodeBase64(byte[] encoded, ref byte[] output)
        {
            int bits = 0;
            int value = 0;
            int count = 0;
            for (int i = 0; i < encoded.Length; i++)
            {
                int v = Base64Value(encoded[i]);
                if (v < 0)
                {
                    continue;
                }
                value = (value << 6) | v;
                bits += 6;
                if (bits >= 8)
                {
                    bits -= 8;
                    if (output != null)
                    {
                        output[count] = (byte)(value >> bits);
                    }
                    value &= (1 << bits) - 1;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Quoted-printable decoding: "=XX" gives the byte, "=" before a line break (a soft
        /// break) is dropped, everything else is kept. Two passes as in DecodeBase64.
        /// </summary>
        public static int DecodeQuotedPrintable(byte[] encoded, ref byte[] output)
        {
            int count = 0;
            for (int i = 0; i < encoded.Length; i++)
            {
                byte c = encoded[i];
                if (c == '=')
                {
                    int next = i + 1;
                    while (next < encoded.Length && (encoded[next] == 32 || encoded[next] == 9))
                    {
                        next++;
                    }
                    if (next == encoded.Length)
                    {
                        break;
                    }
                    if (encoded[next] == 10 || (encoded[next] == 13 && next + 1 < encoded.Length && encoded[next + 1] == 10))
                    {
                        i = encoded[next] == 10 ? next : next + 1;
                        continue;
                    }
                    if (i + 2 < encoded.Length && HexValue(encoded[i + 1]) >= 0 && HexValue(encoded[i + 2]) >= 0)
                    {
                        c = (byte)(HexValue(encoded[i + 1]) * 16 + HexValue(encoded[i + 2]));
                        i += 2;
                    }
                }
                if (output != null)
                {
                    output[count] = c;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// Uudecoding of count bytes at offset: each line starts with its length character; a
        /// line of length 0 ends the data. Two passes as in DecodeBase64.
        /// </summary>
        public static int DecodeUuencode(byte[] buf, int offset, int count, ref byte[] output)
        {
            int total = 0;
            int end = Math.Min(offset + count, buf.Length);
            int pos = offset;
            while (pos < end)
            {
                int eol = pos;
                while (eol < end && buf[eol] != 10)
                {
                    eol++;
                }
                int lineEnd = eol;
                if (lineEnd > pos && buf[lineEnd - 1] == 13)
                {
                    lineEnd--;
                }
                if (lineEnd > pos)
                {
                    int length = (buf[pos] - 32) & 63;
                    if (length == 0)
                    {
                        break;
                    }
                    int src = pos + 1;
                    for (int i = 0; i < length; i += 3, src += 4)
                    {
                        int group = 0;
                        for (int j = 0; j < 4; j++)
                        {
                            group = (group << 6) | (src + j < lineEnd ? (buf[src + j] - 32) & 63 : 0);
                        }
                        for (int j = 0; j < 3 && i + j < length; j++)
                        {
                            if (output != null)
                            {
                                output[total] = (byte)(group >> (16 - 8 * j));
                            }
                            total++;
                        }
                    }
                }
                pos = eol + 1;
            }
            return total;
        }

        /// <summary>
        /// Header text as RFC 2047 encoded words: Auto leaves ASCII as it is and writes other text
        /// in base64 words; quoted-printable and base64 always encode; None writes the text raw.
        /// Each word stays within 75 characters.
        /// </summary>
        public static string EncodeHeaderText(string text, string charset, TransferEncoding encodingType)
        {
            if (encodingType == TransferEncoding.EncodingNone || text.Length == 0)
            {
                return text;
            }
            if (encodingType == TransferEncoding.EncodingAuto)
            {
                bool ascii = true;
                foreach (char c in text)
                {
                    ascii &= c < 128;
                }
                if (ascii)
                {
                    return text;
                }
            }
            bool q = encodingType == TransferEncoding.EncodingQuotedPrintable;
            Encoding encoding = Encoding.GetEncoding(charset);
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int start = i;
                string word = null;
                while (i < text.Length)
                {
                    int next = i + (char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1);
                    string candidate = EncodeWord(text.Substring(start, next - start), encoding, charset, q);
                    if (candidate.Length > 75 && word != null)
                    {
                        break;
                    }
                    word = candidate;
                    i = next;
                }
                if (result.Length > 0)
                {
                    result.Append(' ');
                }
                result.Append(word);
            }
            return result.ToString();
        }

        private static string EncodeWord(string text, Encoding encoding, string charset, bool q)
        {
            byte[] bytes = encoding.GetBytes(text);
            if (!q)
            {
                return string.Format("=?{0}?B?{1}?=", charset, Convert.ToBase64String(bytes));
            }
            StringBuilder word = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (b == 32)
                    word.Append('_');
                else if (b > 32 && b < 127 && QSpecials.IndexOf((char)b) == -1)
                    word.Append((char)b);
                else
                    word.Append('=').Append(b.ToString("X2"));
            }
            return string.Format("=?{0}?Q?{1}?=", charset, word);
        }

        /// <summary>
        /// Decodes the RFC 2047 encoded words in text; white space between two words goes, the
        /// text around them stays. charset serves a word whose own charset is unknown.
        /// </summary>
        public static string DecodeHeaderText(ByteCursor text, string charset)
        {
            string value = text.ToString();
            if (value.IndexOf("=?") == -1)
            {
                return value;
            }
            return EncodedWord.Replace(value, match =>
            {
                Encoding encoding = GetEncoding(match.Groups[1].Value, charset);
                byte[] data = Encoding.ASCII.GetBytes(match.Groups[3].Value);
                byte[] decoded = null;
                if (string.Compare(match.Groups[2].Value, "B", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    decoded = new byte[DecodeBase64(data, ref decoded)];
                    DecodeBase64(data, ref decoded);
                }
                else
                {
                    data = Encoding.ASCII.GetBytes(match.Groups[3].Value.Replace('_', ' '));
                    decoded = new byte[DecodeQuotedPrintable(data, ref decoded)];
                    DecodeQuotedPrintable(data, ref decoded);
                }
                return encoding.GetString(decoded, 0, decoded.Length);
            });
        }

        private static Encoding GetEncoding(string name, string fallback)
        {
            int language = name.IndexOf('*');
            if (language != -1)
            {
                name = name.Substring(0, language);
            }
            try
            {
                return Encoding.GetEncoding(name);
            }
            catch (ArgumentException)
            {
                return Encoding.GetEncoding(fallback);
            }
        }

        /// <summary>
        /// Finds the header field name in the header block of src (up to the first blank line, or
        /// all of src without one). A first line that is no header, such as a boundary line, is
        /// passed over. value is the field's unfolded, trimmed value ("" when absent); start and
        /// end, relative to src, are where the value starts and where the field ends.
        /// </summary>
        public static bool TryGetHeader(ByteCursor src, string name, ref string value, ref int start, ref int end)
        {
            value = "";
            byte[] data = src.Buffer;
            int begin = src.Position;
            int pos = begin;
            bool firstLine = true;
            while (pos < data.Length)
            {
                int lineEnd = NextLine(data, pos);
                int contentEnd = lineEnd;
                while (contentEnd > pos && (data[contentEnd - 1] == 10 || data[contentEnd - 1] == 13))
                {
                    contentEnd--;
                }
                if (contentEnd == pos)
                {
                    break;
                }
                int colon = FieldColon(data, pos, contentEnd);
                if (colon == -1 && firstLine)
                {
                    firstLine = false;
                    pos = lineEnd;
                    continue;
                }
                firstLine = false;
                if (colon != -1 && NameMatches(data, pos, name))
                {
                    int fieldEnd = lineEnd;
                    while (fieldEnd < data.Length && (data[fieldEnd] == 32 || data[fieldEnd] == 9))
                    {
                        fieldEnd = NextLine(data, fieldEnd);
                    }
                    string field = Encoding.UTF8.GetString(data, colon + 1, fieldEnd - colon - 1);
                    value = field.Replace("\r\n", "").Replace("\n", "").Trim();
                    start = colon + 1 - begin;
                    end = fieldEnd - begin;
                    return true;
                }
                pos = lineEnd;
            }
            return false;
        }

        private static int NextLine(byte[] data, int pos)
        {
            int eol = Array.IndexOf(data, (byte)10, pos);
            return eol == -1 ? data.Length : eol + 1;
        }

        /// <summary>
        /// The colon of a line of the form "name:" (printable characters, optional blanks before
        /// the colon), or -1.
        /// </summary>
        private static int FieldColon(byte[] data, int pos, int end)
        {
            int i = pos;
            while (i < end && data[i] > 32 && data[i] < 127 && data[i] != ':')
            {
                i++;
            }
            if (i == pos)
            {
                return -1;
            }
            while (i < end && (data[i] == 32 || data[i] == 9))
            {
                i++;
            }
            return i < end && data[i] == ':' ? i : -1;
        }

        private static bool NameMatches(byte[] data, int pos, string name)
        {
            if (pos + name.Length >= data.Length)
            {
                return false;
            }
            for (int i = 0; i < name.Length; i++)
            {
                if (char.ToLowerInvariant((char)data[pos + i]) != char.ToLowerInvariant(name[i]))
                {
                    return false;
                }
            }
            byte after = data[pos + name.Length];
            return after == ':' || after == 32 || after == 9;
        }

        /// <summary>
        /// The parameter key of a header value (charset=, name=, boundary=...): the name matches
        /// whole, ignoring case; quotes are removed; value is "" when the parameter is absent.
        /// </summary>
        public static bool TryGetParameter(ByteCursor headerValue, string key, ref string value)
        {
            value = "";
            ByteString[] parts = new ByteString(headerValue.ReadRemaining()).SplitByByteIgnoringQuoted((byte)';', true);
            foreach (ByteString part in parts)
            {
                string parameter = part.Trim().ToString();
                int equals = parameter.IndexOf('=');
                if (equals != -1 && string.Compare(parameter.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    value = new ByteString(parameter.Substring(equals + 1), Encoding.UTF8).Trim().Unquote().ToString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The main value of a header value: the text before the first ';' outside quotes,
        /// trimmed and unquoted.
        /// </summary>
        public static bool TryGetMainValue(ByteCursor headerValue, ref string value)
        {
            value = "";
            ByteString[] parts = new ByteString(headerValue.ReadRemaining()).SplitByByteIgnoringQuoted((byte)';', false);
            if (parts.Length > 0)
            {
                value = parts[0].Trim().Unquote().ToString();
            }
            return value.Length > 0;
        }

        /// <summary>
        /// Text of a file or http(s) URL, in the path forms Attachment.LoadAsync takes.
        /// </summary>
        public static async Task<string> ReadTextAsync(string path, Encoding encoding)
        {
            Attachment file = new Attachment();
            await file.LoadAsync(path);
            byte[] data = file.UnencodeContent;
            return encoding.GetString(data, 0, data.Length).TrimStart('\uFEFF');
        }

        /// <summary>
        /// src resolved against the folder or URL basePath; an absolute src stays as it is.
        /// </summary>
        public static string ResolvePath(string src, string basePath)
        {
            if (basePath.Length == 0 || src.IndexOf(':') != -1)
            {
                return src;
            }
            if (string.Compare(basePath, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return new Uri(new Uri(basePath.TrimEnd('/') + "/"), src).ToString();
            }
            if (src.StartsWith("/") || src.StartsWith("\\"))
            {
                return src;
            }
            return basePath.TrimEnd('/', '\\') + "/" + src;
        }

        /// <summary>
        /// The file name part of a path or URL (a URL without its query).
        /// </summary>
        public static string GetFileName(string src)
        {
            string path = src;
            if (path.IndexOf("://") != -1 && path.IndexOfAny("?#".ToCharArray()) != -1)
            {
                path = path.Substring(0, path.IndexOfAny("?#".ToCharArray()));
            }
            return path.Substring(path.LastIndexOfAny("/\\".ToCharArray()) + 1);
        }

        /// <summary>
        /// Drawn once per process, so that a message-id is the same each time it is read.
        /// </summary>
        private static readonly int idSalt = Random.Shared.Next();

        /// <summary>
        /// A new message-id "&lt;...@domain&gt;" (given an address, its domain). The part before
        /// '@' holds only hex digits and dots, so that it serves in a MIME boundary and a URL path
        /// too: two blocks of eight from ticks, then the index and a random number drawn once per
        /// process (the same ticks and index give the same id), then one closing character.
        /// </summary>
        public static string NewMessageId(string domain, QuoteStyle style, long ticks, int index)
        {
            return string.Format("<{0:x8}.{1:x8}.{2:x4}{3:x8}0@{4}>",
                (uint)(ticks >> 32), (uint)ticks, index & 0xffff, idSalt, domain.Substring(domain.LastIndexOf('@') + 1));
        }

        /// <summary>
        /// True for a valid product key, once all licence steps have run.
        /// </summary>
        public static bool b(string licenseKey, string productKey, bool allStepsDone)
        {
            return allStepsDone && ProductKeyValidator.ValidateProductKey(licenseKey);
        }

        /// <summary>
        /// The trial check: throws unless licenseKey is the trial key and the store licence is not
        /// active.
        /// </summary>
        public static bool d(string licenseKey, Type type)
        {
            new ProductKeyValidator().EnsureNotLicensed(licenseKey);
            return true;
        }
    }
}
