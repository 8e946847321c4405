/*
 * Parses a URL query string into a dictionary of decoded names and values. The public overloads
 * check their arguments, drop one leading '?', and pass the rest to the internal parser. That
 * parser HTML-decodes the whole string, then splits it on '&' and on the first '=' of each
 * segment. The returned dictionary is a private subclass whose ToString joins the pairs back
 * together with '=' and '&'.
 */
using System.Collections.Generic;
using System.Text;
using System.Net;
using System;

namespace Pelrevio.Core
{
    public sealed class HttpUtility
    {
        public HttpUtility()
        {
        }

        public static Dictionary<string, string> ParseQueryString(string query)
        {
            return ParseQueryString(query, Encoding.UTF8);
        }

        public static Dictionary<string, string> ParseQueryString(string query, Encoding encoding)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            // An empty query or a lone '?' returns an empty collection without parsing.
            if (query.Length == 0 || (query.Length == 1 && query[0] == '?'))
                return new HttpQSCollection();
            if (query[0] == '?')
                query = query.Substring(1);

            var result = new HttpQSCollection();
            ParseQueryString(query, encoding, result);
            return result;
        }

        internal static void ParseQueryString(string query, Encoding encoding, Dictionary<string, string> result)
        {
            if (query.Length == 0)
                return;

            // HTML decoding runs before splitting, so an encoded ampersand such as &amp; becomes a
            // pair separator.
            string decoded = WebUtility.HtmlDecode(query);
            int decodedLength = decoded.Length;
            int namePosition = 0;
            bool first = true;

            while (namePosition <= decodedLength)
            {
                int valuePosition = -1, valueEnd = -1;
                for (int i = namePosition; i < decodedLength; i++)
                {
                    // Only the first '=' marks where the value starts, so a=b=c gives the name a
                    // and the value b=c.
                    if (valuePosition == -1 && decoded[i] == '=')
                    {
                        valuePosition = i + 1;
                    }
                    else if (decoded[i] == '&')
                    {
                        valueEnd = i;
                        break;
                    }
                }

                if (first)
                {
                    first = false;
                    // Drops a second leading '?': input ??a=1 arrives here as ?a=1 and yields the
                    // name a.
                    if (decoded[namePosition] == '?')
                        namePosition++;
                }

                string name;
                // A segment without '=' (an empty one too) gets a null name and is skipped below.
                if (valuePosition == -1)
                {
                    name = null;
                    valuePosition = namePosition;
                }
                else
                {
                    name = WebUtility.UrlDecode(decoded.Substring(namePosition, valuePosition - namePosition - 1));
                }

                // When no '&' was found this is the last segment, and a namePosition of -1 ends
                // the loop after it is stored. Trace for a=1&b: a→1 is stored first, then b has no
                // '=' and is skipped, and the loop stops.
                if (valueEnd < 0)
                {
                    namePosition = -1;
                    valueEnd = decoded.Length;
                }
                else
                {
                    namePosition = valueEnd + 1;
                }

                string value = WebUtility.UrlDecode(decoded.Substring(valuePosition, valueEnd - valuePosition));

                // A repeated name keeps its last value, so "a=1&a=2" gives a→2.
                if (name != null)
                    result[name] = value;
                if (namePosition == -1)
                    break;
            }
        }

        private sealed class HttpQSCollection : Dictionary<string, string>
        {
            public override string ToString()
            {
                if (Count == 0)
                    return "";
                StringBuilder sb = new StringBuilder();
                foreach (string key in Keys)
                    sb.AppendFormat("{0}={1}&", key, this[key]);
                // Removes the trailing '&'. Keys and values are written as stored, without URL
                // encoding.
                if (sb.Length > 0)
                    sb.Length--;
                return sb.ToString();
            }
        }
    }
}
