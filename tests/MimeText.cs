using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EASendMail;

namespace MailLibrary.Tests
{
    /// <summary>
    /// Reads encoded messages in tests with .NET's own decoders.
    /// </summary>
    internal static class MimeText
    {
        public static string Of(byte[] data)
        {
            return Encoding.Latin1.GetString(data);
        }

        public static string Of(SmtpMailMessage mail)
        {
            return Of(mail.EncodedContent);
        }

        /// <summary>
        /// The unfolded value of the first header field named name in the block of text up to its
        /// first blank line; null when absent.
        /// </summary>
        public static string Header(string text, string name)
        {
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string block = end == -1 ? text : text.Substring(0, end + 2);
            Match m = Regex.Match(block, "(?im)^" + Regex.Escape(name) + ":[ \t]*((?:.*\r\n)(?:[ \t].*\r\n)*)");
            return m.Success ? Regex.Replace(m.Groups[1].Value, "\r\n[ \t]*", " ").Trim() : null;
        }

        /// <summary>
        /// The body of the MIME part whose headers contain marker (e.g. "text/plain"): the text
        /// between its blank line and the next boundary line.
        /// </summary>
        public static string Body(string text, string marker)
        {
            int at = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            int start = text.IndexOf("\r\n\r\n", at, StringComparison.Ordinal) + 4;
            int end = text.IndexOf("\r\n--", start, StringComparison.Ordinal);
            return end == -1 ? text.Substring(start) : text.Substring(start, end - start);
        }

        /// <summary>
        /// RFC 2047 words decoded with .NET: B by Convert.FromBase64String, Q by hand.
        /// </summary>
        public static string Words(string value)
        {
            return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                if (m.Groups[2].Value.ToUpperInvariant() == "B")
                    return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
                return enc.GetString(Qp(m.Groups[3].Value.Replace('_', ' ')));
            });
        }

        /// <summary>
        /// Quoted-printable bytes: soft breaks removed, =XX decoded.
        /// </summary>
        public static byte[] Qp(string text)
        {
            text = text.Replace("=\r\n", "");
            List<byte> output = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '=' && i + 2 < text.Length)
                {
                    output.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    output.Add((byte)text[i]);
                }
            }
            return output.ToArray();
        }
    }
}
