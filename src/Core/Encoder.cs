using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Escapes text for a double-quoted string of the client notation and of the page that holds
    /// it, and turns such text back.
    /// </summary>
    internal static class Encoder
    {
        /// <summary>
        /// Escapes backslashes and double quotes with a backslash, and writes the characters that
        /// a page or a string cannot hold as they stand (angle brackets, ampersands, apostrophes,
        /// control characters and line separators) as \uXXXX.
        /// </summary>
        internal static string Sanitize(string text)
        {
            if (text == null) { return null; }

            StringBuilder s = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': s.Append("\\\\"); break;
                    case '"': s.Append("\\\""); break;
                    case '<': case '>': case '&': case '\'': case '\u2028': case '\u2029':
                        s.Append("\\u").Append(((int)c).ToString("x4"));
                        break;
                    default:
                        if (c < ' ') { s.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { s.Append(c); }
                        break;
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Undoes <see cref="Sanitize"/>. A backslash that starts no escape of Sanitize is kept.
        /// </summary>
        internal static string Desanitize(string text)
        {
            if (text == null) { return null; }

            StringBuilder s = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int code;
                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '\\' || text[i + 1] == '"'))
                {
                    s.Append(text[++i]);
                }
                else if (c == '\\' && i + 5 < text.Length && text[i + 1] == 'u' &&
                    int.TryParse(text.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    s.Append((char)code);
                    i += 5;
                }
                else { s.Append(c); }
            }

            return s.ToString();
        }

        /// <summary>
        /// Turns a sanitized value into plain text for an XML node, dropping the characters that
        /// XML cannot hold.
        /// </summary>
        internal static string ClearXml(string text)
        {
            if (text == null) { return null; }

            string plain = Desanitize(text);
            StringBuilder s = new StringBuilder(plain.Length);
            for (int i = 0; i < plain.Length; i++)
            {
                if (XmlConvert.IsXmlChar(plain[i])) { s.Append(plain[i]); }
                else if (i + 1 < plain.Length && XmlConvert.IsXmlSurrogatePair(plain[i + 1], plain[i]))
                {
                    s.Append(plain, i, 2);
                    i++;
                }
            }

            return s.ToString();
        }
    }
}
